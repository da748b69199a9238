/*
 * Test helper that gives each test a uniquely named temp folder as the process's current directory
 * until Dispose, which restores the previous directory and removes the folder. The current
 * directory is shared by the whole process, so the assembly attribute turns off parallel tests.
 * RunProgram starts the built program inside the folder, and Output captures what an action
 * prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Weryfikacja.Tests
{
    /// <summary>A fresh folder that is the current directory for one test.</summary>
    public class Folder : IDisposable
    {
        public readonly string Path;
        private readonly string previous = Directory.GetCurrentDirectory();

        public Folder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "weryfikacja-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Directory.SetCurrentDirectory(Path);
        }

        /// <summary>
        /// Path.Combine returns name unchanged when name is rooted. On Unix "c:/test/data" is not
        /// rooted, so it lands inside the folder as nested folders "c:", "test" and "data".
        /// </summary>
        public string this[string name] => System.IO.Path.Combine(Path, name);

        /// <summary>Starts Weryfikacja.exe here and waits until done() holds or a minute passes.</summary>
        public bool RunProgram(string args, Func<bool> done, params string[] environment)
        {
            // The exe path is quoted because the temp path may contain spaces, and args follows it
            // unquoted.
            var start = new ProcessStartInfo("mono", "\"" + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Weryfikacja.exe") + "\" " + args)
            { WorkingDirectory = Path, UseShellExecute = false };
            // The environment is given as name/value pairs, so ("A", "1", "B", "2") sets A=1 and
            // B=2. An odd count throws at the last i + 1.
            for (int i = 0; i < environment.Length; i += 2)
                start.EnvironmentVariables[environment[i]] = environment[i + 1];
            using (var program = Process.Start(start))
            {
                try
                {
                    // Checks done every 100 ms up to 600 times, about a minute. The extra call
                    // afterwards catches a finish during the last sleep.
                    for (int i = 0; i < 600 && !done(); i++)
                        Thread.Sleep(100);
                    return done();
                }
                finally
                {
                    // Runs even when done throws, so the program never outlives the test.
                    if (!program.HasExited) program.Kill();
                }
            }
        }

        /// <summary>Writes c:\test\data\test.txt for Form1's sign-and-verify calls, with c:\test\result beside it.</summary>
        public void WriteTestData(byte[] data)
        {
            Directory.CreateDirectory(this["c:/test/result"]);
            Directory.CreateDirectory(this["c:/test/data"]);
            File.WriteAllBytes(this["c:/test/data/test.txt"], data);
        }

        /// <summary>What action writes to the console.</summary>
        public static string Output(Action action)
        {
            TextWriter previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Console.Out is put back even if action throws, so later tests still print to the
            // real console.
            try { action(); } finally { Console.SetOut(previous); }
            return output.ToString();
        }

        public void Dispose()
        {
            // The previous directory is restored first so the process no longer sits in the folder
            // it deletes. A failed delete is ignored so that it cannot fail the test.
            Directory.SetCurrentDirectory(previous);
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
