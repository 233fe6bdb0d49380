/*
 * Configures the shared ZallaRiaBase level overlay for two sources: slot A reads ES_SPX and slot B
 * reads SPY. The constructor installs ES-sized thresholds. The properties give each slot an on/off
 * switch, a zero-line color and three call-wall and three put-wall colors. The overrides at the
 * bottom pass those settings to the base class by slot and wall index.
 */
namespace ZallaRia;

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using OFT.Attributes;

/// <summary>
/// ZENNETRA GexBot for ES_SPX (Index) / SPY (ETF).
/// </summary>
[DisplayName("ZENNETRA GexBot Classic: ES Index + ETF")]
[HelpLink("https://help.example/gex-levels")]
public sealed class ZallaRiaES : ZallaRiaBase
{
    /// <summary>
    /// Runs after the ZallaRiaBase constructor, so each assignment below replaces whatever default
    /// the base set for that property.
    /// </summary>
    public ZallaRiaES()
    {
        // ES defaults.
        ConfluenceTolerance         = 10m;
        // These distances are far smaller than the NQ variant's, for example 22 versus 80 for
        // ProximityRange, while BuildingThreshold stays at 20 in both.
        ProximityRange              = 22m;
        DealerBetweenLevelsRange    = 12m;
        SignalProximityPts          = 8m;
        BuildingThreshold           = 20;
        PriceDirectionThreshold     = 4m;
    }

    /// <summary>
    /// Display puts slot A's settings under one group heading, and Order sorts them within it, with
    /// Enabled first at 10 and each later setting 10 higher.
    /// </summary>
    [Display(GroupName = "2. ES_SPX (Index)", Name = "Enabled", Order = 10)]
        public bool ES_EnabledA { get; set; } = true;

    /// <summary>
    /// Color.FromArgb takes alpha first, so the leading byte sets opacity; every default color in
    /// both slots has alpha below 0xFF and is partly transparent.
    /// </summary>
    [Display(GroupName = "2. ES_SPX (Index)", Name = "Zero Line Color", Order = 20)]
        public System.Drawing.Color ES_ZeroColorA { get; set; }
            = System.Drawing.Color.FromArgb(0x70, 0xFF, 0xD7, 0x00);

    [Display(GroupName = "2. ES_SPX (Index)", Name = "Call Wall 1 Color", Order = 30)]
        public System.Drawing.Color ES_CallWall1A { get; set; }
            = System.Drawing.Color.FromArgb(0x59, 0x3C, 0xF3, 0x3C);

    [Display(GroupName = "2. ES_SPX (Index)", Name = "Call Wall 2 Color", Order = 40)]
        public System.Drawing.Color ES_CallWall2A { get; set; }
            = System.Drawing.Color.FromArgb(0x68, 0x00, 0x80, 0x00);

    [Display(GroupName = "2. ES_SPX (Index)", Name = "Call Wall 3 Color", Order = 50)]
        public System.Drawing.Color ES_CallWall3A { get; set; }
            = System.Drawing.Color.FromArgb(0x61, 0x18, 0x76, 0x48);

    [Display(GroupName = "2. ES_SPX (Index)", Name = "Put Wall 1 Color", Order = 60)]
        public System.Drawing.Color ES_PutWall1A { get; set; }
            = System.Drawing.Color.FromArgb(0x67, 0xFF, 0x00, 0x00);

    [Display(GroupName = "2. ES_SPX (Index)", Name = "Put Wall 2 Color", Order = 70)]
        public System.Drawing.Color ES_PutWall2A { get; set; }
            = System.Drawing.Color.FromArgb(0x63, 0xE7, 0x22, 0x68);

    [Display(GroupName = "2. ES_SPX (Index)", Name = "Put Wall 3 Color", Order = 80)]
        public System.Drawing.Color ES_PutWall3A { get; set; }
            = System.Drawing.Color.FromArgb(0x67, 0x8B, 0x00, 0x00);

    /// <summary>
    /// Slot B's wall colors reuse slot A's RGB values with a different alpha byte, so the two
    /// sources' walls differ only in opacity, while the zero lines differ in hue.
    /// </summary>
    [Display(GroupName = "3. SPY (ETF)", Name = "Enabled", Order = 10)]
        public bool ES_EnabledB { get; set; } = true;

    [Display(GroupName = "3. SPY (ETF)", Name = "Zero Line Color", Order = 20)]
        public System.Drawing.Color ES_ZeroColorB { get; set; }
            = System.Drawing.Color.FromArgb(0x70, 0xFF, 0xFF, 0x00);

    [Display(GroupName = "3. SPY (ETF)", Name = "Call Wall 1 Color", Order = 30)]
        public System.Drawing.Color ES_CallWall1B { get; set; }
            = System.Drawing.Color.FromArgb(0x60, 0x3C, 0xF3, 0x3C);

    [Display(GroupName = "3. SPY (ETF)", Name = "Call Wall 2 Color", Order = 40)]
        public System.Drawing.Color ES_CallWall2B { get; set; }
            = System.Drawing.Color.FromArgb(0x71, 0x00, 0x80, 0x00);

    [Display(GroupName = "3. SPY (ETF)", Name = "Call Wall 3 Color", Order = 50)]
        public System.Drawing.Color ES_CallWall3B { get; set; }
            = System.Drawing.Color.FromArgb(0x75, 0x18, 0x76, 0x48);

    [Display(GroupName = "3. SPY (ETF)", Name = "Put Wall 1 Color", Order = 60)]
        public System.Drawing.Color ES_PutWall1B { get; set; }
            = System.Drawing.Color.FromArgb(0x63, 0xFF, 0x00, 0x00);

    [Display(GroupName = "3. SPY (ETF)", Name = "Put Wall 2 Color", Order = 70)]
        public System.Drawing.Color ES_PutWall2B { get; set; }
            = System.Drawing.Color.FromArgb(0x64, 0xE7, 0x22, 0x68);

    [Display(GroupName = "3. SPY (ETF)", Name = "Put Wall 3 Color", Order = 80)]
        public System.Drawing.Color ES_PutWall3B { get; set; }
            = System.Drawing.Color.FromArgb(0x71, 0x8B, 0x00, 0x00);

    /// <summary>
    /// Every A-suffixed setting above applies to ES_SPX and every B-suffixed one to SPY.
    /// </summary>
    protected override string TickerA => "ES_SPX";
    protected override string TickerB => "SPY";

    protected override bool    GetEnabledA()           => ES_EnabledA;
    protected override System.Drawing.Color GetZeroColorA() => ES_ZeroColorA;
    /// <summary>
    /// The nested conditional maps a zero-based wall index: 0 gives wall 1, 1 gives wall 2, and any
    /// other value, such as 2, -1 or 7, falls through to wall 3, so no index throws.
    /// </summary>
    protected override System.Drawing.Color GetCallWallColorA(int idx) =>
        idx == 0 ? ES_CallWall1A : (idx == 1 ? ES_CallWall2A : ES_CallWall3A);
    protected override System.Drawing.Color GetPutWallColorA(int idx)  =>
        idx == 0 ? ES_PutWall1A  : (idx == 1 ? ES_PutWall2A  : ES_PutWall3A);
    /// <summary>
    /// Slot B's accessors mirror slot A's one for one, including the fallthrough to wall 3.
    /// </summary>
    protected override bool    GetEnabledB()           => ES_EnabledB;
    protected override System.Drawing.Color GetZeroColorB() => ES_ZeroColorB;
    protected override System.Drawing.Color GetCallWallColorB(int idx) =>
        idx == 0 ? ES_CallWall1B : (idx == 1 ? ES_CallWall2B : ES_CallWall3B);
    protected override System.Drawing.Color GetPutWallColorB(int idx)  =>
        idx == 0 ? ES_PutWall1B  : (idx == 1 ? ES_PutWall2B  : ES_PutWall3B);
}
