using System.Drawing;
using OFT.Rendering.Context;
using Xunit;

namespace ZallaRia.Tests;

/// <summary>One test a job, each through the indicator classes as the platform joins them.</summary>
public class JobTests
{
    private static string[] Of(Api api, string ticker) => api.Requests.Where(r => r.StartsWith("/" + ticker + "/")).ToArray();

    /// <summary>
    /// Horizontal lines only: a drawn line's Bounds has height 0 exactly when y1 equals y2, so this
    /// picks the level and ladder strokes at one pixel row.
    /// </summary>
    private static IEnumerable<Drawn> LinesAt(RenderContext frame, int y) =>
        frame.Items.Where(i => i.Kind == "line" && i.Bounds.Y == y && i.Bounds.Height == 0);

    [Fact]
    public void EmptyApiKeyShowsThePromptAndPollsNothing()
    {
        // No ApiKey is set on the indicator here, so the snapshot written below should never be
        // requested.
        using var api = new Api();
        api.Write("NQ_NDX", new Snap());
        using var nq = Host.Open(new ZallaRiaNQ(), 24000, 26000, 25000, 25010, 25020);

        // Waiting a fixed second is the only way to show that nothing happens; the Api's request
        // log must still be empty afterwards.
        Thread.Sleep(1000); // a source would have asked at once

        Assert.Contains("GexBot: enter API key", nq.Texts());
        Assert.Empty(api.Requests);
    }

    [Fact]
    public void Job1_DualSourceDrawsAAsItIsBScaledByTheSpotRatioAndTheirConfluences()
    {
        using var api = new Api();
        api.Write("NQ_NDX", new Snap { Spot = 25000, ZeroGamma = 24880, MajorPosVol = 25200, MajorPosOi = 25200, MajorNegVol = 24600, MajorNegOi = 24600 });
        api.Write("QQQ", new Snap { Spot = 610, ZeroGamma = 607, MajorPosVol = 615, MajorPosOi = 615, MajorNegVol = 600, MajorNegOi = 600 });
        // The last close of 25000 is the NQ spot in the expected scaling. Only the QQQ text is
        // waited for, because both sources have answered once it shows.
        using var nq = Host.Open(new ZallaRiaNQ { ApiKey = Api.Key }, 24000, 26000, 24990, 25000);

        var texts = nq.WaitForText("QQQ   24877");

        // ratio 25000 / 610: QQQ 607 → 24877.05, 615 → 25204.9, 600 → 24590.2
        Assert.Contains("NQ   24880   —   ZG", texts);
        Assert.Contains("NQ   25200   —   CALL M1", texts);
        Assert.Contains("NQ   24600   —   PUT M1", texts);
        Assert.Contains("QQQ   24877   —   ZG", texts);
        Assert.Contains("QQQ   25205   —   CALL M1", texts);
        Assert.Contains("QQQ   24590   —   PUT M1", texts);
        Assert.Equal(["✦  NQ ∩ QQQ   24877–24880", "✦  NQ ∩ QQQ   25200–25205", "✦  NQ ∩ QQQ   24590–24600"],
            texts.Where(t => t.StartsWith('✦')));
        Assert.Contains("NQ_NDX", texts);
        Assert.Contains("QQQ", texts);
        Assert.Contains("/NQ_NDX/classic/zero", api.Requests);
        Assert.Contains("/QQQ/classic/zero", api.Requests);
    }

    [Fact]
    public void Job2_GoldScalesGldLevelsByChartCloseOverGldSpot()
    {
        // The chart's last close is 4000 and GLD's spot is 400, a ratio of 10. ZG 390 becomes
        // 3900, the call wall 410 becomes 4100 and the put wall 380 becomes 3800.
        using var api = new Api();
        api.Write("GLD", new Snap { Spot = 400, ZeroGamma = 390, MajorPosVol = 410, MajorPosOi = 410, MajorNegVol = 380, MajorNegOi = 380 });
        using var gc = Host.Open(new ZallaRiaGC { ApiKey = Api.Key }, 3500, 4500, 3990, 4000);

        var texts = gc.WaitForText("—   ZG");

        Assert.Contains("GLD   3900   —   ZG", texts);
        Assert.Contains("GLD   4100   —   CALL M1", texts);
        Assert.Contains("GLD   3800   —   PUT M1", texts);
        // The gold indicator is expected to ask GLD's zero-period paths and no other ticker.
        Assert.All(api.Requests, r => Assert.StartsWith("/GLD/classic/zero", r));
    }

    [Theory]
    [InlineData("NQZ6", "NQ_NDX", false)]
    [InlineData("MNQ", "NQ_NDX", false)]
    [InlineData("ESH7", "ES_SPX", false)]
    [InlineData("MES", "ES_SPX", false)]
    [InlineData("RTYZ6", "RTY", false)]
    [InlineData("M2K", "RTY", false)]
    [InlineData("MYMZ6", "YM", false)]
    [InlineData("GCZ6", "GLD", true)]
    [InlineData("MGC", "GLD", true)]
    [InlineData("SIH7", "SLV", true)]
    [InlineData("CL", "CL", false)]
    public void Job3_SingleInstrumentMapsTheSymbolAndScalesOnlyGoldAndSilver(string instrument, string ticker, bool scaled)
    {
        using var api = new Api();
        api.Write(ticker, new Snap { Spot = 100, ZeroGamma = 95 });
        // The chart's last close is 1000 against a spot of 100, a ratio of 10. A scaled ticker
        // therefore shows ZG 95 as 950, and any other ticker shows it unchanged as 95.
        using var auto = Host.Auto(instrument, 0, 1200, 990, 1000);

        var texts = auto.WaitForText("—   ZG");

        string shortTicker = ticker.Split('_')[0];
        Assert.Contains($"{shortTicker}   {(scaled ? 950 : 95)}   —   ZG", texts);
        // Exactly two requests, maxchange before the snapshot, so the symbol maps to a single
        // ticker with no second source.
        Assert.Equal([$"/{ticker}/classic/zero/maxchange", $"/{ticker}/classic/zero"], api.Requests);
    }

    [Theory]
    [InlineData(ExpiryPeriod.Zero, "zero", "[0DTE]")]
    [InlineData(ExpiryPeriod.NextExpiry, "one", "[NEXT]")]
    [InlineData(ExpiryPeriod.Full, "full", "[FULL]")]
    public void Job4_ExpiryPeriodPollsItsPath(ExpiryPeriod period, string path, string cardTag)
    {
        using var api = new Api();
        api.Write("GLD", new Snap(), period: path);
        using var gc = Host.Open(new ZallaRiaGC { ApiKey = Api.Key, ExpiryMode = period }, 50, 150, 100);

        var texts = gc.WaitForText("—   ZG");

        Assert.Contains(texts, t => t.StartsWith(cardTag));
        // Each ExpiryPeriod value must reach the API as its path segment, with the same
        // maxchange-then-snapshot order.
        Assert.Equal([$"/GLD/classic/{path}/maxchange", $"/GLD/classic/{path}"], api.Requests);
    }

    [Fact]
    public void Job4_CombinedPollsAllThreePeriodsPerTickerAndDrawsOnlyConfluenceLevels()
    {
        using var api = new Api();
        foreach (var (period, shift) in new[] { ("zero", 0m), ("one", 10m), ("full", 20m) })
        {
            // NQ's levels move by 0, 10 and 20 across zero, one and full. The expected CONF values
            // 24910, 25210 and 24590 are those of the shift-10 snapshot.
            api.Write("NQ_NDX", new Snap { Spot = 25000, ZeroGamma = 24900 + shift, MajorPosVol = 25200 + shift, MajorPosOi = 25200 + shift, MajorNegVol = 24600 - shift, MajorNegOi = 24600 - shift }, period: period);
            // With a ratio of 25000/500 = 50, QQQ's ZG of 498, 498.2 and 498.4 maps to 24900,
            // 24910 and 24920. Its call wall of 504 maps to 25200 in every period.
            api.Write("QQQ", new Snap { Spot = 500, ZeroGamma = 498 + shift / 50, MajorPosVol = 504, MajorPosOi = 504, MajorNegVol = 492, MajorNegOi = 492 }, period: period);
        }
        using var nq = Host.Open(new ZallaRiaNQ { ApiKey = Api.Key, ExpiryMode = ExpiryPeriod.ZENNETRACombined }, 24000, 26000, 25000);

        // Two tickers times three periods gives six snapshots; the test counts them through redraw
        // requests.
        Host.WaitFor(() => nq.RedrawRequests >= 6, "six snapshots");
        var levels = nq.Texts().Where(t => t.Contains("—   ")).ToArray();

        foreach (var ticker in new[] { "NQ_NDX", "QQQ" })
        foreach (var period in new[] { "zero", "one", "full" })
            Assert.Contains($"/{ticker}/classic/{period}", api.Requests);
        Assert.Contains("NQ   24910   —   ZG  CONF", levels);
        Assert.Contains("NQ   25210   —   CALL M1  CONF", levels);
        Assert.Contains("NQ   24590   —   PUT M1  CONF", levels);
        Assert.Contains("QQQ   25200   —   CALL M1  CONF", levels);
        // Every level text must carry CONF, so no level from a single period may be drawn in this
        // mode.
        Assert.All(levels, t => Assert.EndsWith("CONF", t));
    }

    [Fact]
    public void Job5_MaxChangeIsAskedFirstAndTheSnapshotFetchedOnlyWhenItChanged()
    {
        using var api = new Api();
        api.Write("NQ_NDX", new Snap { Spot = 25000, ZeroGamma = 24880, MajorPosVol = 25300, MajorPosOi = 25300, MajorNegVol = 24600, MajorNegOi = 24600 },
            new MaxChange { Current = [25100, 1250], One = [25200, -800], Five = [24900, 600], Ten = [25000, 300] });
        api.Write("QQQ", new Snap { Spot = 500, ZeroGamma = 497 }, new MaxChange { Current = [501, 100] });
        using var nq = Host.Open(new ZallaRiaNQ { ApiKey = Api.Key, RefreshIntervalSecs = 10 }, 24000, 26000, 25000);

        var frame = new RenderContext();
        Host.WaitFor(() => (frame = nq.Frame()).Texts.Any(t => t.Text.StartsWith("QQQ")), "both sources");

        var texts = frame.Texts.Select(t => t.Text).ToArray();
        Assert.Contains("⚡  NOW   25100   (+1.3K Δ GEX)", texts);
        Assert.Contains("⚡  1MIN   25200   (-0.8K Δ GEX)", texts);
        Assert.Contains("⚡  5MIN   24900   (+0.6K Δ GEX)", texts);
        // ZG prior dots from the maxchange pairs, newest nearest the right edge
        var dots = frame.Items.Where(i => i.Kind == "ellipse" && i.Bounds.X > 960).Select(i => i.Bounds).ToArray();
        // The dot centres sit 7 px apart, with the Current pair at 988, nearest the right edge,
        // and the One pair at 981.
        Assert.Contains(dots, d => d.X + d.Width / 2 == 988 && d.Y + d.Height / 2 == nq.ChartInfo.GetYByPrice(25100));
        Assert.Contains(dots, d => d.X + d.Width / 2 == 981 && d.Y + d.Height / 2 == nq.ChartInfo.GetYByPrice(25200));

        // Only the NQ maxchange changes. A null snapshot leaves the old snapshot file in place, so
        // a refetch proves the change itself triggered it.
        api.Write("NQ_NDX", "zero", null, """{"current":[25150,900]}""");
        nq.WaitForText("⚡  NOW   25150");
        Host.WaitFor(() => Of(api, "QQQ").Length == 3, "the second QQQ poll");

        Assert.Equal(["/NQ_NDX/classic/zero/maxchange", "/NQ_NDX/classic/zero", "/NQ_NDX/classic/zero/maxchange", "/NQ_NDX/classic/zero"], Of(api, "NQ_NDX"));
        // QQQ's maxchange did not change, so its second poll stops after the maxchange request and
        // no second snapshot is fetched.
        Assert.Equal(["/QQQ/classic/zero/maxchange", "/QQQ/classic/zero", "/QQQ/classic/zero/maxchange"], Of(api, "QQQ"));

        // A failed fetch after a change is made again on the next poll, though maxchange is the same
        api.Write("NQ_NDX", "zero", "[1,2]", """{"current":[25175,700]}""");
        // The "[1,2]" body is not a snapshot object. The wait lasts until the log ends with a
        // snapshot request after the four earlier NQ requests.
        Host.WaitFor(() => Of(api, "NQ_NDX") is { Length: > 4 } r && r[^1] == "/NQ_NDX/classic/zero", "the failed fetch");
        // A null maxchange keeps the 25175 file. The snapshot is fetched again only because the
        // earlier fetch failed, and NOW 25175 then shows.
        api.Write("NQ_NDX", "zero", """{"spot":25000,"zero_gamma":24880}""", null);
        nq.WaitForText("⚡  NOW   25175");
    }

    [Fact]
    public void Job6_GexLadderDrawsBarsByTheChosenMetricWithPriorDotsAndASecondLadderForB()
    {
        using var api = new Api();
        api.Write("NQ_NDX", new Snap { Spot = 25000, ZeroGamma = 24950, MajorPosVol = 25050, MajorPosOi = 25050, MajorNegVol = 24920, MajorNegOi = 24920,
            Strikes = [[25010, 400, 100, new[] { 200, 300 }], [24990, -200, -400, Array.Empty<int>()]] });
        api.Write("QQQ", new Snap { Spot = 500, ZeroGamma = 499, MajorPosVol = 501, MajorPosOi = 501, MajorNegVol = 498.4m, MajorNegOi = 498.4m,
            Strikes = [[500.2, 300, 300]] });
        using var nq = Host.Open(new ZallaRiaNQ { ApiKey = Api.Key }, 24900, 25100, 25000);
        // The chart spans 24900 to 25100 over 600 px, 3 px a point, so the two strikes sit on
        // separate pixel rows.
        int yCall = nq.ChartInfo.GetYByPrice(25010), yPut = nq.ChartInfo.GetYByPrice(24990);

        var frame = new RenderContext();
        Host.WaitFor(() => (frame = nq.Frame()).LadderBars(yCall).Length == 2, "both ladders");

        // right of the level lines: origin 88% of 1000 px, full bar 8% = 80 px; B's ladder at 79%
        Assert.Equal([(880, 960), (790, 870)], frame.LadderBars(yCall));
        // By volume, the larger strike magnitude of 400 gets the full 80 px, and -200 gets half,
        // 40 px. The put bar also extends right from the origin.
        Assert.Equal([(880, 920)], frame.LadderBars(yPut));
        Assert.Contains(frame.Items, i => i.Kind == "line" && i.Bounds.Y == yCall && i.Color == Color.FromArgb(255, 50, 220, 80));
        var dots = frame.Items.Where(i => i.Kind == "ellipse" && i.Bounds.Y + 2 == yCall).ToArray();
        // Prior values of 200 and 300 on the 400 scale place dots at 880+40 = 920 and 880+60 =
        // 940. The newer prior is drawn less transparent.
        Assert.Contains(dots, d => d.Bounds.X + 2 == 920 && d.Color.A == 210);
        Assert.Contains(dots, d => d.Bounds.X + 2 == 940 && d.Color.A == 160);

        nq.GexLadderMetric = GexLadderMetric.OpenInterest;
        frame = nq.Frame();

        // By open interest, -400 is the largest, so it gets 80 px and 100 gets 20 px. B's single
        // strike keeps its full bar.
        Assert.Equal([(880, 900), (790, 870)], frame.LadderBars(yCall));
        Assert.Equal([(880, 960)], frame.LadderBars(yPut));
    }

    [Fact]
    public void Job7_SessionTrailDotsAtThePollsBarAndTheSkewSparkline()
    {
        using var api = new Api();
        api.Write("CL", new Snap { Spot = 100, ZeroGamma = 98, MajorPosVol = 104, MajorPosOi = 104, MajorNegVol = 95, MajorNegOi = 95, DeltaRiskReversal = 0.1m });
        // Six candles start three minutes before now, so bars 0 to 5 fall at now-3 to now+2
        // minutes. The poll time matches bar 3.
        using var cl = Host.Auto("CL", 80, 120, 100, 100, 100, 100, 100, 100);
        var skewLine = Color.FromArgb(200, 0, 232, 122);

        var frame = new RenderContext();
        Host.WaitFor(() => (frame = cl.Frame()).Texts.Any(t => t.Text.EndsWith("ZG")), "the first snapshot");

        // candles a minute apart, the last two still ahead: the poll falls on bar 3
        int x = cl.ChartInfo.GetXByBar(3);
        foreach (var price in new[] { 98m, 104m, 95m })
            Assert.Contains(frame.Items, i => i.Kind == "ellipse" && i.Bounds.X + i.Bounds.Width / 2 == x
                && i.Bounds.Y + i.Bounds.Height / 2 == cl.ChartInfo.GetYByPrice(price));
        // One snapshot is not enough for a sparkline, so the skew colour must not appear yet.
        Assert.DoesNotContain(frame.Items, i => i.Kind == "line" && i.Color == skewLine);

        // The second poll comes after the 10 s RefreshIntervalSecs set by Host.Auto, within
        // WaitFor's 20 s default.
        Host.WaitFor(() => cl.Frame().Items.Any(i => i.Kind == "line" && i.Color == skewLine), "the sparkline after the second poll");
    }

    [Fact]
    public void Job8_RegimeTintZoneFillsProximityBandAndWallVisuals()
    {
        using var api = new Api();
        api.Write("CL", new Snap { Spot = 1008, ZeroGamma = 1000, MajorPosVol = 1010, MajorPosOi = 1010, MajorNegVol = 990, MajorNegOi = 990,
            Strikes = [[1010, 500, 500], [1020, 50, 50], [990, -300, -300]] });
        // The chart spans 950 to 1050 over 600 px, 6 px a point. The spot of 1008 is 2 points
        // below the 1010 call wall.
        using var cl = Host.Auto("CL", 950, 1050, 1004, 1008);
        var chart = cl.ChartInfo;
        int Y(decimal p) => chart.GetYByPrice(p);

        var frame = new RenderContext();
        Host.WaitFor(() => (frame = cl.Frame()).Texts.Any(t => t.Text.EndsWith("ZG")), "the snapshot");
        var fills = frame.Items.Where(i => i.Kind == "fill").ToArray();

        Assert.Contains(fills, f => f.Bounds == Host.Region && f.Color == Color.FromArgb(5, 0, 80, 180));                     // dampening tint
        Assert.Contains(fills, f => f.Bounds == new Rectangle(0, Y(1010), 1000, Y(1000) - Y(1010)) && f.Color.R == 210);    // call side, boosted
        Assert.Contains(fills, f => f.Bounds == new Rectangle(0, Y(1000), 1000, Y(990) - Y(1000)) && f.Color.G == 200);     // put side
        // The band is centred on the call wall at 10 px either side, about 1.7 points each way at
        // 6 px a point.
        Assert.Contains(fills, f => f.Bounds == new Rectangle(0, Y(1010) - 10, 1000, 20));                                   // proximity band, 2 pts from the call wall
        var texts = frame.Texts.Select(t => t.Text).ToArray();
        // M1 is the strongest call strike (500) and gets a filled marker. The 1020 strike (50) is
        // M2 and gets a hollow marker.
        Assert.Contains("CL   1010   —   CALL M1 ●", texts);
        Assert.Contains("CL   1020   —   CALL M2 ○", texts);
        Assert.Single(LinesAt(frame, Y(1010)), l => l.Bounds.X == 0 && l.Bounds.Right == 1000);
        Assert.DoesNotContain(LinesAt(frame, Y(1020)), l => l.Bounds.Width == 1000);
        // M2 is drawn as many short dashes of width 4 or less rather than one full-width line.
        Assert.True(LinesAt(frame, Y(1020)).Count(l => l.Bounds.Width <= 4) > 50);
    }

    [Fact]
    public void Job9_InfoCardRowsForBothSourcesAndTheApisErrorText()
    {
        using var api = new Api();
        api.Write("NQ_NDX", new Snap { Spot = 25000, ZeroGamma = 24900, MajorPosVol = 25030, MajorPosOi = 25030, MajorNegVol = 24700, MajorNegOi = 24700,
            SumGexVol = 850, SumGexOi = 1200, DeltaRiskReversal = 0.12m });
        api.Write("QQQ", new Snap { Spot = 500, ZeroGamma = 502, MajorPosVol = 510, MajorPosOi = 510, MajorNegVol = 499, MajorNegOi = 499,
            SumGexVol = -650, SumGexOi = 400, DeltaRiskReversal = -0.25m });
        using var nq = Host.Open(new ZallaRiaNQ { ApiKey = Api.Key }, 24000, 26000, 25000);
        using var refused = Host.Open(new ZallaRiaNQ { ApiKey = "wrong" }, 24000, 26000, 25000);

        var texts = nq.WaitForText("AMPLIFYING");

        string[] card = ["REGIME", "(+) DAMPENING", "(-) AMPLIFYING", "GEX", "VOL+ OI+", "AGREE", "VOL- OI+", "SPLIT",
            "DEALER", "BUYING WEAKNESS", "BETWEEN LVL PUTS", "NEAR", "CALL M1  25030  -30", "PUT M1  24950  +50",
            "OPT SKEW", "^^ CALLS", "vvv PUTS"];
        Assert.All(card, row => Assert.Contains(row, texts));
        Assert.Contains("maxchange 401: {\"error\":\"invalid or missing API key\"}", refused.WaitForText("maxchange 401"));
    }

    [Fact]
    public void Job10_AlertsOnZeroGammaCrossesWallApproachAndHotStrikeShift()
    {
        using var api = new Api();
        api.Write("NQ_NDX", new Snap { Spot = 25000, ZeroGamma = 25000, MajorPosVol = 25100, MajorPosOi = 25100, MajorNegVol = 24900, MajorNegOi = 24900 },
            new MaxChange { Current = [25100, 500] });
        api.Write("QQQ", new Snap { Spot = 500, ZeroGamma = 499 });
        using var nq = Host.Open(new ZallaRiaNQ { ApiKey = Api.Key, RefreshIntervalSecs = 10, AlertIndexZero = true, AlertEtfZero = true,
            AlertOnWallApproach = true, AlertOnMaxChangeShift = true }, 24000, 26000, 24940, 24940);
        nq.WaitForText("QQQ   24950");
        // With a close, Tick appends a new bar and calculates it. Without one, it recalculates the
        // current last bar. Either way it returns only the alerts raised by that call.
        string[] Tick(decimal? close = null)
        {
            int before = nq.Alerts.Count;
            if (close is { } c)
                nq.AddCandle(new ATAS.Indicators.IndicatorCandle { Time = DateTime.UtcNow, Open = c, High = c, Low = c, Close = c });
            nq.Calculate(nq.CurrentBar);
            return nq.Alerts.Skip(before).Select(a => a.Message).ToArray();
        }

        Assert.Empty(Tick());
        Assert.Equal(["GexBot NQ_NDX: Zero Gamma crossed ABOVE 25000.0", "GexBot QQQ: Zero Gamma crossed ABOVE 24950.0"], Tick(25010));
        // Staying above both zero gammas raises nothing, so a cross alerts only on the bar that
        // crosses.
        Assert.Empty(Tick(25020));
        Tick(25090); // the wall distance is taken from the state of the previous update
        Assert.Equal(["GexBot NQ_NDX: approaching TO CALL WALL · SELL (10 pts)"], Tick());
        // The wall-approach alert fires once and does not repeat on the next unchanged update.
        Assert.Empty(Tick());
        Assert.Equal(["GexBot NQ_NDX: Zero Gamma crossed BELOW 25000.0", "GexBot QQQ: Zero Gamma crossed BELOW 24950.0"], Tick(24940));

        api.Write("NQ_NDX", "zero", null, """{"current":[25150,900]}""");
        nq.WaitForText("⚡  NOW   25150");
        // Only the hot-strike alert is expected here. Both ZG crosses already fired on the 24940
        // bar.
        Assert.Equal(["GexBot NQ_NDX: hot strike shifted to 25150"], Tick());
    }

    [Fact]
    public void Job11_SignalGlyphsMarkBouncesZeroGammaCrossesAndTrends()
    {
        using var api = new Api();
        api.Write("BNC", new Snap { Spot = 1000, ZeroGamma = 1000, MajorPosVol = 1010, MajorPosOi = 1010, MajorNegVol = 990, MajorNegOi = 990 });
        api.Write("TRD", new Snap { Spot = 1000, ZeroGamma = 900, MajorPosVol = 1200, MajorPosOi = 1200, MajorNegVol = 800, MajorNegOi = 800, SumGexVol = -300 });
        // The closes run through bars 0 to 5. Bar 2 (993) turns up near the 990 put wall, bar 3
        // (1002) crosses ZG 1000, and bar 5 (1007) turns down near the 1010 call wall.
        using var bounce = Host.Auto("BNC", 900, 1100, 995, 992, 993, 1002, 1008, 1007);
        // TRD has negative SumGexVol and closes rising 5 to 6 points a bar, yet only one
        // double-arrow glyph is expected, at bar 5.
        using var trend = Host.Auto("TRD", 900, 1100, 1000, 1005, 1010, 1015, 1020, 1026);
        // Signal glyphs are switched on after opening, and the test waits for a frame that shows
        // them.
        bounce.ShowSignalDots = trend.ShowSignalDots = true;
        (string, int)[] Glyphs(ATAS.Indicators.Indicator ind) =>
            ind.Frame().Texts.Where(t => t.Text.Trim('▲', '▼', '◦').Length == 0).Select(t => (t.Text, t.Bounds.X)).ToArray();

        bounce.WaitForText("—   ZG");
        trend.WaitForText("—   ZG");

        // x = bar * 10 + 5 (bar centre) - 4: up bar near the put wall, ZG cross, down bar near the call wall
        Assert.Equal([("▲", 21), ("◦", 31), ("▼", 51)], Glyphs(bounce));
        Assert.Equal([("▲▲", 50)], Glyphs(trend));
    }

    [Fact]
    public void Job12_NewSettingsRecreateTheSourcesAndDisposingStopsPolling()
    {
        using var api = new Api();
        api.Write("CL", new Snap { ZeroGamma = 97 });
        api.Write("CL", new Snap { ZeroGamma = 103 }, period: "full");
        // Not disposed by using, because the test disposes it explicitly and then checks that
        // polling has stopped.
        var cl = Host.Open(new ZallaRiaAuto { ApiKey = "wrong", RefreshIntervalSecs = 10, InstrumentInfo = new() { Instrument = "CL" } }, 50, 150, 100);
        int Count(string path) => api.Requests.Count(r => r == path);

        cl.WaitForText("maxchange 401");
        cl.ApiKey = Api.Key;
        // Changing the key is expected to start a new source, which reads the zero-period snapshot
        // with ZG 97.
        cl.WaitForText("CL   97   —   ZG");
        cl.ExpiryMode = ExpiryPeriod.Full;
        cl.WaitForText("CL   103   —   ZG");
        cl.RefreshIntervalSecs = 11;
        // The full snapshot was asked once after the period change. A second request right after
        // the interval change shows a newly created source polling at once.
        Host.WaitFor(() => Count("/CL/classic/full") == 2, "a new source's first poll");

        cl.Dispose();
        int asked = api.Requests.Length;
        // The wait outlasts one 11 s interval, so any source still alive would have added a
        // request.
        Thread.Sleep(12_000); // past the 11 s interval of the disposed source

        Assert.Equal(asked, api.Requests.Length);
    }
}
