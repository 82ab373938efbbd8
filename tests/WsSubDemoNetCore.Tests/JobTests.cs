using StackExchange.Redis;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Xunit;

namespace WsSubDemoNetCore.Tests
{
    public class WSClientTests
    {
        private static WSClient Start(int port, string token, string fields, string symbols, string routs, string markets, ConcurrentQueue<string> received, bool statistics = false)
        {
            var client = new WSClient();
            client.Init(100, token, "127.0.0.1", port, fields, symbols, routs, markets);
            client.Start(received.Enqueue, statistics);
            return client;
        }

        [Fact]
        public void ConnectSendsFieldsAndEachSubscription()
        {
            using var feed = Run.Feed(out var port);
            var received = new ConcurrentQueue<string>();
            // Fields "1" keeps only the first quote field, P. SH600128 is a full symbol, FUTURE a
            // category and SZ a market, so all three codes arrive only if each kind of
            // subscription is sent.
            using var client = Start(port, Run.Token, "1", "SH600128", "FUTURE", "SZ", received);
            Run.Until(() => new[] { "600128", "2002", "000001" }.All(code => received.Any(m => Run.IsQuote(m, code))));
            var fieldsOnly = new[] { "Cmd", "Code", "M", "S", "C", "P" };
            // A quote built before the fields command reached the feed would also carry B, A and T
            // and fail here.
            Assert.All(received.Where(m => m.Contains("\"rm\"")), m => Assert.Equal(fieldsOnly, Regex.Matches(m, "\"(\\w+)\":").Select(f => f.Groups[1].Value)));
        }

        [Fact]
        public void RefusedTokenIsLoggedAsConnectFail()
        {
            using var feed = Run.Feed(out var port);
            using var client = Start(port, "wrong", "", "EURUSD", "", "", new ConcurrentQueue<string>());
            // The feed sends its refusal before closing, and the client logs that reply after
            // "connect fail:" in this process's log.
            Run.Until(() => Run.LogOf(Environment.ProcessId).Contains("connect fail:{\"Cmd\":\"connect\",\"Code\":1,\"Msg\":\"token wrong refused\"}"));
        }

        [Fact]
        public void UnSubAndDisposeStopTheQuotes()
        {
            using var feed = Run.Feed(out var port);
            var unsubscribed = new ConcurrentQueue<string>();
            var disposed = new ConcurrentQueue<string>();
            using var first = Start(port, Run.Token, "", "EURUSD", "", "", unsubscribed);
            var second = Start(port, Run.Token, "", "GBPUSD", "", "", disposed);
            Run.Until(() => unsubscribed.Any(m => Run.IsQuote(m, "EURUSD")) && disposed.Any(m => Run.IsQuote(m, "GBPUSD")));
            first.UnSub();
            second.Dispose();
            // The unsub reply shows that EURUSD is dropped. The 300 ms pause lets quotes already
            // in flight arrive before both queues are cleared.
            Run.Until(() => unsubscribed.Any(m => m.StartsWith("{\"Cmd\":\"unsub\"")));
            Thread.Sleep(300);
            unsubscribed.Clear();
            disposed.Clear();
            // Pushes come once a second, so 2.5 s spans at least two rounds in which neither
            // client may receive anything.
            Thread.Sleep(2500);
            Assert.Empty(unsubscribed);
            Assert.Empty(disposed);
        }

        [Fact]
        public void QueueDropsPastItsLengthAndTrimsToTwoThirds()
        {
            // With a limit of 9, the tenth item is still taken and only the eleventh is dropped.
            // CheckMaxMiss then removes the four oldest, leaving 6 (two thirds of 9), and a second
            // call has nothing to trim.
            var queue = new QueueObj(9);
            for (int i = 0; i < 10; i++)
            {
                Assert.Equal(0, queue.Enqueue(i.ToString()));
            }
            Assert.Equal(1, queue.Enqueue("dropped"));
            Assert.Equal(4, queue.CheckMaxMiss());
            Assert.Equal(new[] { "4", "5", "6", "7", "8", "9" }, queue.ToArray());
            Assert.Equal(0, queue.CheckMaxMiss());
        }

        [Fact]
        public void StatisticsAreLoggedEveryMinute()
        {
            using var feed = Run.Feed(out var port);
            using var client = Start(port, Run.Token, "", "EURUSD,GBPUSD", "", "", new ConcurrentQueue<string>(), true);
            Match counts = null;
            // Statistics are logged once a minute, hence the 75 s wait. Two symbols pushed each
            // second give about 120 quotes a minute, with none missed.
            Run.Until(() => (counts = Regex.Match(Run.LogOf(Environment.ProcessId), @"Receive:(\d+),Deal:(\d+),Miss:(\d+)")).Success, 75);
            Assert.InRange(int.Parse(counts.Groups[1].Value), 60, 130);
            Assert.InRange(int.Parse(counts.Groups[2].Value), 60, 130);
            Assert.Equal("0", counts.Groups[3].Value);
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void QuotesArePrinted()
        {
            using var feed = Run.Feed(out var port);
            using var program = Run.Program(port, "EURUSD,SH600128");
            Run.Until(() => program.Printed("EURUSD") && program.Printed("600128"));
        }

        [Fact]
        public void QuotesAreStoredInRedisUnderTheFullSymbol()
        {
            // Redis keeps keys between runs, so leftovers are deleted first; otherwise the wait
            // below could pass at once.
            Run.Db.KeyDelete(new RedisKey[] { "SH600128", "CFFEXIC2002" });
            using var feed = Run.Feed(out var port);
            using var program = Run.Program(port, "SH600128,CFFEXIC2002", Run.Redis);
            var redis = new RedisOutObj(Run.Redis);
            Run.Until(() => redis.GetValue("SH600128") != null && redis.GetValue("CFFEXIC2002") != null);
            Assert.Contains("\"M\":\"CFFEX\",\"S\":\"IC\",\"C\":\"2002\"", redis.GetValue("CFFEXIC2002"));
            Assert.False(program.Printed("600128"));
        }

        [Fact]
        public void KLinesAreRequestedEveryMinute()
        {
            Run.Db.KeyDelete(new RedisKey[] { "SH6001281M", "XXX1M" });
            using var feed = Run.Feed(out var port);
            using var stored = Run.Program(port, "SH600128,XXX", Run.Redis);
            using var printed = Run.Program(port, "EURUSD");
            // K-lines are requested once a minute, hence the 80 s wait. Keys are the full symbol
            // plus the period, and the program without Redis prints the reqk answer instead.
            Run.Until(() => Run.Db.SortedSetLength("SH6001281M") == 10 && printed.Lines.Any(l => l.StartsWith("{\"Cmd\":\"reqk-EURUSD-1M\",\"Code\":0")), 80);
            var bars = Run.Db.SortedSetRangeByRankWithScores("SH6001281M");
            // Each bar's score is its start time, the first comma field, so ten one-minute bars
            // span 9 × 60 seconds.
            Assert.All(bars, bar => Assert.Equal(bar.Score, long.Parse(bar.Element.ToString().Split(',')[0])));
            Assert.Equal(9 * 60, bars[9].Score - bars[0].Score);
            // an answer with a non-zero Code is logged, not stored
            Run.Until(() => stored.Log.Contains("WARN  - {\"Cmd\":\"reqk-XXX-1M\",\"Code\":1"));
            Assert.False(Run.Db.KeyExists("XXX1M"));
        }

        [Fact]
        public void ReconnectsAndSubscribesAgainWhenTheLinkDrops()
        {
            // There is no using here because this feed is killed midway and a new one listens on
            // the same port.
            var feed = Run.Feed(out var port);
            using var program = Run.Program(port, "EURUSD");
            Run.Until(() => program.Printed("EURUSD"));
            feed.Dispose();
            using var restarted = Run.Feed(port);
            program.Lines.Clear();
            Run.Until(() => program.Printed("EURUSD"), 40);
            // a feed that stops answering while the link still reports Open is left and connected again
            Thread.Sleep(13000);
            // SIGSTOP freezes the feed without closing its socket. The line counts taken next make
            // the waits below need new reconnect and subscription lines.
            restarted.Signal("STOP");
            var subs = Regex.Matches(program.Log, "ws subs").Count;
            var tries = Regex.Matches(program.Log, "ws reconnect").Count;
            Run.Until(() => Regex.Matches(program.Log, "ws reconnect").Count > tries, 40);
            restarted.Signal("CONT");
            Run.Until(() => Regex.Matches(program.Log, "ws subs").Count > subs);
        }

        [Fact]
        public void OtherMessagesAreLoggedAsWarnings()
        {
            using var feed = Run.Feed(out var port);
            using var program = Run.Program(port, "EURUSD,XXX");
            // XXX is not in the feed's catalogue, so the sub reply carries Code 1 and is logged as
            // a warning.
            Run.Until(() => program.Log.Contains("WARN  - {\"Cmd\":\"sub\",\"Code\":1,\"Msg\":\"unknown XXX\"}"));
        }
    }
}
