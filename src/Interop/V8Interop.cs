using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;

namespace v8sharp.Interop
{
	/// <summary>
	/// A template of the engine: the root one owns the V8 engine that its handle names; a type's
	/// one borrows that handle, and its class id leads back to the registered type.
	/// </summary>
	internal struct V8ObjectTemplate
	{
		public uint handle;
		public uint classId;
	}

	internal struct V8HandleScope
	{
		public int depth;
	}

	internal struct V8InstanceList
	{
		public uint id;
	}

	internal struct V8MethodList
	{
	}

	internal struct V8ScriptWrapper
	{
		public uint id;
	}

	/// <summary>
	/// The structs live in unmanaged memory. An id maps one of them to its managed counterpart until
	/// V8ReleaseId frees it.
	/// </summary>
	internal static unsafe class V8Interop
	{
		private static readonly Dictionary<uint, object> objects = new Dictionary<uint, object>();
		private static uint lastId;

		internal static uint V8CreateId(object value)
		{
			lock (objects)
			{
				objects.Add(++lastId, value);
				return lastId;
			}
		}

		private static object V8GetObject(uint id)
		{
			lock (objects)
			{
				return objects[id];
			}
		}

		internal static void V8ReleaseId(uint id)
		{
			lock (objects)
			{
				objects.Remove(id);
			}
		}

		private static T* V8Alloc<T>() where T : unmanaged
		{
			return (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));
		}

		private static V8ScriptEngine V8GetEngine(V8ObjectTemplate* template)
		{
			return (V8ScriptEngine)V8GetObject(template->handle);
		}

		internal static V8HandleScope* V8CreateHandleScope()
		{
			return V8Alloc<V8HandleScope>();
		}

		internal static void V8EnterHandleScope(V8HandleScope* scope)
		{
			scope->depth++;
		}

		internal static void V8ExitHandleScope(V8HandleScope* scope)
		{
			scope->depth--;
		}

		internal static void V8DeleteHandleScope(V8HandleScope* scope)
		{
			NativeMemory.Free(scope);
		}

		internal static V8ObjectTemplate* V8CreateRootTemplate()
		{
			V8ScriptEngine engine = new V8ScriptEngine();
			engine.UndefinedImportValue = null;
			return V8CreateObjectTemplate(V8CreateId(engine));
		}

		internal static V8ObjectTemplate* V8CreateObjectTemplate(uint handle)
		{
			V8ObjectTemplate* template = V8Alloc<V8ObjectTemplate>();
			template->handle = handle;
			return template;
		}

		internal static void V8DeleteRootTemplate(V8ObjectTemplate* template)
		{
			V8GetEngine(template).Dispose();
			V8ReleaseId(template->handle);
			template->handle = 0;
		}

		internal static void V8DeleteObjectTemplate(V8ObjectTemplate* template)
		{
			NativeMemory.Free(template);
		}

		internal static void V8SetType(V8ObjectTemplate* rootTemplate, string name, Type type)
		{
			V8GetEngine(rootTemplate).AddHostType(name, type);
		}

		/// <summary>
		/// Exposes the instance as a global that reaches only the members of the given type.
		/// </summary>
		internal static void V8SetInstance(V8ObjectTemplate* rootTemplate, string name, object instance, Type type)
		{
			typeof(ScriptEngine).GetMethod("AddRestrictedHostObject", 1, new[] { typeof(string), Type.MakeGenericMethodParameter(0) })
				.MakeGenericMethod(type).Invoke(V8GetEngine(rootTemplate), new[] { name, instance });
		}

		internal static V8InstanceList* V8CreateInstanceList()
		{
			V8InstanceList* list = V8Alloc<V8InstanceList>();
			list->id = V8CreateId(new List<object>());
			return list;
		}

		internal static void V8AddInstance(V8InstanceList* list, object instance)
		{
			((List<object>)V8GetObject(list->id)).Add(instance);
		}

		internal static void V8DeleteAllInstances(V8InstanceList* list)
		{
			((List<object>)V8GetObject(list->id)).Clear();
		}

		internal static void V8DeleteInstanceList(V8InstanceList* list)
		{
			V8ReleaseId(list->id);
			NativeMemory.Free(list);
		}

		internal static V8MethodList* V8CreateMethodList()
		{
			return V8Alloc<V8MethodList>();
		}

		internal static void V8DeleteMethodList(V8MethodList* list)
		{
			NativeMemory.Free(list);
		}

		/// <summary>
		/// Throws the engine's exception when the code does not compile; nothing is allocated then.
		/// </summary>
		internal static V8ScriptWrapper* V8CompileScript(V8ObjectTemplate* rootTemplate, string code)
		{
			uint id = V8CreateId(V8GetEngine(rootTemplate).Compile(code));
			V8ScriptWrapper* wrapper = V8Alloc<V8ScriptWrapper>();
			wrapper->id = id;
			return wrapper;
		}

		internal static object V8RunScript(V8ObjectTemplate* rootTemplate, V8ScriptWrapper* wrapper)
		{
			return V8GetEngine(rootTemplate).Evaluate((Microsoft.ClearScript.V8.V8Script)V8GetObject(wrapper->id));
		}

		internal static void V8DeleteCompiledScript(V8ScriptWrapper* wrapper)
		{
			NativeMemory.Free(wrapper);
		}
	}
}
