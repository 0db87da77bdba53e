/*
 * Tests the public V8Engine surface against a new engine for each test, created by the field
 * initializer and disposed through IDisposable when the test ends. The Types and Other namespaces
 * hold host types whose placement lets namespace, predicate and whole-assembly registration be
 * told apart. Each test registers, compiles or executes, then checks the CLR values or exceptions
 * that come back.
 */
using System;
using System.Runtime.CompilerServices;
using v8sharp.Tests.Other;
using v8sharp.Tests.Types;
using Xunit;

namespace v8sharp.Tests.Types
{
	public interface IGreeter
	{
		string Greet(string name);
	}

	public class Greeter : IGreeter
	{
		/// <summary>
		/// A public field outside IGreeter, so it shows whether a restricted registration hides
		/// members beyond the interface.
		/// </summary>
		public string Secret = "hidden";

		public string Greet(string name)
		{
			return "Hello " + name;
		}
	}
}

namespace v8sharp.Tests.Other
{
	/// <summary>
	/// Sits in another namespace, so namespace-filtered registration leaves it out while
	/// whole-assembly registration takes it in.
	/// </summary>
	public class Outsider
	{
	}
}

namespace v8sharp.Tests
{
	public class V8EngineTests : IDisposable
	{
		private V8Engine engine = V8Engine.Create();

		public void Dispose()
		{
			((IDisposable)this.engine).Dispose();
		}

		[Fact]
		public void ExecuteReturnsClrValuesAndThrowsScriptErrors()
		{
			Assert.Equal(3, this.engine.Execute("1 + 2"));
			Assert.Equal("ab", this.engine.Execute("'a' + 'b'"));
			Assert.Equal(true, this.engine.Execute("1 < 2"));
			// JavaScript undefined is expected back as null.
			Assert.Null(this.engine.Execute("undefined"));
			Assert.ThrowsAny<Exception>(() => this.engine.Execute("throw new Error('boom')"));
		}

		[Fact]
		public void CompiledScriptRunsAgainstTheSameGlobals()
		{
			// The typeof guard starts the first run from 0 because n is not yet a global; each run
			// adds one, so two runs give 1 then 2 and n stays 2.
			string text = "n = (typeof n === 'undefined' ? 0 : n) + 1";
			V8Script script = this.engine.Compile(text);
			Assert.Equal(text, script.ScriptText);
			Assert.False(script.HasExceptions);
			Assert.Equal(1, this.engine.Execute(script));
			Assert.Equal(2, this.engine.Execute(script));
			Assert.Equal(2, this.engine.Execute("n"));
		}

		[Fact]
		public void CompileErrorIsKeptAndThrownOnExecute()
		{
			// "1 +" does not compile, yet Compile is expected to keep the error rather than throw;
			// Execute then throws that same exception object.
			V8Script script = this.engine.Compile("1 +");
			Assert.True(script.HasExceptions);
			Exception thrown = Assert.ThrowsAny<Exception>(() => this.engine.Execute(script));
			Assert.Same(script.Exceptions[0], thrown);
		}

		[Fact]
		public void RegisteredTypeIsConstructedByScripts()
		{
			this.engine.Register<Greeter>();
			// Registering a type twice is expected not to throw; an interface is expected to be
			// refused.
			this.engine.Register(typeof(Greeter));
			Assert.Equal("Hello js", this.engine.Execute("new Greeter().Greet('js')"));
			Assert.Throws<ArgumentException>(() => this.engine.Register(typeof(IGreeter)));
		}

		[Fact]
		public void AssemblyRegistrationSkipsAbstractTypes()
		{
			this.engine.Register(typeof(Greeter).Assembly);
			Assert.Equal("function", this.engine.Execute("typeof Outsider"));
			// IGreeter is abstract, so it is expected to be skipped.
			Assert.Equal("undefined", this.engine.Execute("typeof IGreeter"));
		}

		[Fact]
		public void NamespaceAndPredicateLeaveOtherTypesOut()
		{
			this.engine.Register(typeof(Greeter).Assembly, "v8sharp.Tests.Types");
			// Registrations add up: the namespace brings Greeter, the predicate only the test
			// class, and Outsider matches neither.
			this.engine.Register(typeof(Greeter).Assembly, type => type == typeof(V8EngineTests));
			Assert.Equal("function", this.engine.Execute("typeof Greeter"));
			Assert.Equal("function", this.engine.Execute("typeof V8EngineTests"));
			Assert.Equal("undefined", this.engine.Execute("typeof Outsider"));
		}

		[Fact]
		public void InstanceThroughInterfaceHidesOtherMembers()
		{
			this.engine.Register("greeter", new Greeter());
			this.engine.Register<IGreeter>("restricted", new Greeter());
			Assert.Equal("hidden", this.engine.Execute("greeter.Secret"));
			Assert.Equal("Hello js", this.engine.Execute("restricted.Greet('js')"));
			// Through the IGreeter view Secret is unreachable, so the script reads undefined,
			// which comes back as null.
			Assert.Null(this.engine.Execute("restricted.Secret"));
		}

		[Fact]
		public void InstanceArgumentsAreChecked()
		{
			// An empty name counts as missing; an instance not of the given type throws
			// ArgumentException.
			Assert.Throws<ArgumentNullException>(() => this.engine.Register("", new Greeter(), typeof(Greeter)));
			Assert.Throws<ArgumentNullException>(() => this.engine.Register("g", null, typeof(Greeter)));
			Assert.Throws<ArgumentNullException>(() => this.engine.Register("g", new Greeter(), null));
			Assert.Throws<ArgumentException>(() => this.engine.Register("g", new Outsider(), typeof(Greeter)));
		}

		[Fact]
		public void DisposeReleasesTheEngineAndItsInstances()
		{
			V8Engine disposed = V8Engine.Create();
			WeakReference instance = RegisterInstance(disposed);
			((IDisposable)disposed).Dispose();
			((IDisposable)disposed).Dispose();
			// Both Dispose calls above are expected not to throw; collecting, waiting for
			// finalizers and collecting again lets objects freed by finalizers be reclaimed before
			// the weak reference is checked.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			Assert.False(instance.IsAlive);
		}

		/// <summary>
		/// Keeping greeter's only strong reference inside this frame means none survives into the
		/// caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static WeakReference RegisterInstance(V8Engine engine)
		{
			Greeter greeter = new Greeter();
			engine.Register("greeter", greeter);
			IDisposable script = (IDisposable)engine.Compile("greeter.Greet('js')");
			Assert.Equal("Hello js", engine.Execute((V8Script)script));
			// Disposing a script twice is expected not to throw.
			script.Dispose();
			script.Dispose();
			return new WeakReference(greeter);
		}
	}
}
