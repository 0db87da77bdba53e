/*
 * Compiles script text against the engine's root template at construction and keeps any failure as
 * an exception instead of throwing it. The engine checks HasExceptions before passing the native
 * script from GetInternal to run. Destroy releases the script's id and deletes it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using v8sharp.Interop;

namespace v8sharp
{
	/// <summary>
	/// Represents a compiled script.
	/// 
	/// This class cannot be inherited.
	/// </summary>
	internal sealed class V8ScriptImpl : V8Script, IDisposable
	{
		private string scriptText;
		private IList<Exception> exceptions;
		private unsafe V8ScriptWrapper* compiledScript;

		/// <summary>
		/// A compile error is kept in the exceptions, not thrown.
		/// </summary>
		public unsafe V8ScriptImpl(string scriptText, V8ObjectTemplate* rootTemplate)
		{
			this.scriptText = scriptText;
			try
			{
				this.compiledScript = V8Interop.V8CompileScript(rootTemplate, scriptText);
			}
			catch (Exception e)
			{
				// On failure compiledScript stays null, and exceptions holds this one error.
				this.exceptions = new List<Exception> { e };
			}
		}

		public override string ScriptText
		{
			get { return this.scriptText; }
		}

		public override bool HasExceptions
		{
			get
			{
				// exceptions is null after a successful compile, hence the null check.
				return this.exceptions != null && this.exceptions.Count > 0;
			}
		}

		public override IList<Exception> Exceptions
		{
			get { return this.exceptions; }
		}

		internal unsafe V8ScriptWrapper* GetInternal()
		{
			return this.compiledScript;
		}

		private unsafe void Destroy()
		{
			if (this.compiledScript != null)
			{
				uint id = this.compiledScript->id;
				if (id != 0)
				{
					V8Interop.V8ReleaseId(id);
				}
				V8Interop.V8DeleteCompiledScript(this.compiledScript);
				this.compiledScript = null;
			}
		}

		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool isDisposing)
		{
			// With false, nothing is released.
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
