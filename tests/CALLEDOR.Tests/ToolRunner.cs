using System;
using System.IO;
using System.Reflection;
using Xunit;

// One test at a time: tests read the console, share the configured database and wait for timers.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALLEDOR.Tests
{
    public static class ToolRunner
    {
        // Runs a tool's Main as its command line would, and gives what it printed.
        public static string RunMain(Assembly tool, params string[] args)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                tool.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        public static string TempFile(string name, string text)
        {
            string dir = Path.Combine(Path.GetTempPath(), "calledor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }
    }
}
