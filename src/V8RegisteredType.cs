/*
 * Holds the native state behind one registered CLR type: an object template derived from the
 * engine's root, a list of instances and a method list. The engine creates it when the type is
 * first registered, and Register then adds named instances and publishes them on the root
 * template. Destroy frees the id, template, instances and method list, nulling each pointer, and
 * runs from either Dispose or the finalizer.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using v8sharp.Interop;

namespace v8sharp
{
	internal partial class V8RegisteredType : IDisposable
	{
		private Type type;

		private unsafe V8ObjectTemplate* objectTemplate;
		private unsafe V8ObjectTemplate* rootTemplate;
		private unsafe V8InstanceList* instances;
		private unsafe V8MethodList* methodList;

		public unsafe V8RegisteredType(Type type, V8ObjectTemplate* rootTemplate)
		{
			this.instances = V8Interop.V8CreateInstanceList();
			this.methodList = V8Interop.V8CreateMethodList();
			this.type = type;
			// The type field is set first because CreateObjectTemplate reads its Name.
			this.objectTemplate = CreateObjectTemplate(this, rootTemplate);
			this.rootTemplate = rootTemplate;
		}

		~V8RegisteredType()
		{
			this.Dispose(false);
		}

		internal Type Type
		{
			get { return this.type; }
		}

		internal unsafe V8ObjectTemplate* GetInternal()
		{
			return this.objectTemplate;
		}

		/// <summary>
		/// The type's template borrows the engine of the root template, on which the type is exposed
		/// under its name.
		/// </summary>
		private static unsafe V8ObjectTemplate* CreateObjectTemplate(V8RegisteredType registered, V8ObjectTemplate* rootTemplate)
		{
			V8ObjectTemplate* template = V8Interop.V8CreateObjectTemplate(rootTemplate->handle);
			// The class id ties the template to this object and is released in Destroy.
			template->classId = V8Interop.V8CreateId(registered);
			V8Interop.V8SetType(rootTemplate, registered.type.Name, registered.type);
			return template;
		}

		/// <summary>
		/// Exposes the instance as the global name, restricted to the members of this type.
		/// </summary>
		internal unsafe void Register(string name, object instance)
		{
			V8Interop.V8AddInstance(this.instances, instance);
			V8Interop.V8SetInstance(this.rootTemplate, name, instance, this.type);
		}

		internal virtual unsafe void Destroy()
		{
			if (this.objectTemplate != null)
			{
				uint id = this.objectTemplate->classId;
				if (id != 0)
				{
					V8Interop.V8ReleaseId(id);
				}
				// The handle came from the root template, so it is cleared before this template is
				// deleted.
				this.objectTemplate->handle = 0;
				V8Interop.V8DeleteObjectTemplate(this.objectTemplate);
				this.objectTemplate = null;
			}

			if (this.instances != null)
			{
				V8Interop.V8DeleteAllInstances(this.instances);
				V8Interop.V8DeleteInstanceList(this.instances);
				this.instances = null;
			}

			if (this.methodList != null)
			{
				V8Interop.V8DeleteMethodList(this.methodList);
				this.methodList = null;
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool isDisposing)
		{
			if (isDisposing)
			{
				this.Destroy();
			}
			else
			{
				// The finalizer path also runs Destroy, so native state is freed even when Dispose
				// is never called.
				this.Destroy();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
