using System;
using System.Reflection;

namespace v8sharp
{
	/// <summary>
	/// Runs JavaScript on V8, with the CLR types and instances registered to it.
	/// </summary>
	public abstract class V8Engine
	{
		/// <summary>
		/// Creates a new engine; dispose it through IDisposable.
		/// </summary>
		public static V8Engine Create()
		{
			return new V8EngineImpl();
		}

		public abstract void Register(Assembly assembly, string nameSpace);

		public abstract void Register(Assembly assembly, Predicate<Type> typeFilter);

		public abstract void Register(Assembly assembly);

		public abstract void Register(Type type);

		public abstract void Register<T>();

		public abstract void Register(string name, object instance, Type type);

		public abstract void Register<T>(string name, T instance);

		public abstract void Register(string name, object instance);

		public abstract V8Script Compile(string script);

		public abstract object Execute(string script);

		public abstract object Execute(V8Script script);
	}
}
