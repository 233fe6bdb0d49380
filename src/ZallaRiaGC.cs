namespace ZallaRia;

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using OFT.Attributes;

/// <summary>
/// ZENNETRA GexBot — gold overlay. GLD is the sole data source (slot A);
/// its levels are scaled by the trained ratio onto the gold futures chart.
/// Slot B is disabled.
/// </summary>
[DisplayName("ZENNETRA GexBot Classic: GC Gold Overlay")]
[HelpLink("https://help.example/gex-levels")]
public sealed class ZallaRiaGC : ZallaRiaBase
{
    /// <summary>
    /// Gold distances are smaller than ES's. PriceDirectionThreshold is fractional (0.8), so it
    /// depends on staying a decimal.
    /// </summary>
    public ZallaRiaGC()
    {
        // Gold defaults.
        ConfluenceTolerance         = 5m;
        ProximityRange              = 12m;
        DealerBetweenLevelsRange    = 5m;
        SignalProximityPts          = 4m;
        BuildingThreshold           = 20;
        PriceDirectionThreshold     = 0.8m;
    }

    [Display(GroupName = "2. GLD (Gold ETF)", Name = "Enabled", Order = 10)]
        public bool GC_EnabledA { get; set; } = true;

    [Display(GroupName = "2. GLD (Gold ETF)", Name = "Zero Line Color", Order = 20)]
        public System.Drawing.Color GC_ZeroColorA { get; set; }
            = System.Drawing.Color.FromArgb(0x70, 0xD4, 0xAF, 0x37);

    [Display(GroupName = "2. GLD (Gold ETF)", Name = "Call Wall 1 Color", Order = 30)]
        public System.Drawing.Color GC_CallWall1A { get; set; }
            = System.Drawing.Color.FromArgb(0x59, 0x90, 0xEE, 0x90);

    [Display(GroupName = "2. GLD (Gold ETF)", Name = "Call Wall 2 Color", Order = 40)]
        public System.Drawing.Color GC_CallWall2A { get; set; }
            = System.Drawing.Color.FromArgb(0x68, 0x3C, 0xB3, 0x71);

    [Display(GroupName = "2. GLD (Gold ETF)", Name = "Call Wall 3 Color", Order = 50)]
        public System.Drawing.Color GC_CallWall3A { get; set; }
            = System.Drawing.Color.FromArgb(0x61, 0x00, 0x80, 0x40);

    [Display(GroupName = "2. GLD (Gold ETF)", Name = "Put Wall 1 Color", Order = 60)]
        public System.Drawing.Color GC_PutWall1A { get; set; }
            = System.Drawing.Color.FromArgb(0x67, 0xFF, 0xA0, 0x32);

    [Display(GroupName = "2. GLD (Gold ETF)", Name = "Put Wall 2 Color", Order = 70)]
        public System.Drawing.Color GC_PutWall2A { get; set; }
            = System.Drawing.Color.FromArgb(0x63, 0xDC, 0x50, 0x1E);

    [Display(GroupName = "2. GLD (Gold ETF)", Name = "Put Wall 3 Color", Order = 80)]
        public System.Drawing.Color GC_PutWall3A { get; set; }
            = System.Drawing.Color.FromArgb(0x67, 0xB2, 0x22, 0x22);

    // ── Gold uses GLD as SOLE context. Slot A = GLD. ──
    protected override string TickerA => "GLD";
    /// <summary>
    /// Slot B has no symbol. GetEnabledB returns false and the B colour getters return Transparent,
    /// so this class supplies nothing for slot B.
    /// </summary>
    protected override string TickerB => ""; // slot B is unused

    // GLD levels are scaled by the ratio onto the gold futures chart.
    protected override bool ApplyRatioToSourceA => true;

    // Track the latest chart close so GetChartLastPrice can return the
    // gold-futures price directly.
    decimal _lastClose;
    /// <summary>
    /// The close is stored before the base call. Anything the base reads through GetChartLastPrice
    /// during this bar then sees this bar's close, not the previous bar's.
    /// </summary>
    protected override void OnCalculate(int bar, decimal value)
    {
        // If GetCandle throws, the exception is swallowed and _lastClose keeps the last close
        // read. Before any read succeeds, it stays 0.
        try { _lastClose = GetCandle(bar).Close; }
        catch { }
        base.OnCalculate(bar, value);
    }
    /// <summary>
    /// This returns the chart's own unscaled close, not a ratio-scaled GLD value. It returns 0
    /// until OnCalculate has stored a close.
    /// </summary>
    protected override decimal GetChartLastPrice() => _lastClose;

    protected override bool    GetEnabledA()           => GC_EnabledA;
    protected override System.Drawing.Color GetZeroColorA() => GC_ZeroColorA;
    protected override System.Drawing.Color GetCallWallColorA(int idx) =>
        idx == 0 ? GC_CallWall1A : (idx == 1 ? GC_CallWall2A : GC_CallWall3A);
    protected override System.Drawing.Color GetPutWallColorA(int idx)  =>
        idx == 0 ? GC_PutWall1A  : (idx == 1 ? GC_PutWall2A  : GC_PutWall3A);
    // Slot B is disabled.
    protected override bool    GetEnabledB()           => false;
    /// <summary>
    /// Transparent colours leave slot B invisible even to a caller that draws regardless of
    /// GetEnabledB.
    /// </summary>
    protected override System.Drawing.Color GetZeroColorB() => System.Drawing.Color.Transparent;
    protected override System.Drawing.Color GetCallWallColorB(int idx) => System.Drawing.Color.Transparent;
    protected override System.Drawing.Color GetPutWallColorB(int idx)  => System.Drawing.Color.Transparent;
}
