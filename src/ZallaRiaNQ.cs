/*
 * Configures the shared ZallaRiaBase level overlay for the Nasdaq pair, with slot A on NQ_NDX and
 * slot B on QQQ. The constructor sets the widest thresholds among the shown variants. The
 * properties hold a per-slot enable switch and zero-line and six wall colors. The overrides at the
 * end feed those settings back to the base class by slot and by zero-based wall index.
 */
namespace ZallaRia;

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using OFT.Attributes;

/// <summary>
/// ZENNETRA GexBot for NQ_NDX (index) / QQQ (ETF).
/// </summary>
[DisplayName("ZENNETRA GexBot Classic: NQ Index + ETF")]
[HelpLink("https://help.example/gex-levels")]
public sealed class ZallaRiaNQ : ZallaRiaBase
{
    /// <summary>
    /// The body runs after the base constructor, so these values replace the base's defaults for
    /// the same properties.
    /// </summary>
    public ZallaRiaNQ()
    {
        // NQ index defaults — wider noise floor + wider signal proximity.
        ConfluenceTolerance         = 50m;
        // ConfluenceTolerance 50, ProximityRange 80 and DealerBetweenLevelsRange 40 compare with
        // 10, 22 and 12 for ES, about four to five times wider.
        ProximityRange              = 80m;
        DealerBetweenLevelsRange    = 40m;
        SignalProximityPts          = 25m;
        BuildingThreshold           = 20;
        // PriceDirectionThreshold is 15 here against 4 for ES and 0.8 for gold; BuildingThreshold
        // keeps the shared value of 20.
        PriceDirectionThreshold     = 15m;
    }

    /// <summary>
    /// Order places Enabled first at 10, and each following color in the group is 10 higher.
    /// </summary>
    [Display(GroupName = "2. NQ_NDX (Index)", Name = "Enabled", Order = 10)]
        public bool NQ_EnabledA { get; set; } = true;

    /// <summary>
    /// FromArgb's first argument is alpha, so the 0x70 leading byte leaves the line partly
    /// transparent.
    /// </summary>
    [Display(GroupName = "2. NQ_NDX (Index)", Name = "Zero Line Color", Order = 20)]
        public System.Drawing.Color NQ_ZeroColorA { get; set; }
            = System.Drawing.Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF);

    [Display(GroupName = "2. NQ_NDX (Index)", Name = "Call Wall 1 Color", Order = 30)]
        public System.Drawing.Color NQ_CallWall1A { get; set; }
            = System.Drawing.Color.FromArgb(0x59, 0x3C, 0xF3, 0x3C);

    [Display(GroupName = "2. NQ_NDX (Index)", Name = "Call Wall 2 Color", Order = 40)]
        public System.Drawing.Color NQ_CallWall2A { get; set; }
            = System.Drawing.Color.FromArgb(0x68, 0x00, 0x80, 0x00);

    [Display(GroupName = "2. NQ_NDX (Index)", Name = "Call Wall 3 Color", Order = 50)]
        public System.Drawing.Color NQ_CallWall3A { get; set; }
            = System.Drawing.Color.FromArgb(0x61, 0x18, 0x76, 0x48);

    [Display(GroupName = "2. NQ_NDX (Index)", Name = "Put Wall 1 Color", Order = 60)]
        public System.Drawing.Color NQ_PutWall1A { get; set; }
            = System.Drawing.Color.FromArgb(0x67, 0xFF, 0x00, 0x00);

    [Display(GroupName = "2. NQ_NDX (Index)", Name = "Put Wall 2 Color", Order = 70)]
        public System.Drawing.Color NQ_PutWall2A { get; set; }
            = System.Drawing.Color.FromArgb(0x63, 0xE7, 0x22, 0x68);

    [Display(GroupName = "2. NQ_NDX (Index)", Name = "Put Wall 3 Color", Order = 80)]
        public System.Drawing.Color NQ_PutWall3A { get; set; }
            = System.Drawing.Color.FromArgb(0x67, 0x8B, 0x00, 0x00);

    [Display(GroupName = "3. QQQ (ETF)", Name = "Enabled", Order = 10)]
        public bool NQ_EnabledB { get; set; } = true;

    /// <summary>
    /// Slot B's zero-line default equals slot A's exactly, so unlike the ES variant the two zero
    /// lines start out the same color.
    /// </summary>
    [Display(GroupName = "3. QQQ (ETF)", Name = "Zero Line Color", Order = 20)]
        public System.Drawing.Color NQ_ZeroColorB { get; set; }
            = System.Drawing.Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF);

    /// <summary>
    /// Each B wall keeps slot A's RGB value and changes only the alpha byte, for example 0x60 here
    /// against 0x59 for slot A's first call wall.
    /// </summary>
    [Display(GroupName = "3. QQQ (ETF)", Name = "Call Wall 1 Color", Order = 30)]
        public System.Drawing.Color NQ_CallWall1B { get; set; }
            = System.Drawing.Color.FromArgb(0x60, 0x3C, 0xF3, 0x3C);

    [Display(GroupName = "3. QQQ (ETF)", Name = "Call Wall 2 Color", Order = 40)]
        public System.Drawing.Color NQ_CallWall2B { get; set; }
            = System.Drawing.Color.FromArgb(0x71, 0x00, 0x80, 0x00);

    [Display(GroupName = "3. QQQ (ETF)", Name = "Call Wall 3 Color", Order = 50)]
        public System.Drawing.Color NQ_CallWall3B { get; set; }
            = System.Drawing.Color.FromArgb(0x75, 0x18, 0x76, 0x48);

    [Display(GroupName = "3. QQQ (ETF)", Name = "Put Wall 1 Color", Order = 60)]
        public System.Drawing.Color NQ_PutWall1B { get; set; }
            = System.Drawing.Color.FromArgb(0x63, 0xFF, 0x00, 0x00);

    [Display(GroupName = "3. QQQ (ETF)", Name = "Put Wall 2 Color", Order = 70)]
        public System.Drawing.Color NQ_PutWall2B { get; set; }
            = System.Drawing.Color.FromArgb(0x64, 0xE7, 0x22, 0x68);

    [Display(GroupName = "3. QQQ (ETF)", Name = "Put Wall 3 Color", Order = 80)]
        public System.Drawing.Color NQ_PutWall3B { get; set; }
            = System.Drawing.Color.FromArgb(0x71, 0x8B, 0x00, 0x00);

    /// <summary>
    /// Settings with the A suffix apply to NQ_NDX, and those with the B suffix apply to QQQ.
    /// </summary>
    protected override string TickerA => "NQ_NDX";
    protected override string TickerB => "QQQ";
    protected override bool    GetEnabledA()           => NQ_EnabledA;
    protected override System.Drawing.Color GetZeroColorA() => NQ_ZeroColorA;
    /// <summary>
    /// Index 0 selects wall 1 and index 1 selects wall 2; every other value, including 2, a
    /// negative number or one above 2, returns wall 3 instead of throwing.
    /// </summary>
    protected override System.Drawing.Color GetCallWallColorA(int idx) =>
        idx == 0 ? NQ_CallWall1A : (idx == 1 ? NQ_CallWall2A : NQ_CallWall3A);
    protected override System.Drawing.Color GetPutWallColorA(int idx)  =>
        idx == 0 ? NQ_PutWall1A  : (idx == 1 ? NQ_PutWall2A  : NQ_PutWall3A);
    /// <summary>
    /// Slot B's accessors repeat slot A's mapping against the B-suffixed properties.
    /// </summary>
    protected override bool    GetEnabledB()           => NQ_EnabledB;
    protected override System.Drawing.Color GetZeroColorB() => NQ_ZeroColorB;
    protected override System.Drawing.Color GetCallWallColorB(int idx) =>
        idx == 0 ? NQ_CallWall1B : (idx == 1 ? NQ_CallWall2B : NQ_CallWall3B);
    protected override System.Drawing.Color GetPutWallColorB(int idx)  =>
        idx == 0 ? NQ_PutWall1B  : (idx == 1 ? NQ_PutWall2B  : NQ_PutWall3B);
}
