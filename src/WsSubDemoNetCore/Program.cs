/*
 * Reads up to eight positional arguments (token, host, port, fields, symbols, routes, markets,
 * Redis server), sets up a WSClient with a 2000-entry queue, starts it with Callback, then blocks
 * on console input. Callback runs for each message taken off the client's queue, parses it as Data
 * and routes it by Cmd. An "rm" quote is stored as one Redis string per full symbol, and a
 * successful "reqk" reply is split into bars added to a Redis sorted set. Both are printed instead
 * when no Redis server was given, and every other command is logged as a warning.
 */
using log4net.Config;
using ServiceStack.Redis;
using System;

namespace WsSubDemoNetCore
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            string token = args.Length > 0 ? args[0] : "xxx";
            string hostip = args.Length > 1 ? args[1] : "xxx.com";
            // int.Parse throws FormatException on a non-numeric third argument, which ends startup
            // before the client is started.
            int port = args.Length > 2 ? int.Parse(args[2]) : 10004;
            string fields = args.Length > 3 ? args[3] : "";
            string symbols = args.Length > 4 ? args[4] : "EURUSD";
            string routs = args.Length > 5 ? args[5] : "";
            string markets = args.Length > 6 ? args[6] : "";
            WSClient _ws = new WSClient();
            //裸行情测试10004，增值行情测试10005
            _ws.Init(2000, token, hostip, port, fields, symbols, routs, markets);

            //支持Redis支持方便获取数据
            RedisServer = args.Length > 7 ? args[7] : "";

            // RedisServer has to be set before this call, because Callback reads it from the
            // client's queue task as soon as messages arrive.
            _ws.Start(new EventMapCallback(Callback), true);
            // Only the first four token characters reach the log, e.g. "abcdef" becomes "abcd***";
            // a token of four characters or fewer becomes "***".
            string maskedToken = token.Length > 4 ? token.Substring(0, 4) + "***" : "***";
            Log4net.InfoFormat("{0} 启动,任意键关闭!", maskedToken);
            Console.WriteLine($"{token} 启动，任意键关闭! 请检查日志 \\Log");
            // Blocking here keeps the process alive while the client's background tasks run.
            Console.Read();
        }
        private static string RedisServer = "";

        private static object locker = new object();
        private static RedisOutObj _redis = null;
        /// <summary>
        /// Double-checked creation under the lock builds one RedisOutObj even if callbacks race; it
        /// stays null while RedisServer is empty, which is why Callback checks RedisServer first.
        /// </summary>
        private static RedisOutObj RedisObj
        {
            get
            {
                if (_redis == null)
                {
                    lock (locker)
                    {
                        if (_redis == null && !string.IsNullOrEmpty(RedisServer))
                        {
                            _redis = new RedisOutObj(RedisServer);
                        }
                    }
                }
                return _redis;
            }
        }
        private static void Callback(string msg)
        {
            var ret = ServiceStack.Text.JsonSerializer.DeserializeFromString<Data>(msg);
            // Each push overwrites the key for its instrument, so Redis keeps only the latest
            // quote; -1 means the key never expires.
            if (ret.Cmd == "rm")
            {
                if (!string.IsNullOrEmpty(RedisServer))
                {
                    RedisObj.SetItem(ret.FullSymbol(), msg, -1);
                }
                else
                {
                    Console.WriteLine(msg);
                }
            }
            else if (ret.Cmd.StartsWith("reqk") && ret.Code == 0)
            {
                if (!string.IsNullOrEmpty(RedisServer))
                {
                    // Expects Cmd shaped "reqk-SYMBOL-PERIOD", and the key joins symbol and
                    // period, e.g. "reqk-EURUSD-1M" gives key "EURUSD1M".
                    var vals = ret.Cmd.Split('-');
                    if (vals.Length == 3)
                    {
                        string symbol = vals[1];
                        string period = vals[2];
                        string key = symbol + period;
                        // Msg holds bars separated by ';' with comma-separated fields; the first
                        // field becomes the sort score, and a non-numeric value makes
                        // Convert.ToInt64 throw into the queue task's handler.
                        var datas = ret.Msg.Split(';');
                        if (datas.Length > 0)
                        {
                            foreach (var item in datas)
                            {
                                var tmp = item.Split(',');
                                if (tmp.Length > 0)
                                {
                                    long time = Convert.ToInt64(tmp[0]);
                                    RedisObj.SetSortList(key, item, time);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine(msg);
                }
            }
            else
            {
                // Also reached by "reqk" replies with a non-zero Code.
                Log4net.Warn(msg);
            }
        }
    }
}
