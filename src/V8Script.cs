using System;
using System.Collections.Generic;

namespace v8sharp
{
	/// <summary>
	/// A script compiled by a V8Engine; dispose it through IDisposable.
	/// </summary>
	public abstract class V8Script
	{
		public abstract string ScriptText { get; }

		public abstract bool HasExceptions { get; }

		public abstract IList<Exception> Exceptions { get; }
	}
}
