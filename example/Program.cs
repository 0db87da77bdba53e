using System;
using System.IO;
using System.Text;
using v8sharp;

// Executes each script given on the command line and prints its result. Scripts see the type
// StringBuilder and the instance console, a TextWriter.
V8Engine engine = V8Engine.Create();
engine.Register<StringBuilder>();
engine.Register<TextWriter>("console", Console.Out);
foreach (string script in args)
{
	Console.WriteLine(engine.Execute(script));
}
((IDisposable)engine).Dispose();
