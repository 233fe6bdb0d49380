using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ATAS.Indicators;
using GexBotApi;
using OFT.Rendering.Context;
using Xunit;

// Every test points GEXBOT_API_URL at its own API stand-in, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZallaRia.Tests;

/// <summary>The GexBot API stand-in on a free 127.0.0.1 port, over data the test writes.</summary>
public sealed class Api : IDisposable
{
    public const string Key = "test-key";
    /// <summary>
    /// Maps MajorPosVol to major_pos_vol and so on, matching the hand-written JSON in the rule
    /// tests.
    /// </summary>
    private static readonly JsonSerializerOptions Snake = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly string _dir = Directory.CreateTempSubdirectory("gexbot-").FullName;
    private readonly GexBotApiServer _server;

    public Api()
    {
        // Binding port 0 lets the OS pick a free loopback port. The probe is stopped at once so
        // the server can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new GexBotApiServer(_dir, Key, port);
        // The variable is process-wide, which is why the assembly attribute above runs the tests
        // one at a time.
        Environment.SetEnvironmentVariable("GEXBOT_API_URL", _server.Url);
    }

    public string[] Requests => _server.Requests.ToArray();

    public void Write(string ticker, string period, string snapshotJson, string maxChangeJson)
    {
        Directory.CreateDirectory(Path.Combine(_dir, ticker));
        if (snapshotJson != null) File.WriteAllText(Path.Combine(_dir, ticker, period + ".json"), snapshotJson);
        if (maxChangeJson != null) File.WriteAllText(Path.Combine(_dir, ticker, period + ".maxchange.json"), maxChangeJson);
    }

    /// <summary>
    /// Without a MaxChange, an all-zero one is written, so the maxchange request always finds data.
    /// </summary>
    public void Write(string ticker, Snap snap, MaxChange maxChange = null, string period = "zero") =>
        Write(ticker, period, JsonSerializer.Serialize(snap, Snake), JsonSerializer.Serialize(maxChange ?? new MaxChange(), Snake));

    public void Dispose()
    {
        _server.Dispose();
        // Recursive, because Write creates a subfolder per ticker.
        Directory.Delete(_dir, true);
    }
}

/// <summary>A classic snapshot as the API sends it; strikes are [strike, gex_vol, gex_oi, [priors]].</summary>
public sealed class Snap
{
    public decimal Spot { get; set; } = 100;
    public decimal ZeroGamma { get; set; } = 100;
    public decimal MajorPosVol { get; set; } = 110;
    public decimal MajorPosOi { get; set; } = 110;
    public decimal MajorNegVol { get; set; } = 90;
    public decimal MajorNegOi { get; set; } = 90;
    public decimal SumGexVol { get; set; } = 300;
    public decimal SumGexOi { get; set; } = 300;
    public decimal DeltaRiskReversal { get; set; }
    public object[][] Strikes { get; set; } = [];
}

public sealed class MaxChange
{
    public decimal[] Current { get; set; } = [0, 0];
    public decimal[] One { get; set; } = [0, 0];
    public decimal[] Five { get; set; } = [0, 0];
    public decimal[] Ten { get; set; } = [0, 0];
    public decimal[] Fifteen { get; set; } = [0, 0];
    public decimal[] Thirty { get; set; } = [0, 0];
}

/// <summary>Plays the platform's part for a test.</summary>
public static class Host
{
    /// <summary>
    /// The ladder tests' pixel values assume this 1000 px width, e.g. an origin at 88% gives 880.
    /// </summary>
    public static readonly Rectangle Region = new(0, 0, 1000, 600);
    public const int BarWidth = 10;

    /// <summary>Candles with the given closes (each opening at the previous close), one a minute, the
    /// last two still ahead of now; a chart over [low, high]; then initialise and calculate every bar.</summary>
    public static T Open<T>(T indicator, decimal low, decimal high, params decimal[] closes) where T : Indicator
    {
        // The last candle lands at now + 2 min. With 6 closes the first is at now - 3 min, so bar
        // 3 is at now.
        var first = DateTime.UtcNow.AddMinutes(3 - closes.Length);
        for (int i = 0; i < closes.Length; i++)
        {
            // The first candle has no previous close, so it opens at its own close.
            decimal open = i == 0 ? closes[0] : closes[i - 1];
            indicator.AddCandle(new IndicatorCandle
            {
                Time = first.AddMinutes(i), Open = open, Close = closes[i],
                High = Math.Max(open, closes[i]) + 1, Low = Math.Min(open, closes[i]) - 1,
            });
        }
        indicator.ChartInfo = new ChartInfo(Region, low, high, BarWidth);
        indicator.Initialize();
        // Calculates every bar from 0 through CurrentBar inclusive.
        for (int bar = 0; bar <= indicator.CurrentBar; bar++)
            indicator.Calculate(bar);
        return indicator;
    }

    /// <summary>ZallaRiaAuto on a chart of the given instrument, polling every 10 s.</summary>
    public static ZallaRiaAuto Auto(string instrument, decimal low, decimal high, params decimal[] closes) =>
        Open(new ZallaRiaAuto { ApiKey = Api.Key, RefreshIntervalSecs = 10, InstrumentInfo = new InstrumentInfo { Instrument = instrument } },
            low, high, closes);

    public static RenderContext Frame(this Indicator indicator)
    {
        var context = new RenderContext();
        indicator.Render(context);
        return context;
    }

    /// <summary>GEX ladder bars at a y, as (start x, end x): lines right of the level lines' dashes.</summary>
    public static (int, int)[] LadderBars(this RenderContext frame, int y) => frame.Items
        .Where(i => i.Kind == "line" && i.Bounds.Y == y && i.Bounds.Height == 0 && i.Bounds.X > 700 && i.Bounds.Width > 4)
        .Select(i => (i.Bounds.X, i.Bounds.Right)).ToArray();

    public static string[] Texts(this Indicator indicator) => indicator.Frame().Texts.Select(t => t.Text).ToArray();

    /// <summary>Waits until a text of the frame contains the given part; returns that frame's texts.</summary>
    public static string[] WaitForText(this Indicator indicator, string part)
    {
        string[] texts = [];
        // The assignment inside the lambda keeps the texts of the frame that matched, not a later
        // one.
        WaitFor(() => (texts = indicator.Texts()).Any(t => t.Contains(part)), $"a text with '{part}'");
        return texts;
    }

    /// <summary>
    /// Polls every 50 ms. Throws after the given seconds, 20 by default.
    /// </summary>
    public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
                throw new TimeoutException("waited in vain for " + what);
            Thread.Sleep(50);
        }
    }
}
