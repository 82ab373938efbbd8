using ServiceStack.Text;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using log4net;
using log4net.Config;
using ServiceStack.Redis;

namespace WsSubDemoNetCore
{
    /// <summary>
    /// 回调用返回值
    /// </summary>
    public class Ret
    {
        /// <summary>
        /// 命令
        /// </summary>
        public string Cmd { get; set; }
        /// <summary>
        /// 0成功,其它失败
        /// </summary>
        public int Code { get; set; }
        /// <summary>
        /// 需要推送的数据
        /// </summary>
        public string Msg { get; set; }

        /// <summary>
        /// dataReceive drops any message whose Cmd is missing or empty.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Cmd);
        }

        public Ret()
        {
            
        }
    }

    /// <summary>
    /// 推送的行情
    /// </summary>
    public class Data : Ret
    {
        /// <summary>
        /// 市场
        /// </summary>
        public string M { get; set; }
        /// <summary>
        /// 合约
        /// </summary>
        public string S { get; set; }
        /// <summary>
        /// 代码
        /// </summary>
        public string C { get; set; }

        /// <summary>
        /// 完整代码 M+S+C,与/sub/订阅的代码相同
        /// </summary>
        public string FullSymbol()
        {
            // Null parts concatenate as empty strings, e.g. M "A", S null, C "B" gives "AB".
            return M + S + C;
        }
    }

    /// <summary>
    /// send msg
    /// </summary>
    public delegate void EventMapCallback(string msg);

    /// <summary>
    /// 队列用于处理接收的行情,防止市场极端情况下,行情接近暴行下网络线程无法快速接收行情的情况出现.
    /// 超过设定的队列值数据会丢弃,以保证网络线程稳定运行.
    /// 如果队列很大可以添加告警信息.
    /// </summary>
    public class QueueObj : ConcurrentQueue<string>
    {
        /// <summary>
        /// Set only while CheckMaxMiss trims the queue, and makes Enqueue refuse items during that
        /// time.
        /// </summary>
        private bool _clearflag = false; //遇到队列清空时 入队会出现异常处理
        /// <summary>
        /// The constructor always overwrites this default.
        /// </summary>
        private int _maxlen = 5000;//默认5000长度,实际请根据各自的机器处理能力处理测试确定。
        public QueueObj(int maxlen)
        {
            _maxlen = maxlen;
        }
        /// <summary>
        /// 加入队列
        /// </summary>
        /// <param name="item"></param>
        public int Enqueue(string item)
        {
            // Returns 1 for a dropped item, so callers can add the result straight into their miss
            // counter.
            if (_clearflag)
            {
                return 1;//未处理
            }
            //超过队列长度则 丢弃该条数据
            if (Count > _maxlen)
            {
                // Count is checked before adding, so the queue can hold maxlen+1 items: with
                // maxlen 2000 an item is still accepted at Count 2000, and the next one is
                // refused.
                return 1;//未处理
            }
            base.Enqueue(item);
            return 0;
        }
        /// <summary>
        /// miss calc
        /// </summary>
        /// <returns></returns>
        public int CheckMaxMiss()
        {
            int miss = 0;
            // Trims the oldest items down to two-thirds of the limit with integer math: maxlen
            // 2000 gives 1333, so a Count of 2001 dequeues 668 items and returns 668.
            if (Count > _maxlen)//处理不及时出队,降到66%
            {
                _clearflag = true;
                try
                {
                    string dstr = "";
                    while (Count > _maxlen * 2 / 3)
                    {
                        miss++;
                        if (!TryDequeue(out dstr))
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    // The finally block reopens Enqueue even if dequeuing throws.
                    _clearflag = false;
                }
            }
            return miss;
        }
    }

    /// <summary>
    /// Points the read pool and the write pool at the same single server.
    /// </summary>
    public class RedisOutObj
    {
        public PooledRedisClientManager PooledClientManager { get; set; }

        /// <summary>
        /// Each pool defaults to 10 connections on database 0, and the timeouts are in
        /// milliseconds.
        /// </summary>
        public RedisOutObj(string server, int writepoolsize = 10, int readpoolsize = 10, int db = 0)
        {
            //Create Config
            var config = new RedisClientManagerConfig
            {
                AutoStart = true,
                MaxWritePoolSize = writepoolsize,//write pool max size
                MaxReadPoolSize = readpoolsize,//read pool max size
                DefaultDb = db
            };

            //Create Connection foreach read and write server
            PooledClientManager = new PooledRedisClientManager(new string[] { server }, new string[] { server }, config)
            {
                //connect timeout
                ConnectTimeout = 3000,
                //send timeout
                SocketSendTimeout = 1500,
                //receive timeout
                SocketReceiveTimeout = 1500,
            };
        }

        public RedisClient GetRedisClient()
        {
            // Each call borrows a pooled client; the methods below dispose it in finally, which
            // returns it to the pool.
            return PooledClientManager.GetClient() as RedisClient;
        }
        /// <summary>
        /// 写入
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="expirySeconds">过期秒数,-1不过期</param>
        public void SetItem(string key, string value, int expirySeconds = -1)
        {
            var client = GetRedisClient();
            try
            {
                // Zero or negative means no expiry; for example, 60 stores the key with a
                // 60-second TimeSpan.
                if (expirySeconds <= 0)
                {
                    client.Set<string>(key, value);//不消失
                }
                else
                {
                    client.Set<string>(key, value, new TimeSpan(0, 0, 0, expirySeconds));
                }
            }
            catch
            {
                // Rethrows unchanged, so the only effect of this try is the finally that releases
                // the client.
                throw;
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        public void SetSortList(string key, string value, long score)
        {
            var client = GetRedisClient();
            try
            {
                // Adding a member that already exists in the set only updates its score, so a
                // repeated bar is not duplicated.
                client.AddItemToSortedSet(key, value, score);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// 读取
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetValue(string key)
        {
            var client = GetRedisClient();
            try
            {
                return client.GetValue(key);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Holds one ClientWebSocket at a time. A released socket is replaced by a fresh one on next
    /// access, because a ClientWebSocket cannot be connected a second time.
    /// </summary>
    public class WSClient:IDisposable 
    {
        /// <summary>
        /// All three loops poll this flag. Release(true) sets it, and reconnect clears it again.
        /// </summary>
        bool _stopFlag;
        private ClientWebSocket _webSocket = null;
        /// <summary>
        /// Release nulls _webSocket, so the next access here creates a new, unconnected socket; the
        /// static _locker guards that creation.
        /// </summary>
        private ClientWebSocket Clienter
        {
            get
            {
                if (_webSocket == null)
                {
                    lock (_locker)
                    {
                        if (_webSocket == null)
                        {
                            _webSocket = new ClientWebSocket();
                        }
                    }
                }
                return _webSocket;
            }
        }

        /// <summary>
        /// 接收的数据会加入队列,
        /// </summary>
        private QueueObj _queue;

        /// <summary>
        /// 授权Token
        /// </summary>
        private string _token;
        /// <summary>
        /// 连接地址ws://xxx.xx.xx.xx:port
        /// </summary>
        private string _connectaddress;
        /// <summary>
        /// 1-58下标的字段(创建TICKQUOTE品种返回第12列是品种分类),,开头默认会加入Symbol
        /// </summary>
        private string _fields;
        /// <summary>
        /// 行情订阅
        /// </summary>
        private string _symbols;
        /// <summary>
        /// 品种分类订阅
        /// </summary>
        private string _routs;
        /// <summary>
        /// 交易所订阅
        /// </summary>
        private string _markets;
        /// <summary>
        /// 连接超时
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// 统计Log相关信息
        /// </summary>
        private bool _statistics;
        /// <summary>
        /// 重连次数
        /// </summary>
        private int _reconnectTimes = 0;
        /// <summary>
        /// 统计用接收次数
        /// </summary>
        private int _receivecount = 0;
        /// <summary>
        /// 统计用处理次数
        /// </summary>
        private int _dealcount = 0;
        /// <summary>
        /// 统计用丢弃数
        /// </summary>
        private int _misscount = 0;
       
        /// <summary>
        /// 客户端回调处理
        /// </summary>
        private event EventMapCallback _callback;
        /// <summary>
        /// 最後一次收到心跳的時間
        /// </summary>
        private long _lstheartbeat = 0;

        #region Public Method

        /// <summary>
        /// 成员变量设置
        /// </summary>
        /// <param name="queuelen">队列长度</param>
        /// <param name="token">授权Token</param>
        /// <param name="hostip">主机IP</param>
        /// <param name="port">端口</param>
        /// <param name="fields">返回字段</param>
        /// <param name="symbols">行情订阅</param>
        /// <param name="routs"></param>
        /// <param name="markets"></param>
        public void Init(int queuelen,  string token, string hostip, int port, string fields, string symbols, string routs, string markets)
        {
            // A queue length outside 100 to 100000 falls back to 2000, e.g. 50 becomes 2000.
            if (queuelen < 100 || queuelen > 100000)
            {
                queuelen = 2000;
            }
            //初始化Queue
            _queue = new QueueObj(queuelen);

            _token = token;
            // reconnect appends "/connect/json/{token}" to this base address.
            _connectaddress = $"ws://{hostip}:{port}";
            _fields = fields;
            _symbols = symbols;
            _routs = routs;
            _markets = markets;
        }
        /// <summary>
        /// 启动websocket
        /// </summary>
        /// <param name="callback">websocket回调,会带回需要更新的品种消息</param>
        /// <param name="statistics">是否订阅统计,用于写日志和Debug</param>
        public void Start( EventMapCallback callback, bool statistics)
        {
            // Start does not connect by itself: the first pass of checkConnect finds the new
            // socket not open and calls reconnect.
            _callback = callback;
            _statistics = statistics;
            //开始接收线程
            Task t1 = new Task(dataReceive);
            // dataReceive is async void, so this task completes at its first await while the
            // receive loop carries on in continuations.
            t1.Start();
            //链接线程
            Task t2 = new Task(checkConnect);
            t2.Start();
            //逻辑处理
            Task t3 = new Task(queueProcess);
            t3.Start();
            if (_statistics)
            {
                _timer = new System.Timers.Timer();
                // Fires every 60 s from the call to Start, not on minute boundaries, so the minute
                // checks below use the wall-clock minute at each tick.
                _timer.Interval = 60 * 1000;//1min 统计数据
                _timer.Elapsed += _timer_Statistics;
                _timer.Start();
            }
        }

        /// <summary>
        /// 统计
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _timer_Statistics(object sender, ElapsedEventArgs e)
        {
            // Each counter covers one interval: it is logged, then reset to zero.
            int receivecount = this._receivecount;
            int dealcount = this._dealcount;
            int misscount = this._misscount;
            Log4net.InfoFormat("Receive:{0},Deal:{1},Miss:{2}", receivecount, dealcount, misscount);
            this._receivecount = 0;
            this._dealcount = 0;
            this._misscount = 0;

            // A tick at minute 30 requests 1M, 3M, 5M, 10M, 15M and 30M. A tick at minute 0 adds
            // 1H, 2H and 4H to that list, and a tick at minute 5 requests 1M, 5M, 1H, 2H and 4H.
            ReqKData("1M");//每1分钟获取1次
            var hour = DateTime.Now.Hour;
            var min = DateTime.Now.Minute;
            if (min % 3 == 0)//每3分钟获取1次
            {
                ReqKData("3M");//需要行情数据
            }
            if(min % 5 == 0)//每5分钟获取1次
            {
                ReqKData("5M");//需要行情数据
            }
            if (min % 10 == 0)//每10分钟获取1次
            {
                ReqKData("10M");//需要行情数据
            }
            if (min % 15 == 0)//每15分钟获取1次
            {
                ReqKData("15M");//需要行情数据
            }
            if (min % 30 == 0)//每30分钟获取1次
            {
                ReqKData("30M");//需要行情数据
            }
            if (min == 0 || min == 5)//每小时的第0分5分钟获取
            {
                ReqKData("1H");//需要行情数据
                ReqKData("2H");//需要行情数据
                ReqKData("4H");//需要行情数据
            }
            // Daily bars are requested only in local hour 0, at minutes 1 and 10.
            if(hour == 0)
            {
                if(min == 1 || min == 10)
                {
                    ReqKData("D");//需要行情数据
                }
            }
        }

        /// <summary>
        /// 重连
        /// </summary>
        private void reconnect()
        {
            // The counter is reset only when the server accepts a connect. With up to 31 attempts
            // allowed, the 32nd consecutive call stops every loop for good.
            if(_reconnectTimes > 30)
            {
                Release();
                return;
            }
            Log4net.WarnFormat("ws reconnect");
            _reconnectTimes++;
            // Release(false) disposes the old socket so Clienter builds a new one. Wait blocks the
            // checkConnect thread, and a failed connect throws into checkConnect's catch, which
            // logs it and sleeps 10 s.
            if (Clienter.State != WebSocketState.Open)
            {
                Release(false);
                _stopFlag = false;
                Clienter.ConnectAsync(new Uri($"{_connectaddress}/connect/json/{_token}"), CancellationToken.None).Wait();
            }
        }
        #endregion

        #region Connect Sub
        /// <summary>
        /// 品种订阅
        /// </summary>
        private void SubSymbols()
        {
            if (!string.IsNullOrEmpty(_symbols))
            {
                // The symbol list is sent as given, e.g. "EURUSD,GBPUSD" becomes
                // "/sub/EURUSD,GBPUSD".
                sendCmd("/sub/" + _symbols);
            }
        }
        /// <summary>
        /// 品种分类订阅
        /// </summary>
        private void SubRouts()
        {
            if (!string.IsNullOrEmpty(_routs))
            {
                sendCmd("/subrout/" + _routs);
            }
        }
        /// <summary>
        /// 交易所订阅
        /// </summary>
        private void SubMarkets()
        {
            if (!string.IsNullOrEmpty(_markets))
            {
                sendCmd("/submkt/" + _markets);
            }
        }
        /// <summary>
        /// 取消订阅 
        /// </summary>
        public void UnSub()
        {
            // Sends one "/unsub/" command for each non-empty list: routes first, then symbols,
            // then markets.
            if (!string.IsNullOrEmpty(_routs))
            {
                sendCmd("/unsub/" + _routs);
            }
            if (!string.IsNullOrEmpty(_symbols))
            {
                sendCmd("/unsub/" + _symbols);
            }
            if (!string.IsNullOrEmpty(_markets))
            {
                sendCmd("/unsub/" + _markets);
            }
        }
        /// <summary>
        /// 返回字段
        /// </summary>
        private void SubFields()
        {
            if (!string.IsNullOrEmpty(_fields))
            {
                sendCmd("/fields/" + _fields);
            }
        }
        /// <summary>
        /// 请求实盘值
        /// </summary>
        private void ReqData()
        {
            if (!string.IsNullOrEmpty(_symbols))
            {
                sendCmd("/req/" + _symbols);
            }
        }
        /// <summary>
        /// 请求K线值
        /// </summary>
        private void ReqKData(string period)
        {
            if (!string.IsNullOrEmpty(_symbols))
            {
                // Sends one request per comma-separated symbol, e.g. symbols "EURUSD,GBPUSD" with
                // period "5M" send "/reqk/EURUSD,5M,10" and "/reqk/GBPUSD,5M,10".
                var vals = _symbols.Split(',');
                foreach (var item in vals)
                {
                    sendCmd(string.Format("/reqk/{0},{1},10", item, period));
                }
            }
        }
        #endregion

        #region Connect 
        /// <summary>
        /// 发送命令
        /// </summary>
        /// <param name="cmd"></param>
        private void sendCmd(string cmd)
        {
            try
            {
                // Sends only on an open socket and waits for the send to finish; otherwise, and on
                // any exception, it just logs, so callers carry on without knowing the command was
                // not sent.
                if (Clienter.State == WebSocketState.Open)
                {
                    Clienter.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(cmd)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
                else
                {
                    Log4net.WarnFormat("WebSocket Not Open:{0}", Clienter.State);
                }
            }
            catch (Exception exp)
            {
                Log4net.ErrorFormat("WebSocket cmd error:{0}", exp.Message);
            }
        }
        /// <summary>
        /// 检测链接
        /// </summary>
        private void checkConnect()
        {
            //确认收到数据时,可不发送/ping/ok
            while (!_stopFlag)
            {
                try
                {
                    //检测连接
                    if (Clienter.State == WebSocketState.Open)
                    {
                        // The server answers this with a "ping" message, and dataReceive records
                        // the time of that answer in _lstheartbeat.
                        sendCmd("/ping/ok");
                        Thread.Sleep(15 * 1000);
                    }
                    else
                    {
                        reconnect();
                        Thread.Sleep(10 * 1000);
                        continue;
                    }
                    // Zero means no reply yet, so this check starts only after the first ping
                    // reply. A reply counts as stale when it is more than 20 s old: a last reply
                    // at second 100 checked at second 121 triggers a reconnect.
                    if (_lstheartbeat != 0 && _lstheartbeat < CurrentTimeSeconds() - 20)
                    {
                        // Here the socket still reports Open, so it is released first; reconnect
                        // then sees a new socket that is not open and connects it.
                        Release(false);//心跳超时,连接虽显示Open也需断开重连
                        reconnect();
                    }
                }
                catch (Exception e)
                {
                    Log4net.ErrorFormat("cmd err:{0}", e.Message);
                    Thread.Sleep(10 * 1000);
                }
            }
        }
        #endregion
        /// <summary>
        /// 队列回调处理
        /// </summary>
        private void queueProcess()
        {
            string data = "";
            while (!_stopFlag)
            {
                try
                {
                    if (_queue.Count > 0)
                    {
                        // The queue is trimmed before each dequeue, and every item it drops is
                        // added to the miss count.
                        _misscount += _queue.CheckMaxMiss();
                        //处理数据
                        if (_queue.TryDequeue(out data))
                        {
                            if (_callback != null && !string.IsNullOrEmpty(data))
                            {
                                // The callback runs on this task, so a slow callback lets the
                                // queue fill and drop items; if it throws, the catch below logs
                                // the error and _dealcount is not incremented.
                                _callback(data);
                            }
                            _dealcount++;
                        }
                    }
                    else
                    {
                        // Sleeps only when the queue is empty, so a non-empty queue is drained
                        // without pause.
                        Thread.Sleep(50);//队列无数据sleep50毫秒
                    }
                }
                catch (Exception exp)
                {
                    Log4net.ErrorFormat("queue err:{0},{1}", exp.Message, exp.StackTrace);
                    Thread.Sleep(50);
                }
            }
        }
        /// <summary>
        /// 数据接收
        /// </summary>
        private async void dataReceive()
        {
            while (!_stopFlag)
            {
                if (Clienter.State == WebSocketState.Open)//开启状态下
                {
                    string msg = "";
                    try
                    {
                        // Fragments are collected into msg until EndOfMessage, each read taking at
                        // most 4096 bytes.
                        var buffer = new byte[4096];
                        WebSocketReceiveResult result = null;
                        do
                        {
                            result = await Clienter.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            // After a close frame it logs and waits 3 s. The socket is then no
                            // longer Open, so this loop idles until checkConnect replaces it.
                            if (result.CloseStatus != null)//Connection closed, 异常关闭
                            {
                                Log4net.WarnFormat("receive fail status:{0}", result.CloseStatusDescription);
                                Thread.Sleep(3000);
                                break;
                            }
                            else
                            {
                                if (result.MessageType == WebSocketMessageType.Text)
                                {
                                    msg += Encoding.UTF8.GetString(buffer, 0, result.Count);//接收消息片段
                                }
                                else
                                {
                                    // A binary frame ends assembly; if nothing was collected, msg
                                    // stays empty and the empty check below skips it.
                                    break;
                                }
                            }
                        } while (!result.EndOfMessage);


                        if (string.IsNullOrEmpty(msg))
                        {
                            continue;
                        }
                        //处理
                        var ret = JsonSerializer.DeserializeFromString<Ret>(msg);
                        if (ret.IsValid())
                        {
                            switch (ret.Cmd)
                            {
                                case "connect":
                                    // A successful connect resets the reconnect counter and sends
                                    // fields first, then symbols, routes and markets.
                                    if (ret.Code == 0)//连接成功后要订阅产品,异常情况下数据会成功推送
                                    {
                                        Log4net.WarnFormat("ws subs");
                                        this._reconnectTimes = 0;
                                        SubFields();
                                        SubSymbols();
                                        SubRouts();
                                        SubMarkets();
                                    }
                                    else//异常情况
                                    {
                                        Log4net.WarnFormat("connect fail:{0}",msg);
                                    }
                                    break;
                                case "heartbeat":
                                    {
                                        // A server heartbeat whose Msg is exactly "ping" is
                                        // answered at once with "/ping/ok".
                                        if (string.Compare(ret.Msg, "ping") == 0)
                                            sendCmd("/ping/ok");
                                    }
                                    break;
                                case "ping":{
                                    // Records the reply time in Unix seconds for checkConnect's
                                    // staleness check.
                                    if(ret.Code == 0)
                                    {
                                        _lstheartbeat = CurrentTimeSeconds();
                                    }
                                }
                                break;
                                case "rm":
                                case "reqk":
                                // Quotes, K-line replies and any other command go to the queue.
                                // _receivecount counts every one of them, and Enqueue returns 1
                                // for each that is dropped.
                                default:
                                    {
                                        
                                        //行情的更新,将数据添加到队列中.
                                        {
                                            _receivecount++;
                                            _misscount += _queue.Enqueue(msg);//添加到队列处理
                                        }
                                        break;
                                    }
                            }
                        }

                    }
                    catch (Exception exp)
                    {
                        Log4net.ErrorFormat("rev msg error:{0},{1},{2},{3}",Clienter.CloseStatus, Clienter.CloseStatusDescription, exp.Message, exp.StackTrace,msg);
                        // The 3 s pause keeps a failing socket from spinning this loop.
                        Thread.Sleep(3000);
                    }
                }
                else//关闭,建议20ms秒
                {
                    // While the socket is not open, the state is polled every 20 ms.
                    Thread.Sleep(20);
                }
            }
        }

        /// <summary>
        /// release
        /// </summary>
        /// <param name="stop">stop flag; default true not to close stop. false for reconnect</param>
        private void Release(bool stop = true)
        {
            // stop=true ends all three loops; stop=false only swaps the socket and leaves the
            // loops running for a reconnect.
            if (stop)
            {
                this._stopFlag = stop;
                Console.WriteLine($"wsclient已关闭");
                Log4net.Info($"ws client Stop!");
            }
            if (_webSocket != null)
            {
                // Closes the output side only while Open or Connecting and waits for it, then
                // disposes the socket and nulls it so Clienter makes a new one.
                if (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.Connecting)
                {
                    _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "clientclose", CancellationToken.None).Wait();
                }
                _webSocket.Dispose();
                _webSocket = null;
            }
        }
        /// <summary>
        /// 获取时间戳(小于Javascript)
        /// </summary>
        /// <returns></returns>
        private long CurrentTimeSeconds()
        {
            // Subtracts the epoch expressed in local time from the current local time, so the zone
            // offset cancels and the result is Unix seconds; 10,000,000 ticks make one second.
            DateTime curTimeTicks = DateTime.Now;
            long ticks = curTimeTicks.Ticks;
            curTimeTicks = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            curTimeTicks = curTimeTicks.ToLocalTime();
            return (ticks - curTimeTicks.Ticks) / 10000000;
        }
        /// <summary>
        /// The lock is static, so every WSClient instance shares it for socket creation.
        /// </summary>
        private static object _locker = new object();
        public void Dispose()
        {
            // Stops all loops and closes the socket first, then disposes the statistics timer if
            // Start created one.
            Release();
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}
