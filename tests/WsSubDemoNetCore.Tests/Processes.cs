using StackExchange.Redis;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// the two minute-timer tests wait side by side with the others
[assembly: CollectionBehavior(MaxParallelThreads = 4)]

namespace WsSubDemoNetCore.Tests
{
    /// <summary>
    /// The stand-in feed or the program, run as a process from the tests' folder; keeps what it prints.
    /// </summary>
    public sealed class Run : IDisposable
    {
        public const string Token = "test-token";
        public static readonly string Redis = Environment.GetEnvironmentVariable("REDIS_SERVER") ?? "127.0.0.1:6379";
        /// <summary>
        /// One Redis connection is shared by every test.
        /// </summary>
        public static readonly IDatabase Db = ConnectionMultiplexer.Connect(Redis).GetDatabase();

        private readonly Process _process;
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        private Run(string dll, params object[] args)
        {
            // the clients the tests run in this process each keep pool threads asleep
            ThreadPool.SetMinThreads(64, 64);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var arg in args)
            {
                // Each argument is added separately, so the empty strings that Program passes
                // arrive as empty arguments instead of vanishing.
                info.ArgumentList.Add(arg.ToString());
            }
            _process = Process.Start(info);
            // Reading starts only with BeginOutputReadLine, so attaching the handler first loses
            // no line. Null Data marks the end of output.
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            _process.BeginOutputReadLine();
        }

        public static Run Feed(int port)
        {
            var feed = new Run("QuoteServer.dll", port, Token);
            // Until the feed prints "Now listening", a client connecting to the port could be
            // refused.
            Until(() => feed.Lines.Any(l => l.Contains("Now listening")));
            return feed;
        }

        public static Run Feed(out int port)
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the feed can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return Feed(port);
        }

        public static Run Program(int port, string symbols, string redis = "")
        {
            return new Run("WsSubDemoNetCore.dll", Token, "127.0.0.1", port, "", symbols, "", "", redis);
        }

        public static bool IsQuote(string line, string code)
        {
            return line.StartsWith("{\"Cmd\":\"rm\"") && line.Contains($"\"C\":\"{code}\"");
        }

        public bool Printed(string code)
        {
            return Lines.Any(l => IsQuote(l, code));
        }

        public void Signal(string signal)
        {
            // This runs the kill command, so it needs a Unix-like system. STOP and CONT pause and
            // resume the process without closing its sockets.
            Process.Start("kill", $"-{signal} {_process.Id}").WaitForExit();
        }

        public string Log => LogOf(_process.Id);

        public static string LogOf(int processId)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Log", processId + ".log");
            if (!File.Exists(path))
            {
                return "";
            }
            // FileShare.ReadWrite allows reading while the process still holds the log open for
            // writing. A missing file reads as empty, so Until keeps waiting.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        public static void Until(Func<bool> done, int seconds = 15)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
