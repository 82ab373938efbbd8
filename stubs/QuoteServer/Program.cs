// Stand-in for the market-data feed, which cannot be reached from here: a small WebSocket server on 127.0.0.1
// that speaks what WSClient speaks and computes every answer from what it is sent.
// Start: dotnet run --project stubs/QuoteServer -- PORT TOKEN
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using static System.FormattableString;

string port = args.Length > 0 ? args[0] : "10004";
string token = args.Length > 1 ? args[1] : "xxx";
// the catalogue: market M, contract S, code C, category; the full code is M+S+C
Inst[] catalogue =
{
    new("SH", "", "600128", "STOCK", 12.5),
    new("SZ", "", "000001", "STOCK", 10.8),
    new("CFFEX", "IC", "2002", "FUTURE", 5200),
    new("", "", "EURUSD", "FOREX", 1.08),
    new("", "", "GBPUSD", "FOREX", 1.27),
};
// quote fields, numbered from 1 for /fields/
string[] fieldNames = { "P", "B", "A", "T" };
var periods = new Dictionary<string, int>
{
    ["1M"] = 60, ["3M"] = 180, ["5M"] = 300, ["10M"] = 600, ["15M"] = 900,
    ["30M"] = 1800, ["1H"] = 3600, ["2H"] = 7200, ["4H"] = 14400, ["D"] = 86400,
};

var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{port}");
app.UseWebSockets();
app.Map("/connect/json/{tok}", async (HttpContext http, string tok) =>
{
    using var ws = await http.WebSockets.AcceptWebSocketAsync();
    var sending = new SemaphoreSlim(1);
    async Task Send(object message)
    {
        await sending.WaitAsync();
        try
        {
            await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);
        }
        finally
        {
            sending.Release();
        }
    }

    if (tok != token)
    {
        await Send(new { Cmd = "connect", Code = 1, Msg = $"token {tok} refused" });
        await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "token refused", default);
        return;
    }
    await Send(new { Cmd = "connect", Code = 0, Msg = "connected" });

    var subscribed = new ConcurrentDictionary<Inst, bool>();
    int[] fields = null;
    using var closed = new CancellationTokenSource();
    var pushing = Task.Run(async () =>
    {
        for (long second = 1; !closed.IsCancellationRequested; second++)
        {
            await Task.Delay(1000);
            foreach (var inst in subscribed.Keys)
            {
                await Send(Quote(inst, fields));
            }
            if (second % 30 == 0)
            {
                await Send(new { Cmd = "heartbeat", Code = 0, Msg = "ping" });
            }
        }
    });

    async Task Handle(string text)
    {
        var parts = text.Split('/', 2, StringSplitOptions.RemoveEmptyEntries);
        string cmd = parts.Length > 0 ? parts[0] : "", arg = parts.Length > 1 ? parts[1] : "";
        var names = arg.Split(',', StringSplitOptions.RemoveEmptyEntries);
        switch (cmd)
        {
            case "ping":
                await Send(new { Cmd = "ping", Code = 0, Msg = arg });
                break;
            case "sub":
            case "subrout":
            case "submkt":
                Func<Inst, string> key = cmd == "sub" ? i => i.Full : cmd == "subrout" ? i => i.Category : i => i.M;
                foreach (var inst in catalogue.Where(i => names.Contains(key(i))))
                {
                    subscribed[inst] = true;
                }
                var unknown = names.Where(n => !catalogue.Any(i => key(i) == n)).ToArray();
                await Send(new { Cmd = cmd, Code = unknown.Length, Msg = unknown.Length == 0 ? arg : "unknown " + string.Join(",", unknown) });
                break;
            case "unsub":
                foreach (var inst in catalogue.Where(i => names.Contains(i.Full) || names.Contains(i.Category) || names.Contains(i.M)))
                {
                    subscribed.TryRemove(inst, out _);
                }
                await Send(new { Cmd = cmd, Code = 0, Msg = arg });
                break;
            case "fields":
                fields = names.Select(n => int.TryParse(n, out var number) ? number : 0).ToArray();
                await Send(new { Cmd = cmd, Code = 0, Msg = arg });
                break;
            case "reqk":
                var reply = $"reqk-{string.Join("-", names.Take(2))}";
                var found = catalogue.FirstOrDefault(i => i.Full == names.ElementAtOrDefault(0));
                if (found == null || !periods.TryGetValue(names.ElementAtOrDefault(1) ?? "", out var seconds)
                    || !int.TryParse(names.ElementAtOrDefault(2), out var count) || count < 1)
                {
                    await Send(new { Cmd = reply, Code = 1, Msg = "unknown symbol, period or count: " + arg });
                    break;
                }
                await Send(new { Cmd = reply, Code = 0, Msg = Bars(found, seconds, count) });
                break;
            default:
                await Send(new { Cmd = cmd, Code = 1, Msg = "unknown command: " + text });
                break;
        }
    }

    try
    {
        var buffer = new byte[4096];
        while (ws.State == WebSocketState.Open)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, app.Lifetime.ApplicationStopping);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                break;
            }
            await Handle(Encoding.UTF8.GetString(message.ToArray()));
        }
    }
    catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
    {
        // the client went away, or the feed stops
    }
    closed.Cancel();
    await pushing.ContinueWith(_ => { });
});
app.Run();

// the price path: moves with time, the same for rm pushes and K-line bars
static double Price(Inst inst, long time)
{
    return Math.Round(inst.Base * (1 + 0.02 * Math.Sin(time / 900.0 + inst.Base) + 0.004 * Math.Sin(time / 37.0)), 4);
}

Dictionary<string, object> Quote(Inst inst, int[] fields)
{
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    double price = Price(inst, now);
    object[] values = { price, Math.Round(price * 0.9998, 4), Math.Round(price * 1.0002, 4), now };
    var quote = new Dictionary<string, object> { ["Cmd"] = "rm", ["Code"] = 0, ["M"] = inst.M, ["S"] = inst.S, ["C"] = inst.C };
    for (int number = 1; number <= values.Length; number++)
    {
        if (fields == null || fields.Contains(number))
        {
            quote[fieldNames[number - 1]] = values[number - 1];
        }
    }
    return quote;
}

// COUNT bars "time,o,h,l,c,v" oldest first, the last one the bar now open; the volume follows how far the price moved
static string Bars(Inst inst, int seconds, int count)
{
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var bars = new List<string>();
    for (long start = now / seconds * seconds - (count - 1L) * seconds; start <= now; start += seconds)
    {
        long end = Math.Min(start + seconds - 1, now);
        var prices = new List<double>();
        for (long time = start; time < end; time += Math.Max(1, seconds / 60))
        {
            prices.Add(Price(inst, time));
        }
        prices.Add(Price(inst, end));
        double moved = prices.Zip(prices.Skip(1), (a, b) => Math.Abs(b - a)).Sum();
        bars.Add(Invariant($"{start},{prices[0]},{prices.Max()},{prices.Min()},{prices[^1]},{(long)(moved / inst.Base * 1e6)}"));
    }
    return string.Join(";", bars);
}

record Inst(string M, string S, string C, string Category, double Base)
{
    public string Full => M + S + C;
}
