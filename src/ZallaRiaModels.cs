namespace ZallaRia;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

/// <summary>
/// A single strike row with GEX volume and open interest.
/// </summary>
public sealed class GexStrike
{
    public decimal Price  { get; init; }
    public decimal GexVol { get; init; }
    public decimal GexOI  { get; init; }

    /// <summary>
    /// Per-strike net-gamma history at the look-back points.
    /// Empty when the snapshot was built without per-strike priors.
    /// </summary>
    public decimal[] Priors { get; init; } = System.Array.Empty<decimal>();
}

/// <summary>
/// One row on the zero-gamma + sum-GEX trail over a snapshot's lifetime.
/// </summary>
public struct GexTrailPoint
{
    /// <summary>
    /// Each value is 0 when the snapshot lacked it, so 0 cannot be told apart from missing.
    /// </summary>
    public DateTime Timestamp { get; init; }
    public decimal  ZeroGamma { get; init; }
    public decimal  PosVol    { get; init; }
    public decimal  NegVol    { get; init; }
    public decimal  Drr       { get; init; }
}

/// <summary>
/// One GexBot snapshot for a specific ticker, paired with its receipt
/// timestamp.
/// </summary>
public sealed class GexSnapshot
{
    /// <summary>
    /// GexSource never stores 0 here; a zero_gamma of 0 becomes null.
    /// </summary>
    public decimal? Zero               { get; init; }
    public decimal? SumGexVol          { get; init; }
    public decimal? SumGexOi           { get; init; }
    public decimal? DeltaRiskReversal  { get; init; }
    /// <summary>
    /// Strike prices, with no two within 0.5 of each other. GexSource fills at most 5 and gives
    /// null rather than an empty array.
    /// </summary>
    public decimal[]? MajorPos         { get; init; }
    public decimal[]? MajorNeg         { get; init; }
    public decimal? Spot               { get; init; }
    public DateTime ReceivedUtc        { get; init; }

    /// <summary>Per-strike GEX-OI allocation aligned with <see cref="MajorPos"/>.</summary>
    public decimal MajorPosOI { get; init; }
    /// <summary>Per-strike GEX-OI allocation aligned with <see cref="MajorNeg"/>.</summary>
    public decimal MajorNegOI { get; init; }

    /// <summary>
    /// The strike chain as <c>(price, gex)</c> pairs. Used by
    /// <see cref="GetGexAtStrike"/> and <see cref="GetMaxStrikeGex"/>.
    /// </summary>
    public IReadOnlyList<(decimal Price, decimal Gex)>? Strikes { get; init; }

    /// <summary>
    /// <c>(strike, gex)</c> pairs from a prior poll.
    /// </summary>
    public IReadOnlyList<(decimal Price, decimal Gex)>? MaxPriors { get; set; }

    /// <summary>Hot strike at the live snapshot.</summary>
    public decimal CurrentHotStrike { get; set; }

    /// <summary>Signed gex delta behind <see cref="CurrentHotStrike"/>.</summary>
    public decimal CurrentHotGexDelta { get; set; }

    /// <summary>
    /// Set after construction by GexSource from maxchange, and 0 when that window was absent.
    /// </summary>
    public decimal OneMinHotStrike     { get; set; }
    public decimal OneMinHotGexDelta   { get; set; }
    public decimal FiveMinHotStrike    { get; set; }
    public decimal FiveMinHotGexDelta  { get; set; }
    public decimal TenMinHotStrike     { get; set; }
    public decimal TenMinHotGexDelta   { get; set; }

    /// <summary>Zero gamma (flip price) — null-safe shortcut.</summary>
    public decimal ZeroGamma => Zero ?? 0m;

    /// <summary>Magnitude of major positive gex volume — null-safe.</summary>
    public decimal MajorPosVol => MajorPos is { Length: > 0 } ? MajorPos[0] : 0m;

    /// <summary>Magnitude of major negative gex volume — null-safe.</summary>
    public decimal MajorNegVol => MajorNeg is { Length: > 0 } ? MajorNeg[0] : 0m;

    /// <summary>
    /// Returns the per-strike GEX value for the strike closest to
    /// <paramref name="price"/> within <paramref name="tol"/> (default 2.0 pt).
    /// Returns 0 when no strike is within tolerance.
    /// </summary>
    public decimal GetGexAtStrike(decimal price, decimal tol = 2m)
    {
        // Picks the nearest strike with distance <= tol, and on equal distance the earlier one
        // wins. With strikes 5800 and 5805 and tol 2, price 5801 gives 5800's value and 5802.5
        // gives 0. A matched strike whose value is 0 also gives 0.
        if (Strikes == null) return 0m;
        var best = 0m;
        var bestDist = decimal.MaxValue;
        foreach (var (p, v) in Strikes)
        {
            var d = Math.Abs(p - price);
            if (d <= tol && d < bestDist) { bestDist = d; best = v; }
        }
        return best;
    }

    /// <summary>
    /// Returns the largest gex magnitude (<c>|gex|</c>) across every strike in
    /// <see cref="Strikes"/>. Returns 0 when the chain is missing.
    /// </summary>
    public decimal GetMaxStrikeGex()
    {
        // Starts from 0, so an all-zero chain also gives 0.
        if (Strikes == null || Strikes.Count == 0) return 0m;
        decimal max = 0m;
        foreach (var (_, v) in Strikes)
        {
            var av = Math.Abs(v);
            if (av > max) max = av;
        }
        return max;
    }

    /// <summary>
    /// Full strike rows. Null when not supplied.
    /// </summary>
    public IReadOnlyList<GexStrike>? FullStrikes { get; init; }

    /// <summary>
    /// Max GEX volume (<c>|gex_vol|</c>) across all FULL strikes.
    /// </summary>
    public decimal GetMaxFullStrikeGexVol()
    {
        // Unlike Strikes, FullStrikes also holds rows with zero OI but nonzero volume.
        if (FullStrikes == null || FullStrikes.Count == 0) return 0m;
        decimal max = 0m;
        foreach (var s in FullStrikes)
        {
            var av = Math.Abs(s.GexVol);
            if (av > max) max = av;
        }
        return max;
    }

    /// <summary>
    /// Max GEX open interest (<c>|gex_oi|</c>) across all FULL strikes.
    /// </summary>
    public decimal GetMaxFullStrikeGexOI()
    {
        if (FullStrikes == null || FullStrikes.Count == 0) return 0m;
        decimal max = 0m;
        foreach (var s in FullStrikes)
        {
            var av = Math.Abs(s.GexOI);
            if (av > max) max = av;
        }
        return max;
    }
}

/// <summary>
/// One GexBot level identified by price + display metadata.
/// </summary>
public sealed class GexLevel
{
    public decimal Price   { get; }
    public string  Label   { get; }
    public int     Index   { get; }
    public bool    IsZero  { get; }
    public bool    IsCall  { get; }

    public GexLevel(decimal price, string label, int index, bool isZero, bool isCall)
    {
        Price   = price;
        Label   = label;
        Index   = index;
        IsZero  = isZero;
        IsCall  = isCall;
    }
}
