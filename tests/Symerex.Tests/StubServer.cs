using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Symerex.Tests
{
    /// <summary>
    /// Runs the party server stand-in (stubs/party-server) with Node.js on 127.0.0.1.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        Process process;

        public StubServer() : this(0) {}

        internal StubServer(int port)
        {
            Start(port);
        }

        public int Port { get; private set; }

        public Uri ApiRoot => new Uri($"http://127.0.0.1:{Port}/api/");

        public void Start(int port)
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Symerex.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            var info = new ProcessStartInfo("node", Path.Combine(root, "stubs", "party-server", "server.js"))
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            info.Environment["PORT"] = port.ToString();
            process = Process.Start(info);
            var line = process.StandardOutput.ReadLine();
            Assert.StartsWith("listening on http://127.0.0.1:", line);
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1).TrimEnd('/'));
        }

        public void Stop()
        {
            process.Kill();
            process.WaitForExit();
        }

        public void Dispose() => Stop();

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static async Task WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("The condition was not met in time.");
                await Task.Delay(50);
            }
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StubServer> {}
}
