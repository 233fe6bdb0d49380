/*
 * Checks the rules the indicator's jobs rest on, using canned responses and observing the results.
 * Each test writes canned snapshot and maxchange JSON through Api and runs a GexSource or a hosted
 * ZallaRiaAuto against it. It waits for the first poll or redraw, then checks the parsed snapshot,
 * the error text, the card's lines, the Combined-mode confirmations or the ladder's bar spans.
 * Poll and Card are the shared waits, and every Api, source and host is disposed by its test.
 */
using Xunit;

namespace ZallaRia.Tests;

/// <summary>The rules the jobs rest on: GexSource's parsing and errors, the card, Combined mode, the ladder.</summary>
public class RuleTests
{
    /// <summary>
    /// Starts polling and blocks until the first poll has ended either way, so the error tests can
    /// assert a null snapshot rather than race the poll.
    /// </summary>
    private static GexSource Poll(string ticker, string key = Api.Key)
    {
        var source = new GexSource(ticker, key, 10);
        source.Start();
        Host.WaitFor(() => source.CurrentSnapshot != null || source.LastError != null, "a poll");
        return source;
    }

    [Fact]
    public void SnapshotTakesMajorFieldsFirstThenStrikesByOpenInterestDeduplicatedFiveASide()
    {
        using var api = new Api();
        api.Write("PARSE", "zero", """
            {"spot":100,"zero_gamma":99,"major_pos_vol":105,"major_pos_oi":104,"major_neg_vol":95,"major_neg_oi":95.3,
             "strikes":[[101,1,-10],[102,1,50,[40,30]],[103,1,40],[104.2,1,45],[106,1,30],[107,1,20],[108,1,10],[96,1,-80],[97,0,0],[0,5,5]]}
            """, "{}");
        using var source = Poll("PARSE");
        var snap = source.CurrentSnapshot;

        Assert.Equal([104m, 105m, 102m, 103m, 106m], snap.MajorPos);  // 104.2 within 0.5 of 104; 107, 108 past five
        Assert.Equal([95.3m, 96m, 101m], snap.MajorNeg);               // 95 within 0.5 of 95.3
        Assert.Equal(99m, snap.Zero);
        Assert.Equal(8, snap.Strikes.Count);                           // rows with a strike and gex_oi
        Assert.Equal(80m, snap.GetMaxStrikeGex());                     // |gex_oi| of 96
        Assert.Equal(8, snap.FullStrikes.Count);
        // FullStrikes keeps input order, so index 1 is the 102 row, and that row's optional fourth
        // element becomes its Priors.
        Assert.Equal([40m, 30m], snap.FullStrikes[1].Priors);
        // The JSON has no volume sum, so it stays null rather than zero.
        Assert.Null(snap.SumGexVol);
    }

    [Fact]
    public void SnapshotWithMissingFieldsFallsBackToPriceAndLeavesTheRestEmpty()
    {
        using var api = new Api();
        // With no spot the source reads price, and a zero_gamma of 0 comes out as a null Zero.
        api.Write("BARE", "zero", """{"price":50,"zero_gamma":0}""", "{}");
        using var source = Poll("BARE");
        var snap = source.CurrentSnapshot;

        Assert.Equal(50m, snap.Spot);
        Assert.Null(snap.Zero);
        Assert.Null(snap.MajorPos);
        Assert.Null(snap.MajorNeg);
        Assert.Null(snap.Strikes);
        Assert.Null(snap.DeltaRiskReversal);
    }

    [Fact]
    public void MaxChangePairsGiveTheHotStrikesAndThePriorsWithoutEmptyStrikes()
    {
        using var api = new Api();
        // The five-minute pair carries strike 0.
        api.Write("HOT", new Snap(), new MaxChange { Current = [101, -500], One = [102, 300], Five = [0, 10], Ten = [104, -20], Fifteen = [105, 5], Thirty = [106, 1] });
        using var source = Poll("HOT");
        var snap = source.CurrentSnapshot;

        Assert.Equal((101m, -500m), (snap.CurrentHotStrike, snap.CurrentHotGexDelta));
        Assert.Equal((102m, 300m), (snap.OneMinHotStrike, snap.OneMinHotGexDelta));
        Assert.Equal((0m, 10m), (snap.FiveMinHotStrike, snap.FiveMinHotGexDelta));
        Assert.Equal((104m, -20m), (snap.TenMinHotStrike, snap.TenMinHotGexDelta));
        // Each delta here is the absolute value of its pair's, and the five-minute pair is missing
        // although its hot strike above is still kept.
        Assert.Equal([(101m, 500m), (102m, 300m), (104m, 20m), (105m, 5m), (106m, 1m)], snap.MaxPriors);
    }

    /// <summary>
    /// The snapshot request reports its failures as HTTP, and the maxchange request reports its own
    /// under that name. Each failure keeps the status and response body. JSON that is not an object
    /// gives the parse error instead.
    /// </summary>
    [Theory]
    [InlineData("wrong", true, "{}", "maxchange 401: {\"error\":\"invalid or missing API key\"}")]
    [InlineData(Api.Key, false, null, "maxchange 404: {\"error\":\"no data for /ERR/classic/zero/maxchange\"}")]
    [InlineData(Api.Key, true, null, "HTTP 404: {\"error\":\"no data for /ERR/classic/zero\"}")]
    [InlineData(Api.Key, true, "[1,2]", "Parse error (unexpected JSON format)")]
    public void ApiErrorsBecomeTheSourcesErrorText(string key, bool maxChange, string snapshot, string error)
    {
        using var api = new Api();
        api.Write("ERR", "zero", snapshot, maxChange ? "{}" : null);
        using var source = Poll("ERR", key);

        Assert.Null(source.CurrentSnapshot);
        Assert.Equal(error, source.LastError);
    }

    /// <summary>
    /// Waits until the card shows its OPT SKEW line, so that every line a test looks for has been
    /// drawn.
    /// </summary>
    private static string[] Card(Snap snap, decimal close)
    {
        using var api = new Api();
        api.Write("CARD", snap);
        using var card = Host.Auto("CARD", 0, 200, close);
        return card.WaitForText("OPT SKEW");
    }

    /// <summary>
    /// From these cases, the regime flips past a threshold magnitude above 200 and at most 250.
    /// Values at or below it read as transitioning.
    /// </summary>
    [Theory]
    [InlineData(250, "(+) DAMPENING")]
    [InlineData(-250, "(-) AMPLIFYING")]
    [InlineData(200, "(~) TRANSITIONING")]
    public void RegimeFollowsTheGexThreshold(decimal sumGexVol, string regime) =>
        Assert.Contains(regime, Card(new Snap { SumGexVol = sumGexVol }, 100));

    /// <summary>
    /// At 122 and 118, close is 2 from the 120 level. There a positive regime reads as selling
    /// above or buying below, a negative regime the reverse, and zero reads as neutral. At 110 the
    /// skew sign picks calls, puts or plain levels.
    /// </summary>
    [Theory]
    [InlineData(300, 0.1, 110, "BETWEEN LVL CALL")]
    [InlineData(300, -0.1, 110, "BETWEEN LVL PUTS")]
    [InlineData(300, 0, 110, "BETWEEN LEVELS")]
    [InlineData(0, 0, 122, "NEUTRAL ABOVE")]
    [InlineData(0, 0, 118, "NEUTRAL BELOW")]
    [InlineData(300, 0, 122, "SELLING STRENGTH")]
    [InlineData(300, 0, 118, "BUYING WEAKNESS")]
    [InlineData(-300, 0, 122, "BUYING STRENGTH")]
    [InlineData(-300, 0, 118, "SELLING WEAKNESS")]
    public void DealerBehaviourByDistanceToTheNearestLevelRegimeAndSkew(decimal sumGexVol, decimal drr, decimal close, string dealer) =>
        // levels 80 / 100 / 120; farther than the between-levels range of 8 counts as between
        Assert.Contains(dealer, Card(new Snap { Spot = close, ZeroGamma = 100, MajorPosVol = 120, MajorPosOi = 120, MajorNegVol = 80, MajorNegOi = 80,
            SumGexVol = sumGexVol, DeltaRiskReversal = drr }, close));

    /// <summary>
    /// The bands are symmetric around zero, with three strengths on each side.
    /// </summary>
    [Theory]
    [InlineData(0.25, "^^^ CALLS")]
    [InlineData(0.1, "^^ CALLS")]
    [InlineData(0.02, "^ CALLS")]
    [InlineData(0, "- NEUT")]
    [InlineData(-0.02, "v PUTS")]
    [InlineData(-0.1, "vv PUTS")]
    [InlineData(-0.25, "vvv PUTS")]
    public void OptionsSkewBandsByTheDrrThresholds(decimal drr, string skew) =>
        Assert.Contains(skew, Card(new Snap { DeltaRiskReversal = drr }, 100));

    /// <summary>
    /// The volume minus open-interest gaps here are 900, 800, -700 and -900. Only the two of
    /// magnitude 900 split, and the OI sign shown differs from the VOL sign exactly in those cases.
    /// </summary>
    [Theory]
    [InlineData(600, -300, "VOL+ OI-", "SPLIT")]
    [InlineData(600, -200, "VOL+ OI+", "AGREE")]
    [InlineData(-400, 300, "VOL- OI-", "AGREE")]
    [InlineData(-600, 300, "VOL- OI+", "SPLIT")]
    public void VolumeAndOpenInterestSplitOnlyPastTheDivergenceThreshold(decimal sumGexVol, decimal sumGexOi, string signs, string verdict)
    {
        var texts = Card(new Snap { SumGexVol = sumGexVol, SumGexOi = sumGexOi }, 100);

        Assert.Contains(signs, texts);
        Assert.Contains(verdict, texts);
    }

    [Fact]
    public void CombinedConfirmsOnlyWallsOfOneTypeFromDifferentPeriodsWithinTolerance()
    {
        using var api = new Api();
        api.Write("CL", new Snap { ZeroGamma = 1000, MajorPosVol = 1010, MajorPosOi = 1010, MajorNegVol = 990, MajorNegOi = 990 }, period: "zero");
        api.Write("CL", new Snap { ZeroGamma = 1030, MajorPosVol = 1012, MajorPosOi = 1012, MajorNegVol = 1009, MajorNegOi = 1009 }, period: "one");
        api.Write("CL", new Snap { ZeroGamma = 1060, MajorPosVol = 1040, MajorPosOi = 1040, MajorNegVol = 1030, MajorNegOi = 1032 }, period: "full");
        // Combined mode reads all three periods written above.
        using var cl = Host.Open(new ZallaRiaAuto { ApiKey = Api.Key, ExpiryMode = ExpiryPeriod.ZENNETRACombined, InstrumentInfo = new() { Instrument = "CL" } },
            950, 1100, 1000);

        // Waits for one redraw per period, so every period's walls are in before confirmations are
        // checked.
        Host.WaitFor(() => cl.RedrawRequests >= 3, "three periods");

        // calls 1010 + 1012 (tolerance 5) confirm; not ZG 1030 with put 1030, nor the two puts of one period
        Assert.Equal(["CL   1011   —   CALL M1  CONF"], cl.Texts().Where(t => t.Contains("—   ")));
    }

    /// <summary>
    /// Bar width scales with the strike's gex, so 400 gives 80 px and 200 gives 40 px. Left and
    /// Center draw from the same edge here, and CenterSplit sends puts leftward from it.
    /// </summary>
    [Theory]
    [InlineData(BarAlign.Left, 880, 960, 880, 920)]
    [InlineData(BarAlign.Right, 800, 880, 840, 880)]
    [InlineData(BarAlign.Center, 880, 960, 880, 920)]
    [InlineData(BarAlign.CenterSplit, 880, 960, 840, 880)]
    public void LadderBarsByAlignment(BarAlign align, int callStart, int callEnd, int putStart, int putEnd)
    {
        using var api = new Api();
        api.Write("CL", new Snap { ZeroGamma = 1000, MajorPosVol = 1030, MajorPosOi = 1030, MajorNegVol = 970, MajorNegOi = 970,
            Strikes = [[1010, 400, 400], [990, -200, -200]] });
        using var cl = Host.Auto("CL", 950, 1050, 1000);
        // Alignment is set after the host starts, so it must take effect on a later frame.
        cl.GexLadderAlignment = align;
        (int, int)[] Bar(decimal price) => cl.Frame().LadderBars(cl.ChartInfo.GetYByPrice(price));

        // Waits for the first ladder frame before comparing spans.
        Host.WaitFor(() => Bar(1010).Length > 0, "the ladder");

        Assert.Equal([(callStart, callEnd)], Bar(1010));
        Assert.Equal([(putStart, putEnd)], Bar(990));
    }
}
