/*
 * Starts the hci_controller program next to the test binaries, passing it a device address. Each
 * line of its standard output is queued by the asynchronous reader. The first line is taken as the
 * device path that tests open as a VISA serial resource, and later lines are the command packets
 * read through NextLine.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace NationalInstruments.BluetoothDtm.Tests
{
    /// <summary>
    /// Runs stubs/hci_controller, the Bluetooth controller stand-in, and collects the HCI command packets it prints.
    /// </summary>
    internal sealed class ControllerStandIn : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public ControllerStandIn(string address = "0A1B2C3D4E5F")
        {
            _process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "hci_controller"), address)
            {
                RedirectStandardOutput = true,
            });
            // Null data, which marks the end of output, is not queued, so NextLine returns null
            // for it only after its one-second wait.
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            DevicePath = NextLine();
        }

        public string DevicePath { get; }

        public string ResourceName => "ASRL" + DevicePath + "::INSTR";

        /// <summary>The next line the stand-in printed, or null when none comes within a second.</summary>
        public string NextLine()
        {
            _lines.TryTake(out string line, TimeSpan.FromSeconds(1));
            return line;
        }

        /// <summary>
        /// Sends signal 19 through libc kill; the timeout test relies on this to keep answers from
        /// coming.
        /// </summary>
        public void Pause() => kill(_process.Id, 19);

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);
    }
}
