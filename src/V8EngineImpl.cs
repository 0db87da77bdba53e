/*
 * Hosts one V8 context for CLR code. The constructor enters a handle scope and builds a root
 * object template that all later calls share. The Register overloads narrow assemblies, types or
 * named instances down to EnsureRegistered, which keeps one V8RegisteredType per CLR type. Compile
 * wraps script text in a V8ScriptImpl against the same root, and Execute runs it there. Dispose
 * tears down the registered types first, then the root template, then the handle scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using v8sharp.Interop;

namespace v8sharp
{
	/// <summary>
	/// V8Engine implementation
	/// </summary>
	internal sealed partial class V8EngineImpl : V8Engine, IDisposable
	{
		/// <summary>
		/// Root template shared with every registered type and compiled script; null once Destroy
		/// has run.
		/// </summary>
		private unsafe V8ObjectTemplate* objectTemplate;
		/// <summary>
		/// Entered in the constructor and exited only in Destroy, so it stays open for the engine's
		/// whole life.
		/// </summary>
		private unsafe V8HandleScope* handleScope;
		/// <summary>
		/// Holds at most one entry per CLR type, so repeated registrations reuse the same native
		/// state.
		/// </summary>
		private List<V8RegisteredType> registeredTypes;

		public unsafe V8EngineImpl()
		{
			this.registeredTypes = new List<V8RegisteredType>();
			this.handleScope = V8Interop.V8CreateHandleScope();
			// The scope is entered before the root template is created, and Destroy undoes these
			// steps in reverse.
			V8Interop.V8EnterHandleScope(this.handleScope);
			this.objectTemplate = V8Interop.V8CreateRootTemplate();
		}

		public sealed override void Register(Assembly assembly, string nameSpace)
		{
			this.Register(assembly, new NamespaceFilter(nameSpace).Include);
		}

		public sealed override void Register(Assembly assembly, Predicate<Type> typeFilter)
		{
			Type[] types = assembly.GetExportedTypes();
			for (int i = 0; i < types.Length; i++)
			{
				Type type = types[i];
				// Abstract types and interfaces, static classes among them, are skipped here
				// instead of letting EnsureRegistered throw; a null filter accepts every other
				// exported type.
				if (type.IsAbstract || type.IsInterface)
				{
					continue;
				}
				if (typeFilter == null || typeFilter(type))
				{
					this.Register(type);
				}
			}
		}

		public sealed override void Register(Assembly assembly)
		{
			this.Register(assembly, (Predicate<Type>)null);
		}

		public sealed override void Register(Type type)
		{
			this.EnsureRegistered(type);
		}

		public sealed override void Register<T>()
		{
			this.Register(typeof(T));
		}

		public sealed override void Register(string name, object instance, Type type)
		{
			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			if (instance == null)
			{
				throw new ArgumentNullException("instance");
			}
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}
			// The instance's runtime type must fit the declared type: a string with typeof(object)
			// passes, but a string with typeof(int) throws.
			if (!type.IsAssignableFrom(instance.GetType()))
			{
				throw new ArgumentException();
			}
			// Passing true lets an instance be exposed through an abstract or interface type,
			// which the one-argument overload rejects.
			this.EnsureRegistered(type, true).Register(name, instance);
		}

		public sealed override void Register<T>(string name, T instance)
		{
			this.Register(name, instance, typeof(T));
		}

		/// <summary>
		/// Registers a CLR instance to the V8 engine.
		/// </summary>
		/// <param name="name">Name to reference from within the script</param>
		/// <param name="instance">CLR instance</param>
		public sealed override void Register(string name, object instance)
		{
			this.Register(name, instance, instance.GetType());
		}

		public sealed override object Execute(string script)
		{
			return this.Execute(this.Compile(script));
		}

		public sealed override unsafe V8Script Compile(string script)
		{
			return new V8ScriptImpl(script, this.objectTemplate);
		}

		/// <summary>
		/// A script that did not compile throws its first exception.
		/// </summary>
		public sealed override unsafe object Execute(V8Script script)
		{
			// A V8Script that did not come from Compile fails this cast.
			V8ScriptImpl compiled = (V8ScriptImpl)script;
			if (compiled.HasExceptions)
			{
				// ExceptionDispatchInfo rethrows the stored exception with its original stack
				// trace; Throw does not return, so the run call is skipped.
				ExceptionDispatchInfo.Capture(compiled.Exceptions[0]).Throw();
			}
			return V8Interop.V8RunScript(this.objectTemplate, compiled.GetInternal());
		}

		private unsafe V8RegisteredType EnsureRegistered(Type type)
		{
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}
			if (type.IsAbstract || type.IsInterface)
			{
				throw new ArgumentException();
			}

			V8RegisteredType registered = null;
			int size = this.registeredTypes.Count;
			// Linear search by Type identity: registering Foo twice finds the first entry and adds
			// nothing.
			for (int i = 0; i < size; i++)
			{
				registered = this.registeredTypes[i];
				if (registered.Type == type)
				{
					break;
				}
				registered = null;
			}

			if (registered == null)
			{
				// Creating the entry also publishes the type on the root template under its Name.
				registered = new V8RegisteredType(type, this.objectTemplate);
				this.registeredTypes.Add(registered);
			}
			return registered;
		}

		private unsafe V8RegisteredType EnsureRegistered(Type type, [MarshalAs(UnmanagedType.U1)] bool allowAbstractOrInterface)
		{
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}
			if (!allowAbstractOrInterface)
			{
				if (type.IsAbstract || type.IsInterface)
				{
					throw new ArgumentException();
				}
			}

			V8RegisteredType registered = null;
			int size = this.registeredTypes.Count;
			for (int i = 0; i < size; i++)
			{
				registered = this.registeredTypes[i];
				if (registered.Type == type)
				{
					break;
				}
				registered = null;
			}

			if (registered == null)
			{
				registered = new V8RegisteredType(type, this.objectTemplate);
				this.registeredTypes.Add(registered);
			}
			return registered;
		}

		/// <summary>
		/// The registered types are disposed first. Templates are deleted before the handle scope is
		/// exited. Each pointer is nulled, so repeated calls do nothing.
		/// </summary>
		private unsafe void Destroy()
		{
			foreach (V8RegisteredType registered in this.registeredTypes)
			{
				// Registered types are released before the root template because each type's
				// template borrows the root template's handle.
				registered.Dispose();
			}
			if (this.objectTemplate != null)
			{
				V8Interop.V8DeleteRootTemplate(this.objectTemplate);
				V8Interop.V8DeleteObjectTemplate(this.objectTemplate);
				this.objectTemplate = null;
			}
			if (this.handleScope != null)
			{
				V8Interop.V8ExitHandleScope(this.handleScope);
				V8Interop.V8DeleteHandleScope(this.handleScope);
				this.handleScope = null;
			}
		}

		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool isDisposing)
		{
			if (isDisposing)
			{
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
