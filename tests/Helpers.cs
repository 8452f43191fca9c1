using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddressFiltering;

namespace AddressFiltering.Tests
{
    static class Helpers
    {
        public static readonly string ProgramPath = typeof(ScreenshotForm).Assembly.Location;

        /// <summary>Runs the program with one switch and returns its exit code.</summary>
        public static int RunProgram(string path, string argument)
        {
            using (var process = Process.Start(new ProcessStartInfo(path, argument) { UseShellExecute = false }))
            {
                if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(argument); }
                return process.ExitCode;
            }
        }

        public static string[] ReadBeside(string name) => File.ReadAllLines(Path.Combine(Path.GetDirectoryName(ProgramPath), name));

        // Mono's Windows Forms posts await continuations to the first UI thread only, so every
        // window of the tests lives on this one STA thread.
        static readonly BlockingCollection<Action> windowWork = StartWindowThread();

        static BlockingCollection<Action> StartWindowThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>Shows the window on the STA thread and runs the body there.</summary>
        public static void OnWindow(Action<ScreenshotForm> body)
        {
            var done = new TaskCompletionSource<bool>();
            windowWork.Add(() =>
            {
                try
                {
                    using (var form = new ScreenshotForm())
                    {
                        form.Show();
                        try { body(form); }
                        finally { form.Close(); }
                    }
                    done.SetResult(true);
                }
                catch (Exception error) { done.SetException(error); }
            });
            done.Task.GetAwaiter().GetResult();
        }

        /// <summary>Pumps the window's messages until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
