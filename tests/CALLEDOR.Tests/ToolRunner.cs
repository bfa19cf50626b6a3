using System;
using System.Diagnostics;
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
            // Console.Out is process-wide; it is restored in finally even if Main throws, and
            // capture relies on tests not running in parallel.
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Assumes Main takes string[]; exceptions from Main arrive wrapped in
                // TargetInvocationException.
                tool.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        /// <summary>Runs a tool as its command line does (mono, in the given folder, with extra environment); gives its output.</summary>
        public static string RunProcess(string exe, string args, string folder, params string[] environment)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // environment is name, value pairs; an unpaired last item is ignored.
            for (int i = 0; i + 1 < environment.Length; i += 2) start.EnvironmentVariables[environment[i]] = environment[i + 1];
            using (Process process = Process.Start(start))
            {
                // Standard error is appended after standard output, not interleaved with it.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }

        /// <summary>Runs a program of this machine (bash, python3) to its end; it must succeed.</summary>
        public static void RunHostProgram(string program, string args)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false }))
            {
                // No time limit here, unlike RunProcess.
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public static string TempFile(string name, string text)
        {
            // A fresh folder per call keeps tests' files apart; folders are not removed.
            string dir = Path.Combine(Path.GetTempPath(), "calledor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }
    }
}
