/*
 * Starts stubs/sophia_device.py with python3 for one test and takes the port name the script
 * prints first; Dispose kills the process and waits for it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SophiaManager.Tests
{
    /// <summary>
    /// Runs stubs/sophia_device.py on a fresh pseudo-terminal for one test and ends it on Dispose;
    /// close the controller on <see cref="Port"/> first.
    /// </summary>
    public sealed class SophiaDeviceStandIn : IDisposable
    {
        private readonly Process _process;

        public string Port { get; }

        public SophiaDeviceStandIn(params string[] arguments)
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries' directory until one of its parents holds
            // stubs/sophia_device.py.
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "sophia_device.py")))
            {
                directory = directory.Parent!;
            }

            // Standard output is redirected so the script's first line can be read back below.
            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(directory.FullName, "stubs", "sophia_device.py"));
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }

            _process = Process.Start(start)!;
            // Blocks until the script writes its first line, which becomes the port the controller
            // opens.
            Port = _process.StandardOutput.ReadLine()!;
        }

        public void Dispose()
        {
            _process.Kill();
            // Waits for the killed process to end before its handle is disposed.
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
