/*
 * Runs the example program as a separate process and sends it the same text commands that
 * TestHost.Do takes. Its console output is collected on a background thread under a lock. Until
 * steps both programs together until a condition holds. Dispose quits the process, kills it if it
 * does not exit within 5 s, and deletes its temporary working folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace RadioStrike.Tests
{
    // A second host program, driven by commands on its standard input, for the lobby tests.
    internal sealed class Peer : IDisposable
    {
        private readonly Process _p;
        private readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// A new temporary folder for each peer, used as its working directory so its files stay
        /// apart from the host's.
        /// </summary>
        private readonly string _work = Directory.CreateTempSubdirectory("fusion").FullName;

        public Peer()
        {
            // Walks up from the test output folder until it finds example/Example.csproj, then
            // runs that project's Debug build.
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "example", "Example.csproj"))) dir = Path.GetDirectoryName(dir);
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "example/bin/Debug/net10.0/Example.dll") + "\"")
            { WorkingDirectory = _work, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            _p = Process.Start(info);
            // The event fires on another thread, hence the lock that Output also takes.
            _p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
        }

        public int Id => _p.Id;
        public string Output { get { lock (_out) return _out.ToString(); } }

        public void Do(params string[] lines)
        {
            // <root> is replaced with the root page name from this test process's menu.
            foreach (var l in lines) _p.StandardInput.WriteLine(TestHost.Menu(l));
            _p.StandardInput.Flush();
        }

        public void Dispose()
        {
            // Writing fails with an IOException if the process has already ended.
            try { Do("quit"); } catch (IOException) { }
            if (!_p.WaitForExit(5000)) _p.Kill();
            _p.Dispose();
            Directory.Delete(_work, true);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once so the
            // lobby can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Runs frames here (and the peer's lines there) until the condition holds, for at most 20 s.
        public static void Until(Func<bool> done, Peer peer, params string[] peerLines)
        {
            // Each round sends the peer its lines, runs 0.1 s here and sleeps 100 ms, for at most
            // 20 s.
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < 20)
            {
                peer.Do(peerLines);
                TestHost.Do("run 0.1");
                Thread.Sleep(100);
            }
            Assert.True(done(), "timed out; here:\n" + TestHost.Notices + "\nthe peer said:\n" + peer.Output);
        }
    }
}
