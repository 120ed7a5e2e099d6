/*
 * Starts a program under mono and collects each line it prints into a shared list that Expect
 * searches under a lock. The output handler appends lines and pulses any waiting Expect. The
 * constructor returns only after the program prints "listening". The assembly attribute stops
 * tests from running in parallel. This matters because FreePort releases a port before a test uses
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A stand-in program (stubs/) run under mono, its printed lines collected.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public StandIn(string exe, string arguments)
        {
            // The exe is looked up in the test assembly's base directory.
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            // A null line marks the end of output and is dropped; each real line wakes any waiting
            // Expect.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
            process.BeginOutputReadLine();
            // Blocks until the program reports it is listening, so tests can connect right away.
            Expect("listening");
        }

        /// <summary>
        /// Binding to port 0 lets the system choose; the port is released again before returning,
        /// so it is free but not reserved.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Waits for a printed line that contains the text, and takes it and those before it.</summary>
        public string Expect(string text)
        {
            // One 10-second deadline covers the whole wait, however many times it wakes.
            var deadline = DateTime.Now.AddSeconds(10);
            lock (lines)
                while (true)
                {
                    int i = lines.FindIndex(l => l.Contains(text));
                    if (i >= 0)
                    {
                        string line = lines[i];
                        // Removes the match and every line before it: with lines [a, b, c],
                        // Expect("b") returns b and leaves [c], so a later Expect cannot match an
                        // older line.
                        lines.RemoveRange(0, i + 1);
                        return line;
                    }
                    var left = deadline - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                        throw new Exception("Not printed: '" + text + "'; printed: " + string.Join(" | ", lines));
                    // Waiting releases the lock so the output handler can add lines; it wakes on a
                    // pulse or when the remaining time runs out.
                    Monitor.Wait(lines, left);
                }
        }

        public void Dispose()
        {
            // Kills the process only if it is still running, then waits until it has exited.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }
}
