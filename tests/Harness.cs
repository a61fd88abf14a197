/*
 * Starts an external program with a free loopback port as its first argument, collects its
 * standard output lines, and blocks until a ready marker appears. Tests then read Output or call
 * WaitFor for later lines, and Dispose kills and reaps the process. Test parallelization is
 * disabled for the assembly, so the process-wide environment variable set by the first constructor
 * is not shared between concurrently running tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardaTo.Tests
{
    /// <summary>
    /// Runs one of the stand-in programs (stubs/) with Mono on a free local port, collecting what
    /// it prints, and names it in the environment variable the project reads.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        readonly Process _process;
        readonly List<string> _output = new List<string>();
        public readonly int Port;

        public StandIn(string exe, string variable, params string[] args)
            : this("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), "listening", args)
        {
            // This runs after the chained constructor, so Port is set and "listening" has already
            // been printed before the variable is published.
            Environment.SetEnvironmentVariable(variable, "TCP://127.0.0.1:" + Port);
        }

        /// <summary>Runs program with the script or assembly, a free port, then args.</summary>
        public StandIn(string program, string script, string ready, string[] args)
        {
            // Binding to port 0 lets the operating system pick a free port. The listener is
            // stopped right away so the child program can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The script and each argument are wrapped in double quotes. For example, args {"a b"}
            // with port 5000 gives "x.exe" 5000 "a b".
            var info = new ProcessStartInfo(program, "\"" + script + "\" " + Port + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            _process = Process.Start(info);
            // Lines arrive on another thread, so the list is locked here and in Output. A null
            // Data marks the end of the stream and is skipped.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
            _process.BeginOutputReadLine();
            WaitFor(ready);
        }

        /// <summary>The repository's folder.</summary>
        public static string Root
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..")); }
        }

        public string[] Output { get { lock (_output) return _output.ToArray(); } }

        public void WaitFor(string text, int count = 1)
        {
            var sw = Stopwatch.StartNew();
            // This counts matching lines, not occurrences, so count 2 needs two separate lines. It
            // polls every 50 ms and fails after 20 seconds.
            while (Output.Count(l => l.Contains(text)) < count)
            {
                Assert.True(sw.ElapsedMilliseconds < 20000, "stand-in never printed " + text);
                Thread.Sleep(50);
            }
        }

        public static string Data(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            // Waiting after Kill ensures the process has exited before the next test starts.
            _process.WaitForExit();
        }
    }
}
