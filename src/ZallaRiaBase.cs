/*
 * Draws option gamma-exposure levels for one or two tickers on a price chart. The levels come from
 * GexSource snapshots and are placed on the chart's own price scale through a price ratio. Setting
 * the key, interval or expiry rebuilds the sources, but only after OnInitialize has run. Each
 * source update recalculates the ratio and requests a redraw. OnCalculate records bar times,
 * raises edge-triggered alerts on the live bar and computes dashboard state. OnRender recomputes
 * that state from last-good snapshots and paints tint, fills, confluences, trails, lines, ladders
 * and dots, then the state card last so it sits on top.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Linq;
using ATAS.Indicators;
using OFT.Attributes;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using Color = System.Drawing.Color;
using Pen = OFT.Rendering.Tools.RenderPen;

namespace ZallaRia
{
    /// <summary>
    /// Shared base for both indicator variants.
    ///
    /// Architecture:
    ///   - OnInitialize: create GexSource instances (poller-based, NOT lifecycle-bound)
    ///   - OnRender: poll latest snapshot per source, draw levels using chart's bar↔price
    ///               mapping (auto-tracks pan/zoom)
    ///   - OnDispose: clean up sources
    ///
    /// Visually, all levels are rendered on chart A's price scale via the ratio.
    /// </summary>
    public abstract class ZallaRiaBase : Indicator
    {
        // ── Connection ─────────────────────────────────────────────────────

        private string _apiKey = string.Empty;
        /// <summary>
        /// Every source is built from these backing fields, so the three properties that write them
        /// rebuild all sources through TryRecreateSources rather than patching a running one.
        /// </summary>
        private int _refreshIntervalSecs = 30;

        /// <summary>
        /// Assigning the value the property already holds returns early, so an unchanged key does
        /// not restart the sources. A blank key disposes every source and creates none, and the
        /// state card then shows its key prompt.
        /// </summary>
        [Display(GroupName = "1. Connection", Name = "API Key", Order = 10)]
        public string ApiKey
        {
            get => _apiKey;
            set
            {
                // Plain string equality, so a key that differs only by surrounding spaces still
                // counts as a change and forces a rebuild.
                if (_apiKey == value)
                    return;

                _apiKey = value;
                TryRecreateSources();
            }
        }

        /// <summary>
        /// Handed to every GexSource constructor, so a change here only takes effect through the
        /// rebuild. The Range attribute declares 10 to 300, but this setter stores whatever it is
        /// given.
        /// </summary>
        [Display(GroupName = "1. Connection", Name = "Refresh Interval (secs)", Order = 20)]
        [Range(10, 300)]
        public int RefreshIntervalSecs
        {
            get => _refreshIntervalSecs;
            set
            {
                if (_refreshIntervalSecs == value)
                    return;

                _refreshIntervalSecs = value;
                TryRecreateSources();
            }
        }

        private ExpiryPeriod _expiryMode;

        /// <summary>
        /// ZENNETRACombined makes TryRecreateSources create one source per entry of _allPeriods for
        /// each ticker. Any other value creates a single source per ticker for that period. The
        /// mode also chooses between the combined and single level-drawing branches in OnRender.
        /// </summary>
        [Display(GroupName = "1. Connection", Name = "Expiry Period", Order = 25)]
        public ExpiryPeriod ExpiryMode
        {
            get => _expiryMode;
            set
            {
                if (_expiryMode == value)
                    return;

                _expiryMode = value;
                TryRecreateSources();
            }
        }

        /// <summary>
        /// Caps how many MajorPos/MajorNeg entries per side are drawn, grouped into confluences and
        /// searched by the state card's NEAR row. FindNearestKind ignores this and always scans up
        /// to five per side.
        /// </summary>
        [Display(GroupName = "1. Connection", Name = "Max Major Levels Per Side", Order = 30)]
        [Range(1, 5)]
        public int MaxMajorLevels { get; set; } = 5;

        /// <summary>
        /// Regime cut-off applied to SumGexVol in ComputeSourceState. With 200, a sum of 350 is
        /// DAMPENING, -350 is AMPLIFYING, and anything from -200 to 200 inclusive is TRANSITIONING.
        /// </summary>
        [Display(GroupName = "1. Connection", Name = "GEX Threshold (regime)", Order = 40)]
        public int GexThreshold { get; set; } = 200;

        /// <summary>
        /// Divergence needs opposite signs, |SumGexVol| above this value and |SumGexOi| above half
        /// of it. With 500, vol 800 and OI -300 diverge because 300 &gt; 250. Vol 800 and OI -200
        /// do not.
        /// </summary>
        [Display(GroupName = "1. Connection", Name = "GEX Divergence Threshold", Order = 50)]
        public int GexDivergenceThreshold { get; set; } = 500;

        [Display(GroupName = "2. Source Lines", Name = "Show OI Levels", Order = 50)]
        public bool ShowOILevels { get; set; }

        /// <summary>
        /// Percent of the snapshot's largest strike GEX that a wall must reach to be drawn solid
        /// with a filled dot. The default 20 becomes a ratio of 0.2 in ComputeWallVisuals.
        /// </summary>
        [Display(GroupName = "1. Connection", Name = "Building Threshold (% of max GEX)", Order = 55)]
        [Range(1, 100)]
        public int BuildingThreshold { get; set; } = 20;

        [Display(GroupName = "1. Connection", Name = "Documentation", Order = 99)]
        public string DocsUrl { get; } = "docs.example/gex-indicator";

        // ── Source Lines ───────────────────────────────────────────────────

        [Display(GroupName = "2. Source Lines", Name = "Source A Line Width", Order = 10)]
        [Range(1, 6)]
        public int SourceALineWidth { get; set; } = 2;

        /// <summary>
        /// Used for Source A's zero-gamma line only, floored at 1 pixel when drawn. Source B's zero
        /// line uses SourceBLineWidth.
        /// </summary>
        [Display(GroupName = "2. Source Lines", Name = "Zero Gamma Width (A)", Order = 20)]
        [Range(1, 8)]
        public int ZeroGammaWidthA { get; set; } = 2;

        [Display(GroupName = "2. Source Lines", Name = "Source B Line Width", Order = 30)]
        [Range(1, 4)]
        public int SourceBLineWidth { get; set; } = 1;

        /// <summary>
        /// Base alpha for Source B lines. The first wall on each side doubles it, capped at 255.
        /// Deeper tiers multiply it by TierAlphaFactor, so 90 gives 180 for M1, 67 for M2 and 54
        /// for M3, and the zero line gets the full 90.
        /// </summary>
        [Display(GroupName = "2. Source Lines", Name = "Source B Alpha (0-255)", Order = 40)]
        [Range(0, 255)]
        public int SourceBAlpha { get; set; } = 90;

        // ── Zone Fills ────────────────────────────────────────────────────

        [Display(GroupName = "4. Zone Fills", Name = "Show Zone Fills", Order = 10)]
        public bool ShowZoneFills { get; set; } = true;

        [Display(GroupName = "4. Zone Fills", Name = "Green Zone Color", Order = 20)]
        public Color ZoneFillGreenColor { get; set; } = Color.FromArgb(255, 0, 200, 90);

        [Display(GroupName = "4. Zone Fills", Name = "Red Zone Color", Order = 30)]
        public Color ZoneFillRedColor { get; set; } = Color.FromArgb(255, 210, 50, 80);

        /// <summary>
        /// Used directly as an alpha value, not as a percent of 255. The side of zero gamma that
        /// price is on gets base plus proximity × boost, and the other side gets 35% of base.
        /// </summary>
        [Display(GroupName = "4. Zone Fills", Name = "Base Opacity (0-100)", Order = 40)]
        [Range(0, 100)]
        public int ZoneFillBaseOpacity { get; set; } = 7;

        /// <summary>
        /// Added to the active side's fill alpha, scaled by the 0..1 proximity to the active wall.
        /// With base 7 and boost 6 at proximity 0.5, the active side gets 10 and the other side
        /// (int)2.45 = 2.
        /// </summary>
        [Display(GroupName = "4. Zone Fills", Name = "Proximity Boost (0-60)", Order = 50)]
        [Range(0, 60)]
        public int ZoneFillProximityBoost { get; set; } = 6;

        // ── Regime Tint ───────────────────────────────────────────────────

        [Display(GroupName = "5. Regime Tint", Name = "Show Regime Tint", Order = 10)]
        public bool ShowRegimeTint { get; set; } = true;

        [Display(GroupName = "5. Regime Tint", Name = "Dampening Tint", Order = 20)]
        public Color RegimeTintDampening { get; set; } = Color.FromArgb(255, 0, 80, 180);

        [Display(GroupName = "5. Regime Tint", Name = "Amplifying Tint", Order = 30)]
        public Color RegimeTintAmplifying { get; set; } = Color.FromArgb(255, 180, 80, 0);

        [Display(GroupName = "5. Regime Tint", Name = "Transition Tint", Order = 40)]
        public Color RegimeTintTransition { get; set; } = Color.FromArgb(255, 160, 130, 0);

        /// <summary>
        /// Raw alpha applied to the whole price region in DrawRegimeTint. The regime label picks
        /// which of the three tint colors is used.
        /// </summary>
        [Display(GroupName = "5. Regime Tint", Name = "Tint Opacity (0-30)", Order = 50)]
        [Range(0, 30)]
        public int RegimeTintOpacity { get; set; } = 5;

        // ── Confluence ────────────────────────────────────────────────────

        [Display(GroupName = "6. Confluence", Name = "Show Confluence Zones", Order = 10)]
        public bool ShowConfluenceZones { get; set; } = true;

        /// <summary>
        /// The default of 0 makes FindConfluences return no pairs, so cross-source confluence bands
        /// stay hidden until a positive tolerance is set. FindPeriodConfluences instead floors this
        /// at 0.5 points.
        /// </summary>
        [Display(GroupName = "6. Confluence", Name = "Confluence Tolerance (points)", Order = 40)]
        public decimal ConfluenceTolerance { get; set; }

        [Display(GroupName = "6. Confluence", Name = "Confluence Zone Color", Order = 20)]
        public Color ConfluenceZoneColor { get; set; } = Color.FromArgb(65, 245, 200, 50);

        [Display(GroupName = "6. Confluence", Name = "Confluence Label Color", Order = 30)]
        public Color ConfluenceLabelColor { get; set; } = Color.FromArgb(140, 245, 200, 50);

        // ── Max Change ────────────────────────────────────────────────────

        [Display(GroupName = "7. Max Change", Name = "Show Max Change Levels", Order = 10)]
        public bool ShowMaxChangeLevels { get; set; } = true;

        /// <summary>
        /// Its own alpha is replaced when drawn: DrawMaxChangeLevels applies MaxChangeAlphaBase
        /// scaled by each window's fade.
        /// </summary>
        [Display(GroupName = "7. Max Change", Name = "Max Change Color", Order = 20)]
        public Color MaxChangeColor { get; set; } = Color.FromArgb(200, 255, 122, 0);

        /// <summary>
        /// Multiplied by 1.0, 0.7 and 0.5 for the NOW, 1MIN and 5MIN markers. With 165 those lines
        /// get alphas 165, 115 and 82 after truncation.
        /// </summary>
        [Display(GroupName = "7. Max Change", Name = "Max Change Alpha Base (0-255)", Order = 30)]
        [Range(0, 255)]
        public int MaxChangeAlphaBase { get; set; } = 165;

        [Display(GroupName = "7. Max Change", Name = "Max Change Line Width", Order = 40)]
        [Range(1, 4)]
        public int MaxChangeLineWidth { get; set; } = 1;

        [Display(GroupName = "7. Max Change", Name = "Show Max Change Labels", Order = 50)]
        public bool ShowMaxChangeLabels { get; set; } = true;

        // ── Labels ────────────────────────────────────────────────────────

        [Display(GroupName = "8. Labels", Name = "Show Level Labels", Order = 10)]
        public bool ShowLevelLabels { get; set; } = true;

        [Display(GroupName = "8. Labels", Name = "Compact Labels", Order = 11)]
        public bool CompactLabels { get; set; } = false;

        /// <summary>
        /// Right places labels at region.Right minus text width minus LabelRightMargin. Every other
        /// value places them 5 pixels in from the region's left edge.
        /// </summary>
        [Display(GroupName = "8. Labels", Name = "Label Anchor", Order = 12)]
        public LabelAnchor LabelPosition { get; set; }

        [Display(GroupName = "8. Labels", Name = "Label Font Family", Order = 20)]
        public string LabelFontFamily { get; set; } = "Arial";

        [Display(GroupName = "8. Labels", Name = "Label Font Size", Order = 30)]
        [Range(7, 16)]
        public int LabelFontSize { get; set; } = 10;

        [Display(GroupName = "8. Labels", Name = "Label Color A", Order = 40)]
        public Color LabelColorA { get; set; } = Color.FromArgb(200, 200, 218, 240);

        [Display(GroupName = "8. Labels", Name = "Label Color B", Order = 50)]
        public Color LabelColorB { get; set; } = Color.FromArgb(130, 180, 200, 220);

        /// <summary>
        /// Pixel gap between a line and the bottom of its label before ClaimLabelY bumps the label
        /// away from labels already placed this frame.
        /// </summary>
        [Display(GroupName = "8. Labels", Name = "Label Offset Above Line", Order = 60)]
        [Range(0, 30)]
        public int LabelOffsetAboveLine { get; set; } = 5;

        [Display(GroupName = "8. Labels", Name = "Show Dealer Behavior Text", Order = 70)]
        public bool ShowDealerBehaviorText { get; set; } = true;

        [Display(GroupName = "8. Labels", Name = "Show Source Prefix", Order = 80)]
        public bool ShowSourcePrefix { get; set; } = true;

        /// <summary>
        /// Only used when labels are anchored Right. It keeps the label text clear of the area
        /// where the GEX ladder and right-edge dots are drawn.
        /// </summary>
        [Display(GroupName = "8. Labels", Name = "Label Right Margin (px)", Order = 85)]
        [Range(0, 200)]
        public int LabelRightMargin { get; set; } = 70;

        /// <summary>
        /// Draws an 8-point price tag just below each visible level. The tag uses the label color
        /// at 80% of the line's alpha, placed according to AxisPriceTagPosition.
        /// </summary>
        [Display(GroupName = "8. Labels", Name = "Show Axis Price Tags", Order = 90)]
        public bool ShowAxisPriceLabels { get; set; }

        [Display(GroupName = "8. Labels", Name = "Price Tag Position", Order = 91)]
        public PriceTagPosition AxisPriceTagPosition { get; set; } = PriceTagPosition.Right;

        // ── Signal Dots ───────────────────────────────────────────────────

        public bool ShowSignalDots { get; set; } = false;
        /// <summary>
        /// The signal settings are read only by DrawSignalDots. SignalDotSize also sets the glyph
        /// font size, at least 8, whenever the label fonts are rebuilt.
        /// </summary>
        public Color SignalBuyColor { get; set; } = Color.FromArgb(230, 0, 232, 122);
        public Color SignalSellColor { get; set; } = Color.FromArgb(230, 255, 51, 85);
        public Color SignalWatchColor { get; set; } = Color.FromArgb(200, 245, 193, 0);
        public Color SignalTrendColor { get; set; } = Color.FromArgb(180, 255, 255, 255);
        public int SignalDotSize { get; set; } = 8;
        public int SignalDotOffset { get; set; } = 4;
        /// <summary>
        /// Window around a wall for bounce markers. With 25, the buy marker needs close minus put
        /// wall between -12.5 and 25 exclusive, and the call side mirrors this.
        /// </summary>
        public decimal SignalProximityPts { get; set; } = 25;
        /// <summary>
        /// Minimum absolute change in close over five bars, in price points, before an AMPLIFYING
        /// trend arrow is drawn.
        /// </summary>
        public decimal TrendMomentumThreshold { get; set; } = 20;

        // ── State Block ───────────────────────────────────────────────────

        [Display(GroupName = "10. State Block", Name = "Show State Block", Order = 10)]
        public bool ShowStateBlock { get; set; } = true;

        [Display(GroupName = "10. State Block", Name = "Position", Order = 20)]
        public InfoBoxPosition StateBlockPosition { get; set; }

        /// <summary>
        /// Acts as a minimum: the card takes the larger of this and the measured content width,
        /// with the measured width first capped at the chart width less 20 and never below 200.
        /// </summary>
        [Display(GroupName = "10. State Block", Name = "Min Card Width", Order = 30)]
        [Range(160, 420)]
        public int StateBlockWidth { get; set; } = 300;

        [Display(GroupName = "10. State Block", Name = "Font Size", Order = 40)]
        [Range(8, 16)]
        public int StateBlockFontSize { get; set; } = 11;

        [Display(GroupName = "10. State Block", Name = "Background", Order = 50)]
        public Color StateBlockBgColor { get; set; } = Color.FromArgb(248, 5, 8, 5);

        [Display(GroupName = "10. State Block", Name = "Border", Order = 60)]
        public Color StateBlockBorderColor { get; set; } = Color.FromArgb(120, 0, 60, 10);

        [Display(GroupName = "10. State Block", Name = "Text Color", Order = 70)]
        public Color StateBlockTextColor { get; set; } = Color.FromArgb(210, 195, 240, 195);

        [Display(GroupName = "10. State Block", Name = "Dim Color", Order = 80)]
        public Color StateBlockDimColor { get; set; } = Color.FromArgb(150, 65, 100, 65);

        [Display(GroupName = "10. State Block", Name = "Bar Background", Order = 90)]
        public Color StateBlockBarBgColor { get; set; } = Color.FromArgb(255, 3, 8, 3);

        [Display(GroupName = "10. State Block", Name = "Bar Height", Order = 100)]
        [Range(2, 16)]
        public int StateBlockBarHeight { get; set; } = 6;

        [Display(GroupName = "10. State Block", Name = "Agree Color", Order = 110)]
        public Color StateBlockAgreeColor { get; set; } = Color.FromArgb(220, 0, 230, 70);

        [Display(GroupName = "10. State Block", Name = "Split Color", Order = 120)]
        public Color StateBlockSplitColor { get; set; } = Color.FromArgb(220, 235, 125, 0);

        [Display(GroupName = "10. State Block", Name = "Dampening Color", Order = 130)]
        public Color DampeningColor { get; set; } = Color.FromArgb(220, 0, 150, 220);

        [Display(GroupName = "10. State Block", Name = "Amplifying Color", Order = 140)]
        public Color AmplifyingColor { get; set; } = Color.FromArgb(220, 220, 120, 0);

        [Display(GroupName = "10. State Block", Name = "Transitioning Color", Order = 150)]
        public Color TransitioningColor { get; set; } = Color.FromArgb(220, 200, 160, 0);

        [Display(GroupName = "10. State Block", Name = "Bias Call Color", Order = 160)]
        public Color BiasCallColor { get; set; } = Color.FromArgb(200, 0, 232, 122);

        [Display(GroupName = "10. State Block", Name = "Bias Put Color", Order = 170)]
        public Color BiasPutColor { get; set; } = Color.FromArgb(200, 255, 51, 85);

        [Display(GroupName = "10. State Block", Name = "Bias Neutral Color", Order = 180)]
        public Color BiasNeutralColor { get; set; } = Color.FromArgb(180, 154, 184, 216);

        [Display(GroupName = "10. State Block", Name = "Pill Padding (px)", Order = 185)]
        [Range(2, 30)]
        public int StateBlockPillPadding { get; set; } = 10;

        /// <summary>
        /// Added to StateBlockFontSize to size the tiny font used for pills, dealer text and NEAR
        /// values, never below 6. With size 11 and -3 that font is 8.
        /// </summary>
        [Display(GroupName = "10. State Block", Name = "Dealer Font Offset", Order = 190)]
        [Range(-6, 0)]
        public int StateBlockDealerFontOffset { get; set; } = -3;

        /// <summary>
        /// DRR magnitude that separates weak from directional bias. It applies both to the
        /// option-skew arrows and to the BETWEEN LVL CALL/PUTS dealer wording.
        /// </summary>
        [Display(GroupName = "10. State Block", Name = "DRR Weak Threshold", Order = 197)]
        public decimal DrrWeakThreshold { get; set; } = 0.05m;

        /// <summary>
        /// DRR magnitude above which the option-skew label gets three arrows. It needs to stay
        /// above DrrWeakThreshold for the middle band to exist.
        /// </summary>
        [Display(GroupName = "10. State Block", Name = "DRR Strong Threshold", Order = 198)]
        public decimal DrrStrongThreshold { get; set; } = 0.20m;

        [Display(GroupName = "10. State Block", Name = "OPTIONS Weak/Neutral Arrow Color", Order = 199)]
        public Color OptionsWeakColor { get; set; } = Color.FromArgb(160, 180, 180, 180);

        /// <summary>
        /// Also the denominator of the proximity fraction: a distance of 0 gives 1.0 and a distance
        /// of ProximityRange or more gives 0. A zero or negative value is replaced by 1 in that
        /// division.
        /// </summary>
        [Display(GroupName = "11. Proximity", Name = "Proximity Range (pts)", Order = 10,
            Description = "Distance (pts) from a level at which DEALER proximity bar fills and wall-approach alerts fire.")]
        public decimal ProximityRange { get; set; } = 80;

        /// <summary>
        /// Compared with the absolute distance to the nearest level from FindNearestKind. A value
        /// of 0 or less falls back to ProximityRange, as ComputeSourceState shows.
        /// </summary>
        [Display(GroupName = "11. Proximity", Name = "Dealer Between-Levels Range (pts)", Order = 20,
            Description = "Price must be farther than this many points from EVERY level for DEALER to show 'BETWEEN LEVELS'. Smaller than Proximity Range so the state appears during normal trading hours. NQ default 40, ES 12, GC 5. Set to 0 to use Proximity Range.")]
        public decimal DealerBetweenLevelsRange { get; set; } = 40;

        // ── Alerts ────────────────────────────────────────────────────────

        [Display(GroupName = "12. Alerts", Name = "Alert on Zero Gamma Cross (A)", Order = 10)]
        public bool AlertIndexZero { get; set; }

        [Display(GroupName = "12. Alerts", Name = "Alert on Zero Gamma Cross (B)", Order = 20)]
        public bool AlertEtfZero { get; set; }

        [Display(GroupName = "12. Alerts", Name = "Alert on Wall Approach", Order = 30)]
        public bool AlertOnWallApproach { get; set; }

        [Display(GroupName = "12. Alerts", Name = "Alert on Max Change Shift", Order = 40)]
        public bool AlertOnMaxChangeShift { get; set; }

        // ── GEX Ladder ────────────────────────────────────────────────────

        [Display(GroupName = "13. GEX Ladder", Name = "Show GEX Ladder", Order = 10)]
        public bool ShowGexLadder { get; set; } = true;

        /// <summary>
        /// Passed to CalcBarRange for every ladder bar and prior dot, so it decides which side of
        /// the origin each bar grows toward.
        /// </summary>
        [Display(GroupName = "13. GEX Ladder", Name = "Ladder Alignment", Order = 40)]
        public BarAlign GexLadderAlignment { get; set; }

        [Display(GroupName = "13. GEX Ladder", Name = "Ladder Metric", Order = 45,
            Description = "Volume = GEX × recent volume (activity-weighted). OpenInterest = GEX × OI (position-weighted).")]
        public GexLadderMetric GexLadderMetric { get; set; }

        /// <summary>
        /// Maximum bar length as a percent of the region width: with a 1000-pixel region and 8, the
        /// strongest strike draws an 80-pixel bar and the rest scale linearly.
        /// </summary>
        [Display(GroupName = "13. GEX Ladder", Name = "Ladder Width Pct", Order = 20)]
        [Range(1, 30)]
        public int GexLadderWidthPct { get; set; } = 8;

        /// <summary>
        /// Horizontal origin of Source A's ladder as a percent of the region width: 88 puts it 880
        /// pixels in on a 1000-pixel region. Source B uses GexLadderOriginPctB so the two ladders
        /// do not share an origin.
        /// </summary>
        [Display(GroupName = "13. GEX Ladder", Name = "Ladder Origin Pct", Order = 30)]
        [Range(0, 100)]
        public int GexLadderOriginPct { get; set; } = 88;

        [Display(GroupName = "13. GEX Ladder", Name = "Call Ladder Color", Order = 50)]
        public Color CallLadderColor { get; set; } = Color.FromArgb(180, 50, 220, 80);

        [Display(GroupName = "13. GEX Ladder", Name = "Put Ladder Color", Order = 60)]
        public Color PutLadderColor { get; set; } = Color.FromArgb(180, 220, 60, 60);

        [Display(GroupName = "13. GEX Ladder", Name = "Ladder Thickness", Order = 70)]
        [Range(1, 4)]
        public int GexLadderThickness { get; set; } = 2;

        [Display(GroupName = "13. GEX Ladder", Name = "B Source Origin Pct", Order = 80)]
        [Range(0, 100)]
        public int GexLadderOriginPctB { get; set; } = 79;

        [Display(GroupName = "13. GEX Ladder", Name = "B Source Call Color", Order = 90)]
        public Color CallLadderColorB { get; set; } = Color.FromArgb(150, 0, 200, 220);

        [Display(GroupName = "13. GEX Ladder", Name = "B Source Put Color", Order = 95)]
        public Color PutLadderColorB { get; set; } = Color.FromArgb(150, 220, 140, 0);

        [Display(GroupName = "16. Zero Gamma Position", Name = "ZG Dead Zone (pts)", Order = 10,
            Description = "Price must be this many points away from Zero Gamma to score directional. Within this band = neutral (avoids flip-flopping at ZG). NQ default 15, ES 4, GC 0.8.")]
        public decimal PriceDirectionThreshold { get; set; }

        [Browsable(false)]
        public int PriceDirectionBarsOverride { get; set; }

        /// <summary>
        /// When on, the card's header shows the current ratio to three decimals and whether Source
        /// A's spot is above or below zero gamma, in place of the expiry and clock.
        /// </summary>
        [Display(GroupName = "13. GEX Ladder", Name = "Show Ratio Debug", Order = 99)]
        public bool ShowRatioDebug { get; set; } = false;

        [Display(GroupName = "13. GEX Ladder", Name = "Show Prior Dots", Order = 98,
            Description = "Show fading history dots at each strike (matching gexbot.com blue-dot style).")]
        public bool ShowStrikePriorDots { get; set; } = true;

        [Display(GroupName = "13. GEX Ladder", Name = "Prior Dot Size", Order = 99)]
        [Range(2, 10)]
        public int StrikePriorDotSize { get; set; } = 4;

        /// <summary>
        /// Only the RGB channels are used: DrawGexLadder replaces the alpha with its fixed
        /// newest-to-oldest alpha table.
        /// </summary>
        [Display(GroupName = "13. GEX Ladder", Name = "Prior Dot Color", Order = 100,
            Description = "Base color for prior dots; alpha fades automatically from newest to oldest.")]
        public Color StrikePriorDotColor { get; set; } = Color.FromArgb(220, 80, 150, 255);

        [Display(GroupName = "14. Prior Dots", Name = "Show ZG Prior Dots", Order = 10)]
        public bool ShowZgPriorDots { get; set; } = true;

        /// <summary>
        /// Pixels from the region's right edge to the newest dot. Each older dot sits further left
        /// by its own size plus 2.
        /// </summary>
        [Display(GroupName = "14. Prior Dots", Name = "ZG Dot Right Offset", Order = 20)]
        [Range(4, 60)]
        public int ZgDotRightOffset { get; set; } = 12;

        // ── Session Trail ─────────────────────────────────────────────────

        [Display(GroupName = "15. Session Trail", Name = "Show Session Trail", Order = 10)]
        public bool ShowSessionTrail { get; set; } = true;

        [Display(GroupName = "15. Session Trail", Name = "Trail Color", Order = 20)]
        public Color SessionTrailColor { get; set; } = Color.FromArgb(200, 245, 193, 0);

        /// <summary>
        /// Replaces the alpha of SessionTrailColor for the zero-gamma trail dots. Wall trail dots
        /// use a fixed alpha of 120.
        /// </summary>
        [Display(GroupName = "15. Session Trail", Name = "Trail Alpha", Order = 30)]
        [Range(20, 255)]
        public int SessionTrailAlpha { get; set; } = 140;

        [Display(GroupName = "15. Session Trail", Name = "Trail Dot Size", Order = 40)]
        [Range(2, 10)]
        public int SessionTrailDotSize { get; set; } = 4;

        [Display(GroupName = "15. Session Trail", Name = "Show Major Level Dots", Order = 50)]
        public bool ShowMajorLevelDots { get; set; } = true;

        [Display(GroupName = "15. Session Trail", Name = "Major Level Dot Size", Order = 60)]
        [Range(2, 8)]
        public int MajorLevelDotSize { get; set; } = 3;

        // ── Subclass hooks ────────────────────────────────────────────────

        protected abstract string TickerA { get; }
        /// <summary>
        /// An empty TickerB makes TryRecreateSources create no B source. UpdateRatio then derives
        /// the ratio from GetChartLastPrice against Source A's spot.
        /// </summary>
        protected abstract string TickerB { get; }
        /// <summary>
        /// These gate drawing, dashboard columns and alerts only. Sources are still created and
        /// polled while a side is disabled.
        /// </summary>
        protected abstract bool GetEnabledA();
        protected abstract bool GetEnabledB();
        protected abstract Color GetZeroColorA();
        protected abstract Color GetZeroColorB();
        /// <summary>
        /// idx is the 0-based tier of the wall within its side. Index 0 also colors the wall label
        /// and the session-trail dots.
        /// </summary>
        protected abstract Color GetCallWallColorA(int idx);
        protected abstract Color GetPutWallColorA(int idx);
        protected abstract Color GetCallWallColorB(int idx);
        protected abstract Color GetPutWallColorB(int idx);
        /// <summary>
        /// When true, Source A levels are multiplied by the ratio and A's lines wait until the
        /// ratio is positive. OnCalculate and OnRender also refresh the ratio on every call.
        /// </summary>
        protected virtual bool ApplyRatioToSourceA => false;
        /// <summary>
        /// Returning 0 leaves the ratio unchanged in single-ticker mode, so levels stay unscaled
        /// until a positive chart price is supplied.
        /// </summary>
        protected virtual decimal GetChartLastPrice() => 0m;

        // ── Sources ───────────────────────────────────────────────────────

        protected GexSource _sourceA;
        /// <summary>
        /// Only set in single-period mode. In combined mode both stay null and the data lives in
        /// _combinedA/_combinedB, indexed like _allPeriods.
        /// </summary>
        protected GexSource _sourceB;
        /// <summary>
        /// These start as empty arrays rather than null, so Length checks and foreach loops need no
        /// null test. Index 0 is the primary snapshot for the card and ladders.
        /// </summary>
        private GexSource[] _combinedA = [];
        private GexSource[] _combinedB = [];
        /// <summary>
        /// Set in OnInitialize and cleared in OnDispose. Property setters run before
        /// initialization, or after disposal, therefore do not create sources.
        /// </summary>
        private bool _initialized;

        // Sorted bar-time map: filled in OnCalculate, used for session trail X lookups.
        private readonly SortedList<long, int> _barTimeSorted = new();

        // ── Computed state (set in OnCalculate and in OnRender) ───────────

        private decimal _ratio;
        /// <summary>
        /// Overwritten on every OnCalculate call, so it holds the close of whichever bar was
        /// calculated last. Both state computations use it as spot.
        /// </summary>
        private decimal _lastClose;

        /// <summary>
        /// Last side of zero gamma seen by CheckAlerts. Both start false, so if the first evaluated
        /// close is above the level a crossed-ABOVE alert is raised.
        /// </summary>
        private bool _prevAboveA;
        private bool _prevAboveB;
        private bool _prevWallAlertA;
        /// <summary>
        /// Zero means no hot strike recorded yet. The shift alert needs a nonzero previous value
        /// that differs from the current one.
        /// </summary>
        private decimal _prevHotStrikeA;

        // ── State block computed fields ───────────────────────────────────

        // ComputeState runs in OnCalculate (has GetCandle access), stores results here
        protected string _regimeLabelA = "";
        protected string _regimeLabelB = "";
        protected string _dealerBehaviorA = "";
        protected string _dealerBehaviorB = "";
        protected string _wallLabelA = "";
        protected string _wallLabelB = "";
        protected string _optionsLabelA = "";
        protected string _optionsLabelB = "";
        protected Color _regimeColorA;
        protected Color _regimeColorB;
        protected Color _wallColorA;
        protected Color _wallColorB;
        protected decimal _distToWallA;
        protected decimal _distToWallB;
        protected float _proximityPctA;
        protected float _proximityPctB;
        protected bool _divergenceA;
        protected bool _divergenceB;
        protected bool _volOiAgreeA;
        protected bool _volOiAgreeB;
        protected Color _optionsColorA;
        protected Color _optionsColorB;
        protected bool _aboveZgA;
        protected bool _aboveZgB;
        /// <summary>
        /// Cleared at the start of every ComputeState. A is set whenever a snapshot exists; B only
        /// when its snapshot exists and the ratio is positive. Drawing code checks these flags
        /// before trusting the other state fields.
        /// </summary>
        protected bool _hasStateA;
        protected bool _hasStateB;

        // Last known good snapshot — persisted across poll gaps so OnRender never draws empty
        private GexSnapshot _lastKnownA;
        /// <summary>
        /// Only replaced by snapshots whose ZeroGamma is nonzero, so a response without zero gamma
        /// never overwrites a usable one.
        /// </summary>
        private GexSnapshot _lastKnownB;

        // Cached full strikes list for ladder — avoids per-frame allocation
        private IReadOnlyList<GexStrike> _lastFullStrikesA;
        /// <summary>
        /// Kept per source so a later empty strike list leaves the previous ladder on screen
        /// instead of blanking it.
        /// </summary>
        private IReadOnlyList<GexStrike> _lastFullStrikesB;

        // Cached max priors for ZG dots
        private IReadOnlyList<(decimal val, decimal delta)> _lastMaxPriorsA;

        // Y positions of labels already drawn this frame (collision avoidance)
        private readonly List<int> _reservedLabelYs = new();

        // Font and string format cache — rebuilt only when the relevant settings change
        private RenderFont _labelFont;
        private RenderFont _axisFont;
        private RenderFont _sbFont;
        private RenderFont _sbRegimeFont;
        private RenderFont _sbSmallFont;
        private RenderFont _sbTinyFont;
        private RenderFont _glyphFont;
        private RenderStringFormat _sfLeft;
        private RenderStringFormat _sfRight;
        private RenderStringFormat _sfCenter;
        /// <summary>
        /// The -1 size forces the first LabelFont call to build fonts, because no configured size
        /// can equal it.
        /// </summary>
        private int _labelFontSize = -1;
        private string _labelFontFam = "";
        private int _sbFontSize = -1;
        /// <summary>
        /// 999 lies outside the dealer offset range, so the first SbFont call always builds the
        /// state-card fonts.
        /// </summary>
        private int _sbDlrOffset = 999;

        /// <summary>
        /// Custom drawing is subscribed only for the Final layout, which is the only layout
        /// OnRender handles.
        /// </summary>
        protected ZallaRiaBase() : base(false)
        {
            EnableCustomDrawing = true;
            SubscribeToDrawingEvents(DrawingLayouts.Final);
            DenyToChangePanel = true;

            // The indicator's own data series is hidden so the chart draws nothing for it; every
            // visual comes from OnRender.
            DataSeries[0].IsHidden = true;
            ((ValueDataSeries)DataSeries[0]).VisualType = VisualMode.Hide;
        }

        /// <summary>
        /// Setting the flag before the call lets TryRecreateSources build sources from the property
        /// values already assigned.
        /// </summary>
        protected override void OnInitialize()
        {
            _initialized = true;
            TryRecreateSources();
        }

        /// <summary>
        /// Order matters: index 0 (Zero) supplies the primary snapshot in combined mode, and
        /// positions match _periodLabels and the bits array in FindPeriodConfluences.
        /// </summary>
        private static readonly ExpiryPeriod[] _allPeriods = [ExpiryPeriod.Zero, ExpiryPeriod.NextExpiry, ExpiryPeriod.Full];
        private static readonly string[] _periodLabels = ["0DTE", "NXT", "FULL"];

        /// <summary>
        /// Tear-down always precedes creation, so at most one set of sources is alive. It runs
        /// again on every change of key, interval or expiry.
        /// </summary>
        private void TryRecreateSources()
        {
            if (!_initialized)
                return;

            // The handler is detached before Dispose, and the field is nulled so PrimarySnapshotA
            // and UpdateRatio stop reading the old source.
            if (_sourceA != null)
            {
                _sourceA.OnDataUpdated -= OnSourceAUpdated;
                _sourceA.Dispose();
                _sourceA = null;
            }

            if (_sourceB != null)
            {
                _sourceB.OnDataUpdated -= OnSourceBUpdated;
                _sourceB.Dispose();
                _sourceB = null;
            }

            // Dispose combined array sources
            foreach (var src in _combinedA)
            {
                if (src != null)
                {
                    src.OnDataUpdated -= OnCombinedUpdated;
                    src.Dispose();
                }
            }
            _combinedA = [];
            foreach (var src in _combinedB)
            {
                if (src != null)
                {
                    src.OnDataUpdated -= OnCombinedUpdated;
                    src.Dispose();
                }
            }
            _combinedB = [];

            // A blank key ends the method after tear-down, which leaves all source fields null or
            // empty until a key is entered.
            if (string.IsNullOrWhiteSpace(_apiKey))
                return;

            if (_expiryMode == ExpiryPeriod.ZENNETRACombined)
            {
                // One source per period for Ticker A, each given pollGroup 0, 1, 2 in period
                // order.
                _combinedA = new GexSource[_allPeriods.Length];
                for (var i = 0; i < _allPeriods.Length; i++)
                {
                    _combinedA[i] = new GexSource(TickerA, _apiKey, _refreshIntervalSecs, _allPeriods[i]);
                    _combinedA[i].OnDataUpdated += OnCombinedUpdated;
                    _combinedA[i].Start(pollGroup: i);
                }
                // Ticker B's combined sources continue the numbering with pollGroup 3, 4, 5, so no
                // two combined sources share a group.
                if (!string.IsNullOrEmpty(TickerB))
                {
                    _combinedB = new GexSource[_allPeriods.Length];
                    for (var i = 0; i < _allPeriods.Length; i++)
                    {
                        _combinedB[i] = new GexSource(TickerB, _apiKey, _refreshIntervalSecs, _allPeriods[i]);
                        _combinedB[i].OnDataUpdated += OnCombinedUpdated;
                        _combinedB[i].Start(pollGroup: _allPeriods.Length + i);
                    }
                }
            }
            else
            {
                // Single-period mode: both tickers use pollGroup 0. Each source gets its own
                // handler so either update recomputes the ratio.
                _sourceA = new GexSource(TickerA, _apiKey, _refreshIntervalSecs, _expiryMode);
                _sourceA.OnDataUpdated += OnSourceAUpdated;
                _sourceA.Start(pollGroup: 0);

                if (!string.IsNullOrEmpty(TickerB))
                {
                    _sourceB = new GexSource(TickerB, _apiKey, _refreshIntervalSecs, _expiryMode);
                    _sourceB.OnDataUpdated += OnSourceBUpdated;
                    _sourceB.Start(pollGroup: 0);
                }
            }
        }

        // ── OnCalculate ───────────────────────────────────────────────────

        protected override void OnCalculate(int bar, decimal value)
        {
            // Track latest close
            try { _lastClose = GetCandle(bar).Close; } catch { }

            // Build bar → time map for session trail X-position lookups
            if (ShowSessionTrail || ShowMajorLevelDots)
                try { _barTimeSorted[GetCandle(bar).Time.Ticks] = bar; } catch { }

            // Ratio refresh and alerts run only for the live bar, so recalculating history does
            // not raise alerts for past bars.
            if (bar == CurrentBar)
            {
                if (ApplyRatioToSourceA)
                    UpdateRatio();

                CheckAlerts(bar);
            }

            // Runs for every calculated bar using the current snapshots without last-good
            // fallback. OnRender recomputes the same fields with fallback before drawing.
            ComputeState(PrimarySnapshotA(), PrimarySnapshotB(), _lastClose);
        }

        // ── OnRender ──────────────────────────────────────────────────────

        protected override void OnRender(RenderContext context, DrawingLayouts layout)
        {
            // Only the Final layout is drawn; other drawing passes return at once.
            if (layout != DrawingLayouts.Final)
                return;

            // CurrentBar is negative before any bar exists, and the drawing code reads bars and
            // prices.
            if (CurrentBar < 0)
                return;

            // Bail with no drawing until the chart container is ready.
            if (ChartInfo?.PriceChartContainer == null)
                return;

            // One guard wraps the whole frame: any exception skips the remaining layers for this
            // frame, and the next redraw starts fresh.
            try
            {
                // Cleared each frame so label collision avoidance only sees labels placed during
                // the current render.
                _reservedLabelYs.Clear();

                // Refresh ratio defensively
                if (_ratio == 0 || ApplyRatioToSourceA)
                    UpdateRatio();

                // Use primary (first combined or regular source A)
                var snapA = PrimarySnapshotA();
                var snapB = PrimarySnapshotB();

                // Persist good snapshots
                if (snapA != null && snapA.ZeroGamma != 0) _lastKnownA = snapA;
                // A snapshot counts as good only if ZeroGamma is nonzero. Snapshots that are null,
                // or that lack zero gamma, never replace the remembered ones.
                if (snapB != null && snapB.ZeroGamma != 0) _lastKnownB = snapB;

                // Fall back to the last good snapshot when the new one has no usable data
                if ((snapA == null || snapA.ZeroGamma == 0) && _lastKnownA != null) snapA = _lastKnownA;
                // Swapped in after persisting, so a fresh snapshot with zero gamma is used as is,
                // and one without it falls back to the last good one if any exists.
                if ((snapB == null || snapB.ZeroGamma == 0) && _lastKnownB != null) snapB = _lastKnownB;

                // Recomputed with the possibly substituted snapshots, so the card, fills and tint
                // match the levels drawn in this frame.
                ComputeState(snapA, snapB, _lastClose);

                var region = ChartInfo.PriceChartContainer.Region;

                // Layers are painted back to front: tint, zone fills, confluence bands and trail
                // dots go under the level lines, ladders and markers.
                DrawRegimeTint(context);
                DrawZoneFills(context, snapA);

                // Confluences (between sources)
                DrawConfluenceZones(context, snapA, snapB);

                DrawSessionTrailDots(context, region);

                // Level lines
                if (_expiryMode == ExpiryPeriod.ZENNETRACombined)
                {
                    // In combined mode only levels shared by two or more periods are drawn. Ticker
                    // B is drawn first so Ticker A's lines paint over it.
                    if (GetEnabledB() && _combinedB.Length > 0 && _ratio > 0)
                        DrawConfirmedLevels(context, FindPeriodConfluences(_combinedB, true), false);
                    // Ticker A needs a positive ratio only when ApplyRatioToSourceA is set;
                    // otherwise its raw prices are already on the chart's scale.
                    if (GetEnabledA() && _combinedA.Length > 0 && (_ratio > 0 || !ApplyRatioToSourceA))
                        DrawConfirmedLevels(context, FindPeriodConfluences(_combinedA, ApplyRatioToSourceA), true);
                }
                else
                {
                    // Single-period mode draws each ticker's full level set, B before A for the
                    // same overlap order.
                    if (GetEnabledB() && snapB != null && _ratio > 0)
                        DrawSourceBLevels(context, snapB);

                    if (GetEnabledA() && snapA != null && (_ratio > 0 || !ApplyRatioToSourceA))
                        DrawSourceALevels(context, snapA);
                }

                // Hot-strike markers use the fallback snapshot too, so they persist through
                // responses without zero gamma.
                if (snapA != null)
                    DrawMaxChangeLevels(context, snapA);

                // GEX ladder — Source A (always drawn if enabled)
                DrawGexLadder(context, region, snapA, applyRatio: ApplyRatioToSourceA, isSourceB: false);

                // GEX ladder — Source B (only when ratio computed)
                if (GetEnabledB() && snapB != null && _ratio > 0)
                    DrawGexLadder(context, region, snapB, applyRatio: true, isSourceB: true);

                // ZG prior dots (history of where Source A's ZG has been)
                if (snapA != null)
                    DrawZgPriorDots(context, region, snapA, applyRatio: ApplyRatioToSourceA);

                // Glyphs are drawn after the ladders and before the state card, so the card can
                // still cover them.
                if (snapA != null)
                    DrawSignalDots(context, snapA);

                // State block — always the last thing drawn so it's never covered by level lines
                // or labels.
                DrawStateBlock(context, snapA, snapB);
            }
            catch
            {
                // Suppress all exceptions — the chart can call OnRender before data is ready.
            }
        }

        // ── OnDispose ─────────────────────────────────────────────────────

        protected override void OnDispose()
        {
            // Cleared first so any setter call during or after disposal skips TryRecreateSources.
            _initialized = false;

            if (_sourceA != null)
            {
                _sourceA.OnDataUpdated -= OnSourceAUpdated;
                _sourceA.Dispose();
                _sourceA = null;
            }
            if (_sourceB != null)
            {
                _sourceB.OnDataUpdated -= OnSourceBUpdated;
                _sourceB.Dispose();
                _sourceB = null;
            }
            foreach (var src in _combinedA)
            {
                if (src != null)
                {
                    src.OnDataUpdated -= OnCombinedUpdated;
                    src.Dispose();
                }
            }
            _combinedA = [];
            foreach (var src in _combinedB)
            {
                if (src != null)
                {
                    src.OnDataUpdated -= OnCombinedUpdated;
                    src.Dispose();
                }
            }
            _combinedB = [];
        }

        /// <summary>
        /// Single mode returns _sourceA's snapshot; combined mode falls back to the 0DTE period at
        /// index 0. It returns null before the first response arrives.
        /// </summary>
        private GexSnapshot PrimarySnapshotA()
        {
            // For single-period mode, use _sourceA's snapshot
            // For combined mode, use first combined source's snapshot
            var snap = _sourceA?.CurrentSnapshot;
            // Also covers single mode where _sourceA exists but has no data yet: _combinedA is
            // empty then, so null is returned.
            if (snap == null && _combinedA.Length > 0)
                snap = _combinedA[0]?.CurrentSnapshot;
            return snap;
        }

        private GexSnapshot PrimarySnapshotB()
        {
            var snap = _sourceB?.CurrentSnapshot;
            if (snap == null && _combinedB.Length > 0)
                snap = _combinedB[0]?.CurrentSnapshot;
            return snap;
        }

        /// <summary>Direct event subscriber — redraws immediately on every new API response.</summary>
        private void OnSourceAUpdated(GexSnapshot _)
        {
            // Each source update recomputes the ratio before the redraw, so new spot values reach
            // the frame they trigger.
            UpdateRatio();
            RedrawChart();
        }

        private void OnSourceBUpdated(GexSnapshot _)
        {
            UpdateRatio();
            RedrawChart();
        }

        private void OnCombinedUpdated(GexSnapshot _)
        {
            UpdateRatio();
            RedrawChart();
        }

        /// <summary>
        /// With a B source present, the ratio is spotA / spotB. For example 18000 / 450 = 40, so a
        /// B level at 440 is drawn at 17600. The ratio is left unchanged whenever an input is
        /// missing or zero.
        /// </summary>
        private void UpdateRatio()
        {
            var snapA = _sourceA?.CurrentSnapshot ?? _combinedA.FirstOrDefault()?.CurrentSnapshot;
            GexSnapshot snapB = null;
            // Two-ticker mode is chosen by the existence of B sources, not by B data. Until B's
            // spot arrives, the chart-price branch is never used.
            if (_sourceB != null || _combinedB.Length > 0)
            {
                snapB = _sourceB?.CurrentSnapshot ?? _combinedB.FirstOrDefault()?.CurrentSnapshot;
                // Pattern matching on the nullable Spot skips the update when either spot is
                // missing. The spotB check prevents division by zero.
                if (snapA?.Spot is decimal spotA && snapB?.Spot is decimal spotB && spotB != 0)
                    _ratio = spotA / spotB;
            }
            else if (snapA?.Spot is decimal spotA && spotA > 0)
            {
                // Single source: scale levels to the chart's own last price.
                decimal chartPrice = GetChartLastPrice();
                // Single ticker: with a chart price of 18050 and spot 18000, the ratio is about
                // 1.002778, so every scaled level is nudged by the same proportion.
                if (chartPrice > 0) _ratio = chartPrice / spotA;
            }
        }

        /// <summary>Compute state for dashboard + alerts + GEX ladder.
        /// snapA/snapB passed in so we can persist last-known snapshots through empty-poll gaps.</summary>
        private void ComputeState(GexSnapshot snapA, GexSnapshot snapB, decimal spot)
        {
            // Both flags reset first, so a null snapshot A leaves the whole dashboard unpopulated,
            // including B.
            _hasStateA = _hasStateB = false;
            if (snapA == null) return;
            _hasStateA = true;
            ComputeSourceState(snapA, spot, isA: true,
                out _regimeLabelA, out _regimeColorA, out _dealerBehaviorA,
                out _wallLabelA, out _wallColorA, out _distToWallA, out _proximityPctA, out _divergenceA, out _volOiAgreeA,
                out _optionsLabelA, out _optionsColorA, out _aboveZgA);

            // B needs a positive ratio because its prices mean nothing on chart A's scale without
            // it. The out fields keep their old values when skipped, but _hasStateB stays false.
            if (snapB != null && _ratio > 0)
            {
                _hasStateB = true;
                ComputeSourceState(snapB, spot, isA: false,
                    out _regimeLabelB, out _regimeColorB, out _dealerBehaviorB,
                    out _wallLabelB, out _wallColorB, out _distToWallB, out _proximityPctB, out _divergenceB, out _volOiAgreeB,
                    out _optionsLabelB, out _optionsColorB, out _aboveZgB);
            }
        }

        /// <summary>
        /// Computes every dashboard field for one snapshot from spot, which is chart A's last
        /// close. Regime comes from SumGexVol, dealer wording from the nearest level, and wall
        /// proximity from the main call or put wall. The volume/OI agreement and option-skew band
        /// come from SumGexOi and DeltaRiskReversal.
        /// </summary>
        private void ComputeSourceState(GexSnapshot snap, decimal spot, bool isA,
            out string regimeLabel, out Color regimeColor, out string dealerBehavior,
            out string wallLabel, out Color wallColor, out decimal distToWall, out float proximityPct,
            out bool divergence, out bool volOiAgree,
            out string optionsLabel, out Color optionsColor, out bool aboveZg)
        {
            // Read raw fields
            var volSum = snap.SumGexVol ?? 0m;
            var oiSum = snap.SumGexOi ?? 0m;
            var drr = snap.DeltaRiskReversal ?? 0m;

            // Source A uses the ratio only when configured; Source B always does.
            bool useRatio = isA ? ApplyRatioToSourceA : true;

            decimal RatioFor(decimal rawPrice) => Conv(rawPrice, useRatio);

            decimal zg = RatioFor(snap.ZeroGamma);
            decimal posVol = snap.MajorPosVol;
            decimal negVol = snap.MajorNegVol;
            decimal posVolR = RatioFor(posVol);
            decimal negVolR = RatioFor(negVol);

            // Strict comparisons: a sum exactly equal to ±GexThreshold is TRANSITIONING.
            bool dampening = volSum > GexThreshold;
            bool amplifying = volSum < -GexThreshold;

            // Above/below ZG in chart-A space — proximity calculations use this
            decimal zgRefR = zg != 0 ? zg : (posVolR > 0 && negVolR > 0 ? (posVolR + negVolR) / 2 : spot);
            // Reference for the side test when zero gamma is 0: the midpoint of both walls if both
            // are positive, e.g. 18200 and 17800 give 18000. Otherwise it is spot itself, which
            // makes aboveZg false.
            aboveZg = spot > zgRefR;

            regimeLabel = dampening ? "DAMPENING"
                        : amplifying ? "AMPLIFYING"
                        : "TRANSITIONING";

            regimeColor = dampening ? DampeningColor
                        : amplifying ? AmplifyingColor
                        : TransitioningColor;

            // Dealer state — uses looser "between levels" range than wall-approach proximity
            decimal betweenThreshold = DealerBetweenLevelsRange > 0 ? DealerBetweenLevelsRange : ProximityRange;
            // The third element, the wall index, is discarded. distPts is spot minus level, so
            // positive means price sits above the nearest level.
            var (kind, distPts, _) = FindNearestKind(snap, useRatio, spot);
            // A snapshot with no levels returns decimal.MaxValue as distance, which always exceeds
            // the threshold and so lands in the between-levels branch.
            if (kind == NearWallKind.None || Math.Abs(distPts) > betweenThreshold)
            {
                // Between levels — use DRR sign for option-flow bias.
                if (drr > DrrWeakThreshold)       dealerBehavior = "BETWEEN LVL CALL";
                else if (drr < -DrrWeakThreshold) dealerBehavior = "BETWEEN LVL PUTS";
                else dealerBehavior = "BETWEEN LEVELS";
            }
            else if (!amplifying && !dampening)
            {
                // Near a wall but in neutral regime — gentle leaning
                dealerBehavior = distPts > 0 ? "NEUTRAL ABOVE" : "NEUTRAL BELOW";
            }
            else
            {
                // Near a wall in amplifying/dampening — full directional behavior
                bool aboveWall = distPts > 0;
                // Example: in DAMPENING with spot 25 points above the nearest level and a
                // threshold of 40, the text is SELLING STRENGTH. At 25 below it becomes BUYING
                // WEAKNESS.
                if      (dampening  &&  aboveWall) dealerBehavior = "SELLING STRENGTH";
                else if (dampening  && !aboveWall) dealerBehavior = "BUYING WEAKNESS";
                else if (amplifying &&  aboveWall) dealerBehavior = "BUYING STRENGTH";
                else                                dealerBehavior = "SELLING WEAKNESS";
            }

            // Proximity to active wall — chart-A space (labels + bar geometry)
            decimal activeWall = aboveZg ? posVolR : negVolR;
            // The suffix is empty in TRANSITIONING, and TrimEnd then removes the trailing space
            // from the wall label.
            string actionSuffix = dampening ? (aboveZg ? "· SELL" : "· BUY")
                                : amplifying ? (aboveZg ? "· BUY" : "· SELL")
                                : "";
            // The active wall follows the zero-gamma side: above uses MajorPosVol and the call
            // wording, below uses MajorNegVol and the put wording.
            wallLabel = aboveZg
                ? $"TO CALL WALL {actionSuffix}".TrimEnd()
                : $"TO PUT WALL {actionSuffix}".TrimEnd();
            wallColor = isA
                ? (aboveZg ? GetCallWallColorA(0) : GetPutWallColorA(0))
                : (aboveZg ? GetCallWallColorB(0) : GetPutWallColorB(0));

            // A missing wall yields distance ProximityRange and so 0% proximity. Price beyond the
            // wall gives a negative distance that Math.Max clamps to 0, which is full proximity.
            distToWall = activeWall == 0 ? ProximityRange : (aboveZg ? activeWall - spot : spot - activeWall);
            distToWall = Math.Max(0, distToWall);
            decimal denom = ProximityRange <= 0 ? 1 : ProximityRange;
            // Example: ProximityRange 80 and 60 points to the wall give 1 - 60/80 = 0.25.
            // Distances beyond 80 clamp to 0.
            proximityPct = (float)Math.Max(0m, Math.Min(1m, 1m - distToWall / denom));

            // Math.Sign treats zero as its own sign, so a zero sum only agrees with another zero
            // sum.
            volOiAgree = Math.Sign(volSum) == Math.Sign(oiSum);
            // The divergence thresholds use the int GexDivergenceThreshold, which is promoted to
            // decimal before halving, so 501 gives 250.5 rather than 250.
            divergence = !volOiAgree && Math.Abs(volSum) > GexDivergenceThreshold && Math.Abs(oiSum) > GexDivergenceThreshold / 2m;

            // Options-flow label band (calls vs puts bias from DRR)
            decimal weak   = DrrWeakThreshold;
            decimal strong = DrrStrongThreshold;
            // The bands are checked from strongest outward. With weak 0.05 and strong 0.20, a DRR
            // of 0.12 gives "^^ CALLS", 0.02 gives "^ CALLS" in the weak color, and exactly 0
            // gives "- NEUT".
            if      (drr >  strong) { optionsLabel = "^^^ CALLS"; optionsColor = BiasCallColor; }
            else if (drr >  weak)   { optionsLabel = "^^ CALLS";  optionsColor = BiasCallColor; }
            else if (drr >  0)      { optionsLabel = "^ CALLS";   optionsColor = OptionsWeakColor; }
            else if (drr < -strong) { optionsLabel = "vvv PUTS";  optionsColor = BiasPutColor; }
            else if (drr < -weak)   { optionsLabel = "vv PUTS";   optionsColor = BiasPutColor; }
            else if (drr <  0)      { optionsLabel = "v PUTS";    optionsColor = OptionsWeakColor; }
            else                     { optionsLabel = "- NEUT";    optionsColor = BiasNeutralColor; }
        }

        /// <summary>
        /// Only None is compared elsewhere; the other values record which kind of level was
        /// nearest.
        /// </summary>
        private enum NearWallKind { None, ZeroGamma, CallWall, PutWall }

        /// <summary>
        /// Returns the nearest of zero gamma and up to five walls per side as (kind, spot minus
        /// level, index). When spot resolves to 0 or nothing qualifies, it returns (None,
        /// decimal.MaxValue, 0).
        /// </summary>
        private (NearWallKind kind, decimal distance, int index) FindNearestKind(GexSnapshot snap, bool applyRatio, decimal spotOverride = 0)
        {
            // A nonzero override wins; ComputeSourceState passes the chart's last close, so the
            // snapshot's own Spot is read only when that close is 0.
            decimal spot = spotOverride != 0 ? spotOverride : Conv(snap.Spot ?? 0, applyRatio);
            if (spot == 0) return (NearWallKind.None, decimal.MaxValue, 0);

            decimal bestAbs = decimal.MaxValue;
            decimal bestDist = decimal.MaxValue;
            NearWallKind bestKind = NearWallKind.None;
            int bestIdx = 0;

            void TryW(NearWallKind k, decimal raw, int idx)
            {
                if (raw == 0) return;
                decimal p = Conv(raw, applyRatio);
                decimal d = Math.Abs(p - spot);
                // Strict less-than keeps the first candidate on ties, so zero gamma beats walls
                // and call walls beat equally distant put walls.
                if (d < bestAbs)
                {
                    bestAbs = d;
                    bestKind = k;
                    // The sign is kept in bestDist while bestAbs drives the comparison, so callers
                    // learn both the distance and which side the level is on.
                    bestDist = spot - p;
                    bestIdx = idx;
                }
            }

            // This cap of five walls per side is fixed and does not follow MaxMajorLevels.
            if (snap.Zero is { } z && z != 0) TryW(NearWallKind.ZeroGamma, z, 0);
            if (snap.MajorPos != null) for (int i = 0; i < Math.Min(5, snap.MajorPos.Length); i++) TryW(NearWallKind.CallWall, snap.MajorPos[i], i);
            if (snap.MajorNeg != null) for (int i = 0; i < Math.Min(5, snap.MajorNeg.Length); i++) TryW(NearWallKind.PutWall, snap.MajorNeg[i], i);

            return (bestKind, bestDist, bestIdx);
        }

        // ── Helpers ───────────────────────────────────────────────────────

        private IReadOnlyList<GexLevel> BuildLevels(GexSnapshot snap, bool applyRatio, string prefix = "")
        {
            // Builds zero gamma, then up to MaxMajorLevels call and put walls, converted to chart
            // prices. Zero entries in the wall arrays are still added as levels here.
            var levels = new List<GexLevel>();
            string p = string.IsNullOrEmpty(prefix) ? "" : prefix;

            // GexLevel stores the tier index, so confluence labels and colors can name the M-level
            // of each side.
            if (snap.Zero is { } z && z != 0)
                levels.Add(new GexLevel(Conv(z, applyRatio), p, 0, isZero: true, isCall: false));

            if (snap.MajorPos != null)
            {
                int n = Math.Min(MaxMajorLevels, snap.MajorPos.Length);
                for (int i = 0; i < n; i++)
                    levels.Add(new GexLevel(Conv(snap.MajorPos[i], applyRatio), p, i, isZero: false, isCall: true));
            }

            if (snap.MajorNeg != null)
            {
                int n = Math.Min(MaxMajorLevels, snap.MajorNeg.Length);
                for (int i = 0; i < n; i++)
                    levels.Add(new GexLevel(Conv(snap.MajorNeg[i], applyRatio), p, i, isZero: false, isCall: false));
            }

            return levels;
        }

        /// <summary>Conversion helper: applies the ratio when requested and set.</summary>
        private decimal Conv(decimal price, bool applyRatio)
        {
            // Returns the price unchanged when conversion is not requested or the ratio has not
            // been established, so callers never multiply by zero.
            return !applyRatio || _ratio <= 0 ? price : price * _ratio;
        }

        /// <summary>Find pairs of strikes within confluence tolerance.</summary>
        private List<(GexLevel a, GexLevel b)> FindConfluences(IReadOnlyList<GexLevel> levA, IReadOnlyList<GexLevel> levB)
        {
            // Pairs every A level with every B level within tolerance, so one A level near two B
            // levels gives two overlapping bands.
            var confluences = new List<(GexLevel, GexLevel)>();
            // Tolerance 0 or less returns an empty list, which disables cross-source bands
            // entirely.
            if (ConfluenceTolerance <= 0)
                return confluences;

            // Each pair is tested independently, with no merging: A levels 18000 and 18010 against
            // B at 18005 with tolerance 10 yield two pairs.
            foreach (var la in levA)
            foreach (var lb in levB)
            {
                if (Math.Abs(la.Price - lb.Price) <= ConfluenceTolerance)
                    confluences.Add((la, lb));
            }
            return confluences;
        }

        /// <summary>Cross-period confluence detector for combined mode.
        /// Groups same-type walls from different expiry periods that are within tolerance.</summary>
        private List<GexLevel> FindPeriodConfluences(GexSource[] sources, bool applyRatio)
        {
            // Groups walls of one ticker that sit at about the same price in different expiry
            // periods. Each group becomes one averaged level labelled with the periods that
            // contain it.
            var results = new List<GexLevel>();
            // The tolerance never drops below 0.5 points, so in combined mode identical strikes
            // still group when ConfluenceTolerance is 0.
            decimal tol = Math.Max(ConfluenceTolerance, 0.5m);

            // Collect all walls: (chartPrice, type, srcIdx, idx)
            var all = new List<(decimal price, int type, int src, int idx)>(); // type: 0=zero, 1=call, -1=put
            // The index si doubles as the period index, which works because the sources array is
            // built from _allPeriods in order.
            for (var si = 0; si < sources.Length; si++)
            {
                var snap = sources[si]?.CurrentSnapshot;
                if (snap == null) continue;

                if (snap.Zero is { } z && z != 0)
                    all.Add((Conv(z, applyRatio), 0, si, 0));
                if (snap.MajorPos != null)
                    for (var i = 0; i < Math.Min(MaxMajorLevels, snap.MajorPos.Length); i++)
                        all.Add((Conv(snap.MajorPos[i], applyRatio), 1, si, i));
                if (snap.MajorNeg != null)
                    for (var i = 0; i < Math.Min(MaxMajorLevels, snap.MajorNeg.Length); i++)
                        all.Add((Conv(snap.MajorNeg[i], applyRatio), -1, si, i));
            }

            // Group same-type walls from different sources within tolerance
            var used = new bool[all.Count];
            // Greedy grouping: each unused entry anchors a group, and later entries are compared
            // with the anchor only, not with other members.
            for (var i = 0; i < all.Count; i++)
            {
                if (used[i]) continue;
                var (p1, t1, s1, x1) = all[i];
                var group = new List<int> { i };

                // A member already claimed by an earlier group is not skipped here, but entries
                // claimed earlier cannot anchor a new group because of the used check.
                for (var j = i + 1; j < all.Count; j++)
                {
                    var (p2, t2, s2, _) = all[j];
                    // Type codes: 0 is zero gamma, 1 a call wall, -1 a put wall. Entries from the
                    // same period never group with each other through the anchor.
                    if (t1 != t2 || s1 == s2) continue; // must be same type, different source
                    if (Math.Abs(p1 - p2) <= tol) group.Add(j);
                }

                // Singletons are dropped, so levels present in only one period are not drawn in
                // combined mode.
                if (group.Count >= 2)
                {
                    foreach (var gi in group) used[gi] = true;
                    // Example: NXT call 18000 and FULL call 18000.4 average to 18000.2. The bits
                    // then mark periods 1 and 2, giving the text NXT+FULL.
                    var avgP = group.Sum(gi => all[gi].price) / group.Count;
                    // Sized from _periodLabels, which matches the three combined sources, so
                    // bits[src] stays in range.
                    var bits = new bool[_periodLabels.Length];
                    foreach (var gi in group) bits[all[gi].src] = true;
                    var periodStr = "";
                    for (int pi = 0; pi < _periodLabels.Length; pi++)
                        if (bits[pi]) { if (periodStr.Length > 0) periodStr += "+"; periodStr += _periodLabels[pi]; }

                    bool isZ = t1 == 0;
                    bool isCall = t1 == 1;
                    // The index shown is the anchor's index plus one, so the label names the
                    // anchor's tier even when members differ.
                    string label = isZ ? "ZERO" : isCall ? $"CALL+{x1+1}" : $"PUT-{x1+1}";
                    results.Add(new GexLevel(avgP, $"✦ {periodStr} {label}", x1, isZ, isCall));
                }
            }

            return results;
        }

        /// <summary>
        /// Converts a price to a Y pixel and reports whether it falls within the price region plus
        /// a 2-pixel margin. y is still set when false is returned.
        /// </summary>
        private bool PriceToY(decimal price, out int y)
        {
            y = ChartInfo.GetYByPrice(price);

            // Hard-clip to the price chart region so labels/lines don't bleed into the
            // indicator panels below.
            var region = ChartInfo.PriceChartContainer.Region;
            // The 2-pixel margin keeps levels lying exactly on the region edge visible.
            return y >= region.Top - 2 && y <= region.Bottom + 2;
        }

        /// <summary>
        /// Clamps the alpha into 0..255, so computed alphas that overflow or go negative still
        /// produce a valid color.
        /// </summary>
        private static Color WithAlpha(Color c, int a) => Color.FromArgb(Math.Max(0, Math.Min(255, a)), c.R, c.G, c.B);
        /// <summary>
        /// Maps a 0..1 fraction to an alpha, e.g. 0.5 becomes 128 after rounding.
        /// </summary>
        private static Color WithAlphaF(Color c, float f) => WithAlpha(c, (int)Math.Round(f * 255f));

        /// <summary>Default alpha for tier 0,1,2,3,4. Tighter near ZG, fainter outward.</summary>
        private static float TierAlphaFactor(int idx) => idx switch { 0 => 1.0f, 1 => 0.75f, 2 => 0.60f, 3 => 0.45f, _ => 0.35f };

        /// <summary>
        /// Moves a label upward until it is at least the spacing away from every label already
        /// placed this frame, then records the final slot.
        /// </summary>
        private int ClaimLabelY(int natural, int fontH)
        {
            int spacing = Math.Max(fontH + 1, 13); // min 13px gap between adjacent labels
            int y = natural;
            bool moved = true;
            // Moving only upward means each pass lowers y. Example: natural 100 with a reservation
            // at 95 and spacing 13 moves to 82. Any reservation within 13 of 82 triggers another
            // pass.
            while (moved)
            {
                moved = false;
                foreach (int used in _reservedLabelYs)
                    if (Math.Abs(used - y) < spacing) { y = used - spacing; moved = true; }
            }
            // The unclamped slot is recorded; DrawLevelLine clamps its drawing position to the
            // region top separately.
            _reservedLabelYs.Add(y);
            return y;
        }

        /// <summary>Signed GEX value, in K above one thousand.</summary>
        private static string FormatGex(decimal val)
        {
            // Zero gets a plus sign. Values under 1000 print whole: -850 gives "-850", while
            // 1234.5 gives "+1.2K".
            string sign = val >= 0 ? "+" : "-";
            decimal abs = Math.Abs(val);
            if (abs < 1000)
                return $"{sign}{abs:F0}";
            return $"{sign}{abs / 1000m:F1}K";
        }

        /// <summary>
        /// Rebuilds the label, axis and glyph fonts together when the size or family differs from
        /// the cached values; otherwise the cached objects are returned.
        /// </summary>
        private RenderFont LabelFont()
        {
            if (_labelFont == null || _labelFontSize != LabelFontSize || _labelFontFam != LabelFontFamily)
            {
                // A blank family becomes Arial. The cache stores the substituted name, which is
                // then what the next call compares against LabelFontFamily.
                _labelFontFam = string.IsNullOrWhiteSpace(LabelFontFamily) ? "Arial" : LabelFontFamily;
                _labelFontSize = LabelFontSize;
                _labelFont = new RenderFont(_labelFontFam, _labelFontSize);
                _axisFont = new RenderFont(_labelFontFam, 8f);
                _glyphFont = new RenderFont(_labelFontFam, Math.Max(8, SignalDotSize));
            }
            return _labelFont;
        }

        /// <summary>
        /// Calls LabelFont first so the axis font exists and matches the current family before it
        /// is returned.
        /// </summary>
        private RenderFont AxisFont()
        {
            LabelFont();
            return _axisFont;
        }

        private RenderFont GlyphFont()
        {
            LabelFont();
            return _glyphFont;
        }

        /// <summary>
        /// Builds the four Consolas fonts together, keyed on font size and dealer offset. Regime,
        /// small and tiny sizes derive from the body size with floors of 8, 7 and 6.
        /// </summary>
        private RenderFont SbFont()
        {
            if (_sbFont == null || _sbFontSize != StateBlockFontSize || _sbDlrOffset != StateBlockDealerFontOffset)
            {
                _sbFontSize = StateBlockFontSize;
                _sbDlrOffset = StateBlockDealerFontOffset;
                _sbFont = new RenderFont("Consolas", StateBlockFontSize);
                _sbRegimeFont = new RenderFont("Consolas", Math.Max(8, StateBlockFontSize + 1));
                _sbSmallFont = new RenderFont("Consolas", Math.Max(7, StateBlockFontSize - 2));
                // Example: size 11 and offset -3 give a tiny font of 8. Size 8 and offset -6 would
                // give 2, which the floor raises to 6.
                _sbTinyFont = new RenderFont("Consolas", Math.Max(6, StateBlockFontSize + StateBlockDealerFontOffset));
            }
            return _sbFont;
        }

        private RenderFont SbRegimeFont()
        {
            SbFont();
            return _sbRegimeFont;
        }

        private RenderFont SbSmallFont()
        {
            SbFont();
            return _sbSmallFont;
        }

        private RenderFont SbTinyFont()
        {
            SbFont();
            return _sbTinyFont;
        }

        /// <summary>
        /// Created on first use and reused. NoWrap with ellipsis trimming shortens text that
        /// overflows its rectangle instead of wrapping it.
        /// </summary>
        private RenderStringFormat SfLeft() => _sfLeft ??= new RenderStringFormat
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
            Trimming = StringTrimming.EllipsisCharacter
        };

        private RenderStringFormat SfRight() => _sfRight ??= new RenderStringFormat
        {
            Alignment = StringAlignment.Far,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
            Trimming = StringTrimming.EllipsisCharacter
        };

        private RenderStringFormat SfCenter() => _sfCenter ??= new RenderStringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
            Trimming = StringTrimming.EllipsisCharacter
        };

        /// <summary>Format label: "PREFIX    PRICE    (tag)" with consistent internal spacing.</summary>
        private static string FormatLevelLabel(string prefix, decimal price, string tag)
        {
            // Rounds to a whole number for display: 18000.4 prints "18000" and 18000.6 prints
            // "18001".
            string priceStr = price.ToString("F0");
            string head = string.IsNullOrEmpty(prefix) ? priceStr : prefix + "   " + priceStr;
            if (string.IsNullOrEmpty(tag)) return head;
            // Tag already in parens — no dash needed
            if (tag.Length > 0 && tag[0] == '(') return head + "   " + tag;
            // Example: prefix "NQ", price 18000 and tag "ZG" give "NQ   18000   —   ZG". A tag
            // starting with "(" joins with spaces only.
            return head + "   —   " + tag;
        }

        /// <summary>
        /// Draws one horizontal level across the price region, optionally with a collision-avoided
        /// text label and an axis price tag. Levels outside the region return before anything is
        /// drawn.
        /// </summary>
        private void DrawLevelLine(RenderContext ctx, decimal price, string sourcePrefix,
            string levelTag, Color lineColor, int lineAlpha, int lineWidth, bool isDashed, bool showLabel, Color labelColor)
        {
            // Off-screen levels draw nothing, including no label, so they never reserve label
            // slots.
            if (!PriceToY(price, out var y))
                return;

            var region = ChartInfo.PriceChartContainer.Region;

            // Three switches must all allow the label, and an empty tag suppresses it even when
            // labels are on.
            if (showLabel && ShowLevelLabels && !string.IsNullOrEmpty(levelTag))
            {
                string fullLabel = FormatLevelLabel(ShowSourcePrefix && !string.IsNullOrEmpty(sourcePrefix) ? sourcePrefix : "", price, levelTag);
                var lblFont = LabelFont();
                var textSize = ctx.MeasureString(fullLabel, lblFont);

                int textH = textSize.Height;
                // The natural position puts the label's bottom LabelOffsetAboveLine pixels above
                // the line. A label bumped above the region top is then pinned 2 pixels below it.
                int labelY = y - LabelOffsetAboveLine - textH;
                // Collision avoidance: bump the label if a neighbor already occupies the natural slot
                labelY = Math.Max(region.Top + 2, ClaimLabelY(labelY, textH));
                // Right anchoring measures the full label text so its right edge sits
                // LabelRightMargin pixels inside the region.
                int labelX = LabelPosition == LabelAnchor.Right
                    ? region.Right - textSize.Width - LabelRightMargin
                    : region.Left + 5;

                ctx.DrawString(fullLabel, lblFont, labelColor, labelX, labelY);
            }

            // Axis price tag — uses configurable position so it doesn't collide with the
            // level text label.
            if (ShowAxisPriceLabels)
            {
                string pt = price.ToString("F0");
                var ptFont = AxisFont();
                var textSize = ctx.MeasureString(pt, ptFont);
                // Center uses integer division, so an odd leftover pixel shifts the tag one pixel
                // left.
                int tagX = AxisPriceTagPosition switch
                {
                    PriceTagPosition.Left   => region.Left + 2,
                    PriceTagPosition.Center => region.Left + (region.Width - textSize.Width) / 2,
                    _                        => region.Right - textSize.Width - 4,   // Right (default)
                };
                // The tag alpha is 80% of the line alpha in integer math, e.g. 230 becomes 184,
                // and it sits 2 pixels below the line.
                ctx.DrawString(pt, ptFont, WithAlpha(labelColor, lineAlpha * 80 / 100), tagX, y + 2);
            }

            // Line widths of 0 or less are raised to 1 pixel.
            var pen = new Pen(WithAlpha(lineColor, lineAlpha), Math.Max(1, lineWidth));
            if (!isDashed)
            {
                ctx.DrawLine(pen, region.Left, y, region.Right, y);
            }
            else
            {
                // Dashes are 4 pixels on and 5 off, repeating every 9 pixels. The last dash is
                // trimmed at the region's right edge.
                const int dashLen = 4;
                const int dashGap = 5;
                for (int x = region.Left; x < region.Right; x += dashLen + dashGap)
                {
                    int xEnd = Math.Min(x + dashLen, region.Right);
                    ctx.DrawLine(pen, x, y, xEnd, y);
                }
            }
        }

        /// <summary>Faint full-width tint by regime.</summary>
        private void DrawRegimeTint(RenderContext ctx)
        {
            if (!ShowRegimeTint || !_hasStateA)
                return;
            // Any label other than the two named regimes, including the initial empty string, uses
            // the transition tint. _hasStateA is checked above, so that case arises only before
            // state exists.
            var tint = _regimeLabelA switch
            {
                "DAMPENING" => RegimeTintDampening,
                "AMPLIFYING" => RegimeTintAmplifying,
                _ => RegimeTintTransition
            };
            var region = ChartInfo.PriceChartContainer.Region;
            ctx.FillRectangle(WithAlpha(tint, RegimeTintOpacity), region);
        }


        /// <summary>Faint horizontal bands between ZG and the major walls in chart A space.</summary>
        private void DrawZoneFills(RenderContext ctx, GexSnapshot snapA)
        {
            if (!ShowZoneFills || snapA == null)
                return;
            if (!_hasStateA)
                return;   // regime not yet computed — skip rather than draw wrong colours

            // Both checks are on raw values before conversion, so a missing zero gamma or wall
            // skips the fills entirely rather than drawing a band to price 0.
            if (snapA.ZeroGamma == 0) return;   // no ZG = no zone

            // The same conversion as the A level lines keeps the fills aligned with them.
            bool applyA = ApplyRatioToSourceA;
            decimal zg = Conv(snapA.ZeroGamma, applyA);
            decimal pos = Conv(snapA.MajorPosVol, applyA);
            decimal neg = Conv(snapA.MajorNegVol, applyA);
            if (pos == 0 || neg == 0) return;   // no walls = no zone

            var region = ChartInfo.PriceChartContainer.Region;
            // Y values are not clipped by PriceToY here; each band is clamped to the region below,
            // so a wall off-screen still fills up to the edge.
            int yZG = ChartInfo.GetYByPrice(zg);
            int yPos = ChartInfo.GetYByPrice(pos);
            int yNeg = ChartInfo.GetYByPrice(neg);

            float baseA = ZoneFillBaseOpacity;
            float boost = ZoneFillProximityBoost;
            // Fill strength reflects proximity on the side of ZG where price currently is;
            // the other side stays mostly background.
            bool onCallSide = _aboveZgA;
            // Only the side of zero gamma that price is on reacts to proximity; the other side
            // stays at 35% of base.
            float callSideAlpha = onCallSide
                ? baseA + _proximityPctA * boost
                : baseA * 0.35f;
            float putSideAlpha = !onCallSide
                ? baseA + _proximityPctA * boost
                : baseA * 0.35f;
            // When AMPLIFYING, weaken both fills
            if (_regimeLabelA == "AMPLIFYING")
            {
                callSideAlpha *= 0.25f;
                putSideAlpha *= 0.25f;
            }

            // Green fill between ZG and the put wall
            int gT = Math.Min(yZG, yNeg);
            int gB = Math.Max(yZG, yNeg);
            // Clamping before the height check means a band lying entirely outside the region ends
            // with zero or negative height and is skipped.
            gT = Math.Max(gT, region.Top);
            gB = Math.Min(gB, region.Bottom);
            if (gB > gT)
                ctx.FillRectangle(WithAlpha(ZoneFillGreenColor, (int)putSideAlpha), new Rectangle(region.Left, gT, region.Width, gB - gT));

            // Red fill between the call wall and ZG
            int rT = Math.Min(yPos, yZG);
            int rB = Math.Max(yPos, yZG);
            rT = Math.Max(rT, region.Top);
            rB = Math.Min(rB, region.Bottom);
            if (rB > rT)
                ctx.FillRectangle(WithAlpha(ZoneFillRedColor, (int)callSideAlpha), new Rectangle(region.Left, rT, region.Width, rB - rT));
        }

        /// <summary>Highlight price ranges where Source A and Source B levels cluster.</summary>
        private void DrawConfluenceZones(RenderContext ctx, GexSnapshot snapA, GexSnapshot snapB)
        {
            if (!ShowConfluenceZones || snapA == null || snapB == null)
                return;
            if (!GetEnabledB() || _ratio <= 0)
                return;

            // Both level sets come from the snapshots being drawn, with A scaled only when
            // configured and B always scaled, so the comparison happens in chart prices.
            var levA = BuildLevels(snapA, ApplyRatioToSourceA, TickerShort(TickerA));
            var levB = BuildLevels(snapB, applyRatio: true, TickerShort(TickerB));

            var pairs = FindConfluences(levA, levB);
            if (pairs.Count == 0)
                return;

            var region = ChartInfo.PriceChartContainer.Region;

            string tA = TickerShort(TickerA);
            string tB = TickerShort(TickerB);
            foreach (var (a, b) in pairs)
            {
                decimal top = Math.Max(a.Price, b.Price);
                decimal bot = Math.Min(a.Price, b.Price);
                // A band is drawn when at least one end is visible; the other end is clamped to
                // the region.
                bool topInView = PriceToY(top, out int yTop);
                bool botInView = PriceToY(bot, out int yBot);
                if (!topInView && !botInView) continue;

                // Sorting the two Y values keeps the rectangle valid whichever level is higher on
                // screen.
                int yT = Math.Max(Math.Min(yTop, yBot), region.Top);
                int yB = Math.Min(Math.Max(yTop, yBot), region.Bottom);
                // Pairs at almost the same price would give a band under 1 pixel, so it is widened
                // to 2 pixels around the shared line.
                if (yB - yT < 1) { yT -= 1; yB += 1; }
                if (yB <= yT) continue;

                ctx.FillRectangle(ConfluenceZoneColor, new Rectangle(region.Left, yT, region.Width, yB - yT));

                // Rounded whole prices are shown, lower bound first, e.g. "17998–18003".
                string label = $"✦  {tA} ∩ {tB}   {bot:F0}–{top:F0}";
                var textSize = ctx.MeasureString(label, LabelFont());
                int labelY = (yT + yB) / 2 - (int)(textSize.Height / 2f);
                // Fixed at two thirds of the region width, left of the default ladder origin at
                // 88%.
                int labelX = region.Left + (region.Width * 2 / 3);
                ctx.DrawString(label, LabelFont(), ConfluenceLabelColor, labelX, labelY);
            }
        }

        /// <summary>
        /// Draws B's zero gamma and up to MaxMajorLevels walls per side, always through the ratio.
        /// The first wall on each side is solid at double alpha, and outer tiers are dashed and
        /// fainter.
        /// </summary>
        private void DrawSourceBLevels(RenderContext ctx, GexSnapshot snap)
        {
            if (!GetEnabledB() || _ratio <= 0)
                return;

            string pfx = TickerShort(TickerB);

            int baseAlpha = SourceBAlpha;
            int lw = SourceBLineWidth;

            if (snap.Zero is { } z && z != 0)
            {
                decimal p = Conv(z, applyRatio: true);
                int alpha = (int)(baseAlpha * TierAlphaFactor(0));
                DrawLevelLine(ctx, p, pfx, "ZG", GetZeroColorB(), alpha, lw, isDashed: true, showLabel: true, LabelColorB);
            }

            int n = MaxMajorLevels;
            if (snap.MajorPos != null)
            {
                for (int i = 0; i < Math.Min(n, snap.MajorPos.Length); i++)
                {
                    decimal p = Conv(snap.MajorPos[i], applyRatio: true);
                    // Only M1 is solid for Source B; every deeper tier is dashed.
                    bool dash = i > 0;
                    // Example with SourceBAlpha 90: M1 gets min(255, 180) = 180 and M3 gets
                    // (int)(90 × 0.60) = 54.
                    int alpha = i == 0 ? Math.Min(255, (int)(baseAlpha * 2.0f)) : (int)(baseAlpha * TierAlphaFactor(i));
                    DrawLevelLine(ctx, p, pfx, $"CALL M{i + 1}", GetCallWallColorB(i), alpha, lw, dash, showLabel: true, LabelColorB);
                }
            }
            if (snap.MajorNeg != null)
            {
                for (int i = 0; i < Math.Min(n, snap.MajorNeg.Length); i++)
                {
                    decimal p = Conv(snap.MajorNeg[i], applyRatio: true);
                    bool dash = i > 0;
                    int alpha = i == 0 ? Math.Min(255, (int)(baseAlpha * 2.0f)) : (int)(baseAlpha * TierAlphaFactor(i));
                    DrawLevelLine(ctx, p, pfx, $"PUT M{i + 1}", GetPutWallColorB(i), alpha, lw, dash, showLabel: true, LabelColorB);
                }
            }
        }

        /// <summary>Wall visuals encode GEX magnitude (alpha, thickness, dot marker), proximity
        /// of the active wall, and whether the wall is building (solid) or weak (dashed).</summary>
        private LevelVisuals ComputeWallVisuals(GexSnapshot snap, decimal rawPrice, int idx, bool isCall,
                                                bool isActive, bool amplify, bool dampen)
        {
            // GEX magnitude relative to the strongest strike in this snapshot.
            decimal sideGex = snap.GetGexAtStrike(rawPrice, 2m);
            // Strength is relative to the snapshot's strongest strike. GetGexAtStrike receives the
            // raw, unscaled price, and 2m is passed through unchanged.
            decimal maxGex = snap.GetMaxStrikeGex();
            // With no positive maximum the relative strength is 0, so the wall is drawn at its
            // minimum strength.
            float rel = maxGex > 0 ? Math.Min(1f, (float)(sideGex / maxGex)) : 0f;

            // A wall at or above the building threshold is drawn solid; weaker walls are dashed.
            bool hasGex = sideGex > 0;
            // With threshold 20, rel 0.25 builds (solid, filled dot) and rel 0.15 does not
            // (dashed, hollow dot).
            bool building = hasGex && rel >= BuildingThreshold / 100f;
            float tier = TierAlphaFactor(idx);

            bool isPrimary = idx == 0;
            // Only M1 reacts to regime and proximity. An active M1 at proximity 0.5 starts from
            // 0.45 + 0.175 = 0.625, while every deeper tier starts from 0.4.
            float baseAlpha = isPrimary
                ? (amplify ? 0.3f : isActive ? 0.45f + _proximityPctA * 0.35f : 0.35f)
                : 0.4f;
            // Example: baseAlpha 0.625 and rel 0.5 give min(1, 0.375 + 0.2 + 0.1) = 0.675, times
            // 255 and tier 1.0, which is 172. The same inputs at tier 2 (factor 0.6) give 103.
            int alpha = (int)(Math.Min(1f, baseAlpha * 0.6f + rel * 0.4f + 0.1f) * 255f * tier);

            // Thickness: primary level grows with GEX; secondary levels stay thin.
            int lWidth = isPrimary
                ? Math.Max(SourceALineWidth, SourceALineWidth + (int)(rel * 1.5f))
                : Math.Max(1, (int)(0.7f + rel * 1.0f));
            // Width grows by one near the active wall but never above 5 pixels. A primary width
            // set above 5 by itself is not reduced.
            if (isActive && _proximityPctA > 0.65f) lWidth = Math.Min(lWidth + 1, 5);   // hard cap 5px

            // With GEX data, dashing marks a weak wall. Without it, dashing is used only in the
            // AMPLIFYING regime.
            bool dash = hasGex ? !building : amplify;
            string dot = hasGex ? (building ? " ●" : " ○") : "";
            string mTag = isCall ? $"CALL M{idx + 1}" : $"PUT M{idx + 1}";
            string label = mTag + dot;
            // Compact and full labels are currently built from the same text, so CompactLabels
            // changes nothing visible.
            string compact = mTag + dot;

            return new LevelVisuals
            {
                Alpha = alpha,
                Width = lWidth,
                IsDashed = dash,
                Label = label,
                LabelCompact = compact,
                LabelColor = LabelColorA,
            };
        }

        /// <summary>Draws Source A walls (up to MaxMajorLevels per side) and zero gamma.
        /// Color = call/put wall role; alpha/width/dash = level strength.</summary>
        private void DrawSourceALevels(RenderContext ctx, GexSnapshot snap)
        {
            // Draws Source A's proximity band, walls and zero gamma. Puts come first, then zero
            // gamma, then calls, so calls paint over the others where lines coincide.
            if (!GetEnabledA())
                return;

            // The regime flags come from the state computed this frame, so the visuals follow the
            // snapshot in use after fallback.
            bool applyA = ApplyRatioToSourceA;
            bool amplify = _regimeLabelA == "AMPLIFYING";
            bool dampen = _regimeLabelA == "DAMPENING";
            string pfx = TickerShort(TickerA);

            // Active-wall proximity band — drawn before the level lines.
            if (_proximityPctA > 0.45f && !amplify && _hasStateA)
            {
                // Uses the same active-wall choice as ComputeSourceState: above zero gamma the
                // main call wall, below it the main put wall.
                decimal activeWall = _aboveZgA ? Conv(snap.MajorPosVol, applyA) : Conv(snap.MajorNegVol, applyA);
                if (activeWall != 0 && PriceToY(activeWall, out var yA))
                {
                    var region = ChartInfo.PriceChartContainer.Region;
                    // Subtle faint band around the active wall line
                    int alpha = (int)((_proximityPctA - 0.45f) * 0.15f * 255);
                    ctx.FillRectangle(WithAlpha(_wallColorA, alpha),
                        new Rectangle(region.Left, yA - 10, region.Width, 20));
                }
            }

            // Put walls DRAWN FIRST so they are OVERPAINTED by call walls where they overlap.
            if (snap.MajorNeg != null)
            {
                int nN = Math.Min(MaxMajorLevels, snap.MajorNeg.Length);
                // Puts are drawn from the outermost tier inward, so M1's label claims its slot
                // last and is bumped when it collides with a deeper put's label.
                for (int i = nN - 1; i >= 0; i--)
                    DrawWall(snap.MajorNeg[i], i, isCall: false);
            }

            if (snap.Zero is { } z && z != 0)
            {
                decimal p = Conv(z, applyA);
                // Zero gamma is always dashed. Its alpha drops from 230 to 150 in the AMPLIFYING
                // regime.
                DrawLevelLine(ctx, p, pfx, "ZG", GetZeroColorA(),
                    amplify ? 150 : 230, Math.Max(1, ZeroGammaWidthA),
                    isDashed: true, showLabel: true, LabelColorA);
            }

            if (snap.MajorPos != null)
            {
                int n = Math.Min(MaxMajorLevels, snap.MajorPos.Length);
                for (int i = 0; i < n; i++)
                    DrawWall(snap.MajorPos[i], i, isCall: true);
            }

            // Local helper that captures the snapshot and regime flags. A zero raw price is
            // skipped so empty array slots draw no line at price 0.
            void DrawWall(decimal rawPrice, int idx, bool isCall)
            {
                if (rawPrice == 0) return;
                decimal p = Conv(rawPrice, applyA);
                // A wall is active when it is on the same side as price: call walls above zero
                // gamma, put walls below it.
                bool isActive = (_aboveZgA && isCall) || (!_aboveZgA && !isCall);
                var v = ComputeWallVisuals(snap, rawPrice, idx, isCall, isActive, amplify, dampen);
                var color = isCall ? GetCallWallColorA(idx) : GetPutWallColorA(idx);
                string labelToUse = CompactLabels ? v.LabelCompact : v.Label;
                DrawLevelLine(ctx, p, pfx, labelToUse, color, v.Alpha, v.Width, v.IsDashed,
                    showLabel: true, LabelColorA);
            }
        }

        /// <summary>
        /// Draws the grouped levels from FindPeriodConfluences as solid, high-alpha lines at least
        /// 2 pixels wide. Each tag gets a CONF suffix on top of the ✦ period prefix.
        /// </summary>
        private void DrawConfirmedLevels(RenderContext ctx, List<GexLevel> levels, bool isA)
        {
            foreach (var lv in levels)
            {
                var color = isA
                    ? (lv.IsZero ? GetZeroColorA() : lv.IsCall ? GetCallWallColorA(lv.Index) : GetPutWallColorA(lv.Index))
                    : (lv.IsZero ? GetZeroColorB() : lv.IsCall ? GetCallWallColorB(lv.Index) : GetPutWallColorB(lv.Index));
                string pfx = isA ? TickerShort(TickerA) : TickerShort(TickerB);

                // The prefix passed to DrawLevelLine is the ticker, but FormatLevelLabel receives
                // only the tag, so the period list stored in the level's own prefix does not
                // appear here.
                string tag = (lv.IsZero ? "ZG" : lv.IsCall ? $"CALL M{lv.Index + 1}" : $"PUT M{lv.Index + 1}") + "  CONF";
                DrawLevelLine(ctx, lv.Price, pfx, tag, color,
                    lineAlpha: 235, lineWidth: Math.Max(2, SourceALineWidth + 1), isDashed: false, showLabel: true,
                    labelColor: isA ? LabelColorA : LabelColorB);
            }
        }

        /// <summary>Orange markers for where the GEX magnitude shifted most recently (1m / 5m windows).</summary>
        private void DrawMaxChangeLevels(RenderContext ctx, GexSnapshot snap)
        {
            if (!ShowMaxChangeLevels)
                return;

            bool applyA = ApplyRatioToSourceA;

            // Fade successive windows: NOW = full, 1MIN = 0.7, 5MIN = 0.5
            void Hot(string name, decimal strike, decimal delta, float fade)
            {
                // A zero strike means the window has no hot strike, so no marker is drawn for it.
                if (strike == 0) return;
                decimal p = Conv(strike, applyA);
                int a = (int)(MaxChangeAlphaBase * fade);
                // The delta is shown in thousands with a sign. 2500 gives "(+2.5K Δ GEX)" and -800
                // gives "(-0.8K Δ GEX)".
                string tag = ShowMaxChangeLabels
                    ? $"({(delta >= 0 ? "+" : "")}{delta / 1000m:F1}K Δ GEX)"
                    : "";
                string label = $"⚡  {name}";
                DrawLevelLine(ctx, p, label, tag, MaxChangeColor, a, MaxChangeLineWidth, isDashed: true,
                    showLabel: ShowMaxChangeLabels, labelColor: MaxChangeColor);
            }

            // NOW is drawn first, so when windows share a strike the older windows' labels are
            // bumped upward by ClaimLabelY.
            Hot("NOW", snap.CurrentHotStrike, snap.CurrentHotGexDelta, 1.0f);
            Hot("1MIN", snap.OneMinHotStrike, snap.OneMinHotGexDelta, 0.7f);
            Hot("5MIN", snap.FiveMinHotStrike, snap.FiveMinHotGexDelta, 0.5f);
        }

        /// <summary>Calculate bar pixel range. gexVal: positive = call GEX (green bars),
        /// negative = put GEX (red bars). CenterSplit puts greens right + reds left of origin.</summary>
        private (int startX, int endX) CalcBarRange(decimal gexVal, decimal maxAbsGex, int maxBarPx, int originX, BarAlign align)
        {
            // Converts a signed GEX value into a horizontal pixel span from the origin. A zero
            // maximum gives an empty span, which callers skip.
            if (maxAbsGex == 0)
                return (originX, originX);

            // Example: maximum 1000, value -400 and maxBarPx 100 give 40 pixels. CenterSplit
            // returns (860, 900) around origin 900, while Left returns (900, 940).
            float barPct = (float)(Math.Abs(gexVal) / maxAbsGex);
            int pxWidth = (int)(maxBarPx * barPct);
            bool isCall = gexVal > 0;

            switch (align)
            {
                case BarAlign.Left:
                    return (originX, originX + pxWidth);

                case BarAlign.Right:
                    return (originX - pxWidth, originX);

                // Center returns the same span as Left, so both grow to the right of the origin.
                case BarAlign.Center:
                    return (originX, originX + pxWidth);

                case BarAlign.CenterSplit:
                    return isCall
                        ? (originX, originX + pxWidth)
                        : (originX - pxWidth, originX);

                default:
                    return (originX, originX);
            }
        }

        /// <summary>Per-strike GEX ladder bars plus fading prior-value dots.</summary>
        private void DrawGexLadder(RenderContext ctx, Rectangle region, GexSnapshot snap, bool applyRatio, bool isSourceB = false)
        {
            // Draws one horizontal bar per strike, scaled against the largest absolute GEX in the
            // list. Fading prior-value dots are added for strikes with at least 20% of that
            // maximum.
            if (!ShowGexLadder) return;

            // Cache full strikes when non-empty — fall back to last good data when API returns empty
            if (snap?.FullStrikes != null && snap.FullStrikes.Count > 0)
            {
                if (isSourceB) _lastFullStrikesB = snap.FullStrikes;
                else _lastFullStrikesA = snap.FullStrikes;
            }
            // A null or empty strike list in this snapshot reuses the last non-empty list, so the
            // ladder survives empty responses.
            var strikes = isSourceB ? _lastFullStrikesB : _lastFullStrikesA;
            if (strikes == null || strikes.Count == 0)
                return;

            // Compute max GEX for scaling (activity-weighted Volume OR position-weighted OI)
            bool useOI = GexLadderMetric == GexLadderMetric.OpenInterest;
            decimal maxAbsGex = 0;
            foreach (var s in strikes)
            {
                decimal val = Math.Abs(useOI ? s.GexOI : s.GexVol);
                if (val > maxAbsGex) maxAbsGex = val;
            }
            // All-zero data returns before any division by maxAbsGex.
            if (maxAbsGex == 0) return;

            // Integer math: a region 10 pixels wide at 8% gives 0, and the ladder is skipped.
            int maxBarPx = region.Width * GexLadderWidthPct / 100;
            if (maxBarPx < 1) return;

            int ladderOriginPct = isSourceB ? GexLadderOriginPctB : GexLadderOriginPct;
            // Example: left edge 0, width 1000 and 88% put the origin at x = 880.
            int originX = region.Left + (region.Width * ladderOriginPct / 100);

            foreach (var s in strikes)
            {
                var gexVal = useOI ? s.GexOI : s.GexVol;
                if (gexVal == 0) continue;
                var pA = Conv(s.Price, applyRatio);
                int y = ChartInfo.GetYByPrice(pA);
                // Uses the same 2-pixel margin as PriceToY, so ladder bars and level lines
                // disappear at the same screen edge.
                if (y < region.Top - 2 || y > region.Bottom + 2) continue;

                var (startX, endX) = CalcBarRange(gexVal, maxAbsGex, maxBarPx, originX, GexLadderAlignment);
                // A bar that rounds to zero pixels is skipped rather than drawn as a dot.
                if (startX == endX) continue;

                float intensity = (float)(Math.Abs(gexVal) / maxAbsGex);
                // Alpha runs from 100 for the weakest bar to 255 for the strongest; half the
                // maximum gives 100 + 77 = 177.
                int alpha = Math.Min(255, 100 + (int)(intensity * 155));
                bool isCall = gexVal > 0;
                Color color = isSourceB
                    ? (isCall ? CallLadderColorB : PutLadderColorB)
                    : (isCall ? CallLadderColor : PutLadderColor);
                ctx.DrawLine(new Pen(WithAlpha(color, alpha), GexLadderThickness), startX, y, endX, y);
            }

            // Prior dots at each strike matching the selected metric (Volume or OI)
            if (ShowStrikePriorDots)
            {
                // Fixed alphas: newest = 210, oldest = 45
                int[] levelAlphas = [210, 160, 110, 75, 45];
                int dotSize = Math.Max(2, StrikePriorDotSize);
                int half = dotSize / 2;
                foreach (var s in strikes)
                {
                    decimal val = useOI ? s.GexOI : s.GexVol;
                    if (val == 0) continue;
                    float intensity = (float)(Math.Abs(val) / maxAbsGex);
                    // Strikes below 20% of the maximum show no priors, which keeps the dots to the
                    // significant strikes.
                    if (intensity < 0.2f) continue;
                    if (s.Priors == null || s.Priors.Length == 0) continue;
                    decimal pA = Conv(s.Price, applyRatio);
                    int y = ChartInfo.GetYByPrice(pA);
                    if (y < region.Top - 2 || y > region.Bottom + 2) continue;

                    for (int i = 0; i < Math.Min(s.Priors.Length, levelAlphas.Length); i++)
                    {
                        var prior = s.Priors[i];
                        if (prior == 0) continue;
                        var (startX, endX) = CalcBarRange(prior, maxAbsGex, maxBarPx, originX, GexLadderAlignment);
                        // A dot marks the outer end of the bar a prior value would have drawn: the
                        // right end for positive priors and the left end for negative ones.
                        int dotX = prior > 0 ? endX : startX;
                        if (dotX < region.Left - 2 || dotX > region.Right + 2) continue;
                        ctx.FillEllipse(WithAlpha(StrikePriorDotColor, levelAlphas[i]), new Rectangle(dotX - half, y - half, dotSize, dotSize));
                    }
                }
            }
        }

        /// <summary>Small gold history dots on the right edge of the chart showing
        /// where Source A's ZG has been at recent API snapshots.</summary>
        private void DrawZgPriorDots(RenderContext ctx, Rectangle region, GexSnapshot snap, bool applyRatio)
        {
            if (!ShowZgPriorDots)
                return;
            // Non-empty MaxPriors replace the cache; empty or null ones leave the last list in
            // place.
            if (snap.MaxPriors != null && snap.MaxPriors.Count > 0)
                _lastMaxPriorsA = snap.MaxPriors;
            var priors = _lastMaxPriorsA;
            if (priors == null || priors.Count == 0)
                return;

            // Newest first: larger and brighter, older ones smaller and dimmer
            (Color color, int size)[] stack =
            {
                (Color.Gold,                                       6),
                (Color.FromArgb(220, 220, 170, 0),                 5),
                (Color.FromArgb(180, 200, 150, 0),                 4),
                (Color.FromArgb(140, 180, 130, 0),                 4),
                (Color.FromArgb(100, 160, 110, 0),                 3),
                (Color.FromArgb(70,  140,  90, 0),                 3)
            };

            // The largest absolute delta normalizes each dot's brightness. All-zero deltas use 1
            // to avoid dividing by zero.
            decimal maxAbs = 0;
            foreach (var p in priors) { var d = Math.Abs(p.delta); if (d > maxAbs) maxAbs = d; }
            if (maxAbs == 0) maxAbs = 1;

            // Dots run right to left from this base, newest first, with at most six drawn because
            // the stack table has six rows.
            int xBase = region.Right - ZgDotRightOffset;
            for (int i = 0; i < Math.Min(priors.Count, stack.Length); i++)
            {
                var (val, delta) = priors[i];
                if (val == 0) continue;
                var pA = Conv(val, applyRatio);
                int y = ChartInfo.GetYByPrice(pA);
                if (y < region.Top - 2 || y > region.Bottom + 2) continue;
                var (color, size) = stack[i];
                float rel = (float)(Math.Abs(delta) / maxAbs);
                // The fade runs from 1.0 for the newest dot down to 0.5 for the sixth (1 - 5/6 ×
                // 0.6).
                float alphaFade = 1f - (i / (float)stack.Length) * 0.6f;
                // Example: the newest dot with the largest delta gets 255 × 1 × 0.9 = 229. The
                // sixth with zero delta gets 51, and the floor of 20 keeps every dot visible.
                int intensity = (int)(255 * alphaFade * (0.4f + rel * 0.5f));
                var colored = Color.FromArgb(Math.Max(20, Math.Min(255, intensity)), color.R, color.G, color.B);
                // Each dot is offset by its own size plus 2, so spacing shrinks as older dots get
                // smaller.
                int xi = xBase - i * (size + 2);
                int half = size / 2;
                ctx.FillEllipse(colored, new Rectangle(xi - half, y - half, size, size));
            }
        }

        /// <summary>Session trail dots — ZG and major wall history placed at the bar of each
        /// API snapshot.</summary>
        private void DrawSessionTrailDots(RenderContext ctx, Rectangle region)
        {
            // Places past zero gamma and main wall values at the chart bar matching each trail
            // point's timestamp, using FloorBar on the map built in OnCalculate.
            if (!ShowSessionTrail && !ShowMajorLevelDots)
                return;

            // Integer halving: odd sizes give a radius that rounds down, so the dot's centre sits
            // half a pixel off.
            int dotR = SessionTrailDotSize / 2;
            int majR = MajorLevelDotSize / 2;

            // Local helper that converts, positions and range-checks one dot. A zero raw price
            // draws nothing.
            void Dot(int dotX, decimal rawPrice, bool applyR, Color col, int sz, int ri)
            {
                if (rawPrice == 0) return;
                int yy = ChartInfo.GetYByPrice(Conv(rawPrice, applyR));
                if (yy < region.Top - 2 || yy > region.Bottom + 2) return;
                ctx.FillEllipse(col, new Rectangle(dotX - ri, yy - ri, sz, sz));
            }

            // Source A
            var trailA = _sourceA?.GetTrailSnapshot();
            if (trailA != null && trailA.Count > 0)
            {
                var colA = WithAlpha(SessionTrailColor, SessionTrailAlpha);
                var callCol = WithAlpha(BiasCallColor, 120);
                var putCol = WithAlpha(BiasPutColor, 120);
                for (int idx = 0; idx < trailA.Count; idx++)
                {
                    var pt = trailA[idx];
                    long ticks = pt.Timestamp.Ticks;
                    // Points stamped before the first recorded bar return -1 and are skipped.
                    int barIdx = FloorBar(ticks);
                    if (barIdx < 0) continue;
                    // Trail dots are positioned per bar, so they follow the chart when it is
                    // panned or zoomed.
                    int dotX = ChartInfo.GetXByBar(barIdx, true);
                    if (dotX < region.Left - 2 || dotX > region.Right + 2) continue;
                    if (ShowSessionTrail)
                        Dot(dotX, pt.ZeroGamma, ApplyRatioToSourceA, colA, SessionTrailDotSize, dotR);
                    if (ShowMajorLevelDots)
                    {
                        Dot(dotX, pt.PosVol, ApplyRatioToSourceA, callCol, MajorLevelDotSize, majR);
                        Dot(dotX, pt.NegVol, ApplyRatioToSourceA, putCol, MajorLevelDotSize, majR);
                    }
                }
            }

            // Source B
            if (GetEnabledB() && _ratio > 0)
            {
                // Reads only _sourceB, so in combined mode no B trail is drawn. The same holds for
                // A through _sourceA.
                var trailB = _sourceB?.GetTrailSnapshot();
                if (trailB != null && trailB.Count > 0)
                {
                    var colB = WithAlpha(GetZeroColorB(), SessionTrailAlpha);
                    var colCallB = WithAlpha(GetCallWallColorB(0), 120);
                    var colPutB = WithAlpha(GetPutWallColorB(0), 120);
                    for (int idx = 0; idx < trailB.Count; idx++)
                    {
                        var pt = trailB[idx];
                        long ticks = pt.Timestamp.Ticks;
                        int barIdx = FloorBar(ticks);
                        if (barIdx < 0) continue;
                        int dotX = ChartInfo.GetXByBar(barIdx, true);
                        if (dotX < region.Left - 2 || dotX > region.Right + 2) continue;
                        if (ShowSessionTrail)
                            Dot(dotX, pt.ZeroGamma, true, colB, SessionTrailDotSize, dotR);
                        if (ShowMajorLevelDots)
                        {
                            Dot(dotX, pt.PosVol, true, colCallB, MajorLevelDotSize, majR);
                            Dot(dotX, pt.NegVol, true, colPutB, MajorLevelDotSize, majR);
                        }
                    }
                }
            }
        }

        /// <summary>Last bar whose time is at or before the given ticks, via binary search
        /// on the sorted bar-time map.</summary>
        private int FloorBar(long utcTicks)
        {
            // Keys come from a SortedList, so they are in ascending tick order, which the binary
            // search requires.
            IList<long> keys = _barTimeSorted.Keys;
            if (keys.Count == 0) return -1;

            // Binary search for the last key <= utcTicks
            int lo = 0, hi = keys.Count - 1, result = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                // On a match the search moves right to find the last key at or before the time.
                // For bars at 10:00, 10:05 and 10:10, a time of 10:07 resolves to the 10:05 bar.
                if (keys[mid] <= utcTicks) { result = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            // Values and keys share positions in a SortedList, so the same index gives the bar
            // number.
            return result >= 0 ? _barTimeSorted.Values[result] : -1;
        }

        /// <summary>Optional signal glyphs — only if ShowSignalDots is true (off by default).
        /// DAMPENING near a wall = bounce arrows. AMPLIFYING with strong same-direction
        /// momentum = trend arrows. ZG crossings = watch marker.</summary>
        private void DrawSignalDots(RenderContext ctx, GexSnapshot snap)
        {
            if (!ShowSignalDots || !_hasStateA)
                return;

            bool applyA = ApplyRatioToSourceA;
            decimal callWallA = Conv(snap.MajorPosVol, applyA);
            decimal putWallA = Conv(snap.MajorNegVol, applyA);
            decimal zgA = Conv(snap.ZeroGamma, applyA);
            // Without zero gamma nothing is drawn; the wall values are still used even when they
            // are 0.
            if (zgA == 0) return;

            var region = ChartInfo.PriceChartContainer.Region;

            // Only the last 300 bars are scanned, which bounds the per-frame work regardless of
            // history length.
            int startBar = Math.Max(0, CurrentBar - 300);
            var font = GlyphFont();

            for (int bar = startBar; bar <= CurrentBar; bar++)
            {
                // Bars scrolled out of view, beyond a 4-pixel margin, are skipped before any
                // candle is read.
                int x = ChartInfo.GetXByBar(bar, false);
                if (x < region.Left - 4 || x > region.Right + 4) continue;
                IndicatorCandle candle;
                try { candle = GetCandle(bar); }
                catch { continue; }       // OnRender can fire before all candle bars are ready
                decimal close = candle.Close;
                // The previous close is read outside the guard, so a failure there is caught by
                // OnRender and ends the frame's remaining drawing, including the state card.
                decimal prevClose = bar > 0 ? GetCandle(bar - 1).Close : close;
                int yLow = ChartInfo.GetYByPrice(candle.Low);
                int yHigh = ChartInfo.GetYByPrice(candle.High);

                // DAMPENING + up candle near the put wall → buy bounce marker below the candle
                if (_regimeLabelA == "DAMPENING" && close - putWallA < SignalProximityPts && close - putWallA > -SignalProximityPts / 2 && candle.Close >= candle.Open)
                    ctx.DrawString("▲", font, SignalBuyColor, x - 4, yLow + SignalDotOffset);

                // DAMPENING + down candle near the call wall → sell bounce marker above the candle
                if (_regimeLabelA == "DAMPENING" && callWallA - close < SignalProximityPts && callWallA - close > -SignalProximityPts / 2 && candle.Close <= candle.Open)
                    ctx.DrawString("▼", font, SignalSellColor, x - 4, yHigh - SignalDotOffset - SignalDotSize);

                // ZG cross (either direction) → yellow watch marker below the candle
                if (Math.Sign(close - zgA) != Math.Sign(prevClose - zgA))
                    ctx.DrawString("◦", font, SignalWatchColor, x - 4, yLow + SignalDotOffset);

                // AMPLIFYING + strong same-direction momentum over last 5 bars → trend-follow arrow
                if (_regimeLabelA == "AMPLIFYING" && bar > 4)
                {
                    // Five-bar momentum: a close 30 points above the close five bars earlier, with
                    // threshold 20, draws an up arrow pair.
                    var dirSum = close - GetCandle(bar - 5).Close;
                    if (Math.Abs(dirSum) > TrendMomentumThreshold)
                    {
                        string glyph = dirSum > 0 ? "▲▲" : "▼▼";
                        int yMark = dirSum > 0 ? yLow + SignalDotOffset : yHigh - SignalDotOffset - SignalDotSize;
                        ctx.DrawString(glyph, font, SignalTrendColor, x - 5, yMark);
                    }
                }
            }
        }

        // ── Proximity fill bar (banded gradient) ─

        private void DrawProximityBar(RenderContext ctx, int x, int y, int w, int h, float prox, Color barColor)
        {
            // Background and border are drawn first; the filled part is then built from up to
            // eight bands that grow more opaque toward the current value.
            ctx.FillRectangle(StateBlockBarBgColor, new Rectangle(x, y, w, h));
            ctx.DrawRectangle(new Pen(WithAlpha(StateBlockBorderColor, 140), 1f), new Rectangle(x, y, w, h));
            // prox is clamped to 0..1 here, so callers may pass values outside that range.
            int filled = (int)(w * Math.Max(0f, Math.Min(1f, prox)));
            if (filled <= 0) return;
            // About one band per 4 pixels, between 1 and 8. A 60-pixel fill gets 8 bands.
            int bands = Math.Max(1, Math.Min(8, filled / 4));
            for (int b = 0; b < bands; b++)
            {
                // Alpha steps linearly from 50 to 215 across the bands; a single band gets 50.
                int alpha = 50 + (165 * b) / Math.Max(1, bands - 1);
                int bx = x + (b * filled) / bands;
                // The last band takes whatever pixels remain, so integer division never leaves a
                // gap before the fill's end.
                int bw = (b == bands - 1 ? (x + filled) - bx : filled / bands);
                if (bw <= 0) continue;
                ctx.FillRectangle(WithAlpha(barColor, alpha), new Rectangle(bx, y, bw, h));
            }
            // A 2-pixel bright marker at the fill's end shows the exact level.
            ctx.FillRectangle(WithAlpha(barColor, 240), new Rectangle(x + filled - 2, y, 2, h));
            // A percentage is printed only when the fill is wide enough. Above 55% it switches to
            // dark text to read against the brighter fill.
            if (prox > 0.2f && filled > 28)
            {
                var textC = prox > 0.55f ? Color.FromArgb(170, 0, 0, 0) : WithAlpha(StateBlockTextColor, 130);
                ctx.DrawString($"{(int)(prox * 100f)}%", SbSmallFont(), textC, x + 4, y + 1);
            }
        }

        // ── State Block — info card ─────────────────────────────────────
        //
        // Source A data column on the left, Source B column on the right in dual mode.
        private void DrawStateBlock(RenderContext ctx, GexSnapshot snapA, GexSnapshot snapB)
        {
            // Measures every column from the current fonts, sizes the card (with a second column
            // when B has state), positions it in the chosen corner, then draws the rows top to
            // bottom. With no key or no A data it draws only a small message box.
            if (!ShowStateBlock) return;

            var region = ChartInfo.PriceChartContainer.Region;

            // ── Fonts ──
            var fBody    = SbFont();
            var fSmall   = SbSmallFont();
            var fTiny    = SbTinyFont();

            int pad = 8;
            // Measure line heights from the fonts instead of assuming font size = height.
            var mgBody = ctx.MeasureString("Mg", fBody);
            // Row height comes from measuring "Mg" so both ascender and descender are covered,
            // plus 7 pixels of spacing.
            int lineH = mgBody.Height + 7;
            var mgSmall = ctx.MeasureString("Mg", fSmall);
            int labelH = mgSmall.Height + 2;
            // Pills are at least 10 pixels tall and at least 2 pixels taller than a small-font
            // label.
            int pillH = Math.Max(10, labelH + 2);
            int pp = StateBlockPillPadding;
            int dualGap = 20;

            string expiryLabel = _expiryMode switch
            {
                ExpiryPeriod.Zero       => "0DTE",
                ExpiryPeriod.NextExpiry => "NEXT",
                ExpiryPeriod.Full       => "FULL",
                _                        => "ALL"
            };

            // The second column appears only when B is enabled, has computed state and has a
            // snapshot in this frame.
            bool dualMode = GetEnabledB() && _hasStateB && snapB != null;

            // ── Column widths: label column and widest data cell at current font ──
            int wMin = ctx.MeasureString("OPT SKEW", fSmall).Width + 8;
            int wPill = ctx.MeasureString("(~) TRANSITIONING", fSmall).Width + pp * 2;
            int wWall = ctx.MeasureString("BETWEEN LVL CALL", fTiny).Width + 4;
            int wGex = ctx.MeasureString("VOL+ OI+", fSmall).Width + 6;
            int wSplit = wGex + ctx.MeasureString("SPLIT", fSmall).Width + pp * 2;
            int wLadder = ctx.MeasureString("^^^ CALLS", fSmall).Width + pp * 2 + 60;  // room for the sparkline
            // The data column uses the widest of these; the sparkline allowance is the fixed 60
            // pixels added above.
            int wPillMax = Math.Max(wPill, Math.Max(wWall, Math.Max(wSplit, wLadder)));

            string footer = $"{TickerShort(TickerA)}  [{expiryLabel}]  {ToLocalTimeStr(DateTime.UtcNow)}";
            var mFooter = ctx.MeasureString(footer, fSmall);
            int wFooter = mFooter.Width;

            // The footer width is measured but the footer is never drawn; it only sets a lower
            // bound on the content width.
            int wInner = dualMode
                ? pad + Math.Max(wMin + wPillMax * 2 + dualGap, wFooter) + pad
                : pad + Math.Max(wMin + wPillMax, wFooter) + pad;

            int maxWidth = Math.Max(200, region.Width - 20);
            // Example: StateBlockWidth 300, content 260 and a 1200-pixel region give 300. Content
            // 500 on a 400-pixel region gives the 380-pixel cap, then 380.
            int width = Math.Max(StateBlockWidth, Math.Min(maxWidth, wInner));

            int innerW = width - pad * 2;
            // In dual mode each data column gets half the space left after the label column and
            // the 20-pixel gap, and never less than 40 pixels.
            int dataW = dualMode
                ? Math.Max(40, (innerW - wMin - dualGap) / 2)
                : innerW - wMin;

            // ── Card height — must match the draw code below:
            //   pad, ticker/time row, separator gap, [A | B header], REGIME, GEX, DEALER,
            //   separator gap, NEAR, OPT SKEW, pad
            int cardH = pad + labelH + 3 + (dualMode ? lineH : 0) + lineH + lineH + lineH + 4 + lineH + lineH + pad;

            // ── Card position ──
            bool rightSide = StateBlockPosition == InfoBoxPosition.TopRight || StateBlockPosition == InfoBoxPosition.BottomRight;
            bool bottomSide = StateBlockPosition == InfoBoxPosition.BottomLeft || StateBlockPosition == InfoBoxPosition.BottomRight;
            // An 8-pixel inset from the chosen corner; the position enum is matched only on its
            // right and bottom members.
            int cardX = rightSide ? region.Right - width - 8 : region.Left + 8;
            int cardY = bottomSide ? region.Bottom - cardH - 8 : region.Top + 8;

            // Dim placeholder if nothing loaded
            if (string.IsNullOrWhiteSpace(ApiKey) || !_hasStateA || snapA == null)
            {
                // With a key present, the source's last error is shown if it has one, else a
                // waiting message. In combined mode _sourceA is null and the waiting text is
                // always used.
                string msg = !string.IsNullOrWhiteSpace(ApiKey)
                    ? (_sourceA?.LastError ?? "Waiting for data...")
                    : "GexBot: enter API key";
                var ph = new Rectangle(cardX, cardY, Math.Min(width, 300), labelH + 16);
                ctx.DrawFillRectangle(new Pen(StateBlockBorderColor, 1f), StateBlockBgColor, ph);
                ctx.DrawString(msg, fSmall, StateBlockDimColor, cardX + pad, cardY + 8);
                return;
            }

            // Subtle drop shadow: darker rect offset +3px behind the card
            ctx.FillRectangle(Color.FromArgb(80, 0, 0, 0), new Rectangle(cardX + 3, cardY + 3, width, cardH));

            // Card background with rounded corners + border
            var card = new Rectangle(cardX, cardY, width, cardH);
            // The overload with a trailing 4 draws rounded corners.
            ctx.FillRectangle(StateBlockBgColor, card, 4);
            ctx.DrawRectangle(new Pen(StateBlockBorderColor, 1f), card, 4);

            // ── Draw ─────────────────────────────────────────────────────
            int cy = cardY + pad;
            int lx = cardX + pad;
            int axL = lx + wMin;
            // bxL is only meaningful in dual mode; single mode never draws at it.
            int bxL = dualMode ? axL + dataW + dualGap : 0;

            // Row 1: TICKER ... time on the right
            string timeStr = ShowRatioDebug ? $"r={_ratio:F3}  zg={(_aboveZgA ? "ABOVE" : "BELOW")}" : $"[{expiryLabel}]  {ToLocalTimeStr(DateTime.UtcNow)}";
            // Ticker on the left and header text on the right share the same row; the right text's
            // rectangle spans the full inner width.
            ctx.DrawString(TickerShort(TickerA), fSmall, StateBlockTextColor,
                new Rectangle(lx, cy, innerW / 2, labelH), SfLeft());
            ctx.DrawString(timeStr, fSmall, StateBlockDimColor,
                new Rectangle(lx, cy, innerW, labelH), SfRight());
            // The cursor cy advances after each row. The local helpers read and update it, so row
            // order here sets vertical layout.
            cy += labelH;

            ctx.FillRectangle(WithAlpha(StateBlockBorderColor, 200), new Rectangle(lx, cy, innerW, 1));
            cy += 3;

            // Column headers (dual-source only)
            if (dualMode)
            {
                ctx.DrawString(TickerA, fSmall,
                    WithAlpha(StateBlockDimColor, 200), new Rectangle(axL, cy, dataW, lineH), SfCenter());
                ctx.DrawString(TickerB, fSmall,
                    WithAlpha(StateBlockDimColor, 200), new Rectangle(bxL, cy, dataW, lineH), SfCenter());
                cy += lineH;
            }

            // REGIME row: pill per source
            Draw2Row("REGIME", RegDisp(_regimeLabelA), _regimeColorA,
                dualMode ? RegDisp(_regimeLabelB) : "", _regimeColorB);

            // GEX row: VOL/OI signs and agree/split pill per source
            ctx.DrawString("GEX", fSmall, StateBlockDimColor,
                new Rectangle(lx, cy, wMin, lineH), SfLeft());
            // The VOL/OI tokens derive from the regime label and the divergence flag, not directly
            // from the sums' signs.
            DrawVolOiRow(_regimeLabelA == "DAMPENING", _divergenceA, axL);
            if (dualMode)
                DrawVolOiRow(_regimeLabelB == "DAMPENING", _divergenceB, bxL);
            cy += lineH;

            // DEALER row
            ctx.DrawString("DEALER", fSmall, StateBlockDimColor,
                new Rectangle(lx, cy, wMin, lineH), SfLeft());
            // Dealer text is right-aligned in the data column and colored by DealerColor from its
            // wording.
            ctx.DrawString(_dealerBehaviorA, fTiny, DealerColor(_dealerBehaviorA),
                new Rectangle(axL, cy, dataW, lineH), SfRight());
            if (dualMode)
            {
                ctx.DrawString(_dealerBehaviorB, fTiny, DealerColor(_dealerBehaviorB),
                    new Rectangle(bxL, cy, dataW, lineH), SfRight());
            }
            cy += lineH;

            ctx.FillRectangle(WithAlpha(StateBlockBorderColor, 200), new Rectangle(lx, cy, innerW, 1));
            cy += 4;

            // NEAR row: nearest level with its price and signed distance
            ctx.DrawString("NEAR", fSmall, StateBlockDimColor,
                new Rectangle(lx, cy, wMin, lineH), SfLeft());
            // Uses the full MaxMajorLevels walls and the snapshot's own spot, unlike
            // FindNearestKind which uses the chart close.
            var (wTypeA, wDistA, wValA, wColA, _, _) = NearestLevel(snapA, ApplyRatioToSourceA, true);
            // The price is truncated to int rather than rounded. The distance is signed spot minus
            // level, so +25 means price is above the level.
            string wLabelA = wTypeA == "---" ? "---" : $"{wTypeA}  {(int)wValA}  {FmtD(wDistA)}";
            ctx.DrawString(wLabelA, fTiny, wColA,
                new Rectangle(axL, cy, dataW, lineH), SfRight());
            if (dualMode && snapB != null)
            {
                var (wTypeB, wDistB, wValB, wColB, _, _) = NearestLevel(snapB, true, false);
                string wLabelB = wTypeB == "---" ? "---" : $"{wTypeB}  {(int)wValB}  {FmtD(wDistB)}";
                ctx.DrawString(wLabelB, fTiny, wColB,
                    new Rectangle(bxL, cy, dataW, lineH), SfRight());
            }
            cy += lineH;

            // OPT SKEW row: DRR direction label
            ctx.DrawString("OPT SKEW", fSmall, StateBlockDimColor,
                new Rectangle(lx, cy, wMin, lineH), SfLeft());
            var drrSizeA = ctx.MeasureString(_optionsLabelA, fSmall);
            int bPillW = drrSizeA.Width;
            // The skew label is right-aligned in the A column, and the sparkline fills the space
            // left of it.
            int bPillX = axL + dataW - bPillW;
            ctx.DrawString(_optionsLabelA, fSmall, _optionsColorA, bPillX, cy + (lineH - drrSizeA.Height) / 2);

            // Micro-sparkline for OPT SKEW — last up to 40 trail DRR values, green above zero, red below.
            const int drrSparkH = 5;                       // sparkline amplitude (px)
            int drrSparkLeft = axL + 2;
            int drrSparkRight = bPillX - 4;
            int drrSparkCenterY = cy + lineH / 2;
            // A faint zero line is drawn only when there is room left of the label.
            if (drrSparkRight > drrSparkLeft)
                ctx.FillRectangle(WithAlpha(StateBlockDimColor, 50), new Rectangle(drrSparkLeft, drrSparkCenterY, drrSparkRight - drrSparkLeft, 1));
            try
            {
                var trailForSparkA = _sourceA?.GetTrailSnapshot();
                if (trailForSparkA != null && trailForSparkA.Count >= 2 && drrSparkRight > drrSparkLeft)
                {
                    // Uses at most the last 40 trail points, and at most one per available pixel
                    // column.
                    int trailN = Math.Min(trailForSparkA.Count, 40);
                    int colMax = drrSparkRight - drrSparkLeft;
                    // Example: a 30-pixel area and 40 points reduce trailN to 30, giving a slot
                    // width of 1.
                    trailN = Math.Min(trailN, colMax);                    // 1px per column max

                    // Pass 1: max(|drr|) for normalization.
                    decimal drrMax = 0;
                    for (int mi = trailForSparkA.Count - trailN; mi < trailForSparkA.Count; mi++)
                    {
                        decimal v = Math.Abs(trailForSparkA[mi].Drr);
                        if (v > drrMax) drrMax = v;
                    }
                    // An all-zero DRR window uses 1 as the divisor, which draws a flat line at the
                    // center.
                    if (drrMax == 0) drrMax = 1;

                    // Pass 2: draw one point per slotPx, walking chronologically.
                    int trailStart = trailForSparkA.Count - trailN;
                    // Integer division: 60 pixels for 40 points gives a slot of 1, so the trace
                    // occupies 40 pixels and leaves 20 unused.
                    int slotPx = Math.Max(1, colMax / trailN);
                    int prevX = -1, prevY = drrSparkCenterY;
                    for (int i = 0; i < trailN; i++)
                    {
                        var pt = trailForSparkA[trailStart + i];
                        var drr = pt.Drr;
                        double drrD = (double)drr;

                        // Normalized ratio: drr / drrMax in [-1, +1], scaled by the amplitude
                        float drrRatio = (float)(drrD / (double)drrMax);
                        float sparkHeightF = drrRatio * drrSparkH;

                        int x = drrSparkLeft + i * slotPx;
                        // DRR is scaled to ±5 pixels; screen Y grows downward, so positive DRR is
                        // drawn above the center.
                        int y = drrSparkCenterY - (int)sparkHeightF;

                        // Never draw beyond the sparkline area
                        if (x > drrSparkRight) break;

                        // The first point only sets the start. Each segment takes its color from
                        // the sign of the newer point.
                        if (prevX >= 0)
                        {
                            // Segment from the previous point to this one
                            Color drrColor = drrD >= 0 ? BiasCallColor : BiasPutColor;
                            ctx.DrawLine(new Pen(WithAlpha(drrColor, 200), 1f), prevX, prevY, x, y);
                        }
                        prevX = x;
                        prevY = y;
                    }
                }
            }
            catch { }
            if (dualMode)
            {
                // Column B repeats the A layout from bxL: right-aligned label, faint center line
                // and sparkline from _sourceB's trail.
                var drrSizeB = ctx.MeasureString(_optionsLabelB, fSmall);
                int bPillW2 = drrSizeB.Width;
                int bPillX2 = bxL + dataW - bPillW2;
                ctx.DrawString(_optionsLabelB, fSmall, _optionsColorB, bPillX2, cy + (lineH - drrSizeB.Height) / 2);
                int drrSparkLeftB = bxL + 2;
                int drrSparkRightB = bPillX2 - 4;
                if (drrSparkRightB > drrSparkLeftB)
                    ctx.FillRectangle(WithAlpha(StateBlockDimColor, 50), new Rectangle(drrSparkLeftB, drrSparkCenterY, drrSparkRightB - drrSparkLeftB, 1));
                try
                {
                    var trailForSparkB = _sourceB?.GetTrailSnapshot();
                    if (trailForSparkB != null && trailForSparkB.Count >= 2 && drrSparkRightB > drrSparkLeftB)
                    {
                        int trailN = Math.Min(trailForSparkB.Count, 40);
                        int colMax = drrSparkRightB - drrSparkLeftB;
                        trailN = Math.Min(trailN, colMax);                    // 1px per column max
                        // slotPx is computed with the same integer division as column A.
                        int slotPx = Math.Max(1, colMax / trailN);
                        int trailStart = trailForSparkB.Count - trailN;
                        decimal drrMax = 0;
                        for (int i = trailForSparkB.Count - trailN; i < trailForSparkB.Count; i++)
                        {
                            var v = Math.Abs(trailForSparkB[i].Drr);
                            if (v > drrMax) drrMax = v;
                        }
                        if (drrMax == 0) drrMax = 1;
                        int prevX_B = -1, prevY_B = drrSparkCenterY;
                        for (int i = 0; i < trailN; i++)
                        {
                            var pt = trailForSparkB[trailStart + i];
                            var drr = pt.Drr;
                            double drrD = (double)drr;
                            float frac = (float)(drrD / (double)drrMax);
                            int x = drrSparkLeftB + i * slotPx;
                            int y = drrSparkCenterY - (int)(frac * drrSparkH);
                            if (x > drrSparkRightB) break;
                            if (prevX_B >= 0)
                            {
                                Color drrColor = drrD >= 0 ? BiasCallColor : BiasPutColor;
                                ctx.DrawLine(new Pen(WithAlpha(drrColor, 200), 1f), prevX_B, prevY_B, x, y);
                            }
                            prevX_B = x; prevY_B = y;
                        }
                    }
                }
                catch { }
            }
            // Advanced once after both columns, because they share the OPT SKEW row.
            cy += lineH;

            // decimal.MaxValue marks no level and prints as "---". Other values are truncated
            // toward zero, so -0.7 prints "0".
            string FmtD(decimal d)
            {
                if (d == decimal.MaxValue) return "---";
                return $"{(d >= 0 ? "+" : "")}{(int)d}";
            }

            // Adds a sign glyph to the three known regimes; any other text, including an empty
            // label, passes through unchanged.
            string RegDisp(string regime) => regime switch
            {
                "DAMPENING"     => "(+) DAMPENING",
                "AMPLIFYING"    => "(-) AMPLIFYING",
                "TRANSITIONING" => "(~) TRANSITIONING",
                _               => regime
            };

            // Draws the row label and a right-aligned pill per column, then advances cy. Column
            // B's pill is drawn only in dual mode when its text is not empty.
            void Draw2Row(string lbl, string pillA, Color clrA, string pillB = "", Color clrB = default)
            {
                ctx.DrawString(lbl, fSmall, StateBlockDimColor,
                    new Rectangle(lx, cy, wMin, lineH), SfLeft());
                // The pill width is the text plus padding, clamped between 24 pixels and the
                // column width less 2.
                int wA = Math.Max(24, Math.Min(ctx.MeasureString(pillA, fSmall).Width + pp * 2, dataW - 2));
                DrawPillV(pillA, clrA, axL + dataW - wA, cy + (lineH - pillH) / 2, wA, pillH);
                if (dualMode && pillB.Length > 0)
                {
                    // Color.IsEmpty is true only for default(Color), so an unset B color falls
                    // back to A's color.
                    Color pillBc = clrB.IsEmpty ? clrA : clrB;
                    int wB = Math.Max(24, Math.Min(ctx.MeasureString(pillB, fSmall).Width + pp * 2, dataW - 2));
                    DrawPillV(pillB, pillBc, bxL + dataW - wB, cy + (lineH - pillH) / 2, wB, pillH);
                }
                cy += lineH;
            }

            // Draws a tinted rounded rectangle with an outline and centered tiny-font text. It
            // uses alphas 40, 150 and 220 of the accent.
            void DrawPillV(string text, Color accent, int px, int py, int pw, int ph)
            {
                // Degenerate rectangles are skipped so a tiny column draws nothing instead of a
                // broken shape.
                if (pw < 2 || ph < 2) return;
                ctx.FillRectangle(WithAlpha(accent, 40), new Rectangle(px, py, pw, ph), 3);
                ctx.DrawRectangle(new Pen(WithAlpha(accent, 150), 1f), new Rectangle(px, py, pw, ph), 3);
                ctx.DrawString(text, fTiny, WithAlpha(accent, 220), new Rectangle(px, py, pw, ph), SfCenter());
            }

            // In DAMPENING the VOL token is "+", otherwise "-". OI repeats it unless diverging,
            // where it flips: dampening without divergence gives "VOL+ OI+" and AGREE.
            void DrawVolOiRow(bool posDam, bool diverge, int cx)
            {
                string volTok = posDam ? "+" : "-";
                string oiTok  = diverge ? (posDam ? "-" : "+") : volTok;
                string tag = $"VOL{volTok} OI{oiTok}";
                string divTag = diverge ? "SPLIT" : "AGREE";
                Color divCol = diverge ? StateBlockSplitColor : StateBlockAgreeColor;
                int wDiv = Math.Max(24, ctx.MeasureString(divTag, fSmall).Width + pp * 2);
                int wTag = Math.Max(0, dataW - wDiv - 6);
                ctx.DrawString(tag, fSmall, StateBlockDimColor,
                    new Rectangle(cx, cy, wTag, lineH), SfLeft());
                DrawPillV(divTag, divCol, cx + dataW - wDiv, cy + (lineH - pillH) / 2, wDiv, pillH);
            }

            // Wording decides color: BUYING and the call-leaning between-levels text use the call
            // color, SELLING and its put counterpart use the put color, and all NEUTRAL or plain
            // between-levels text is dimmed.
            Color DealerColor(string behavior)
            {
                if (behavior.Contains("BUYING") || behavior == "BETWEEN LVL CALL") return BiasCallColor;
                if (behavior.Contains("SELLING") || behavior == "BETWEEN LVL PUTS") return BiasPutColor;
                return WithAlpha(StateBlockTextColor, 160);
            }

            // Nearest level (ZG / call wall / put wall) to spot: type, signed distance, price, color.
            (string typ, decimal dist, decimal val, Color col, bool isCall, int idx) NearestLevel(GexSnapshot snap, bool applyRatio, bool isA)
            {
                // Spot and levels are both converted with the same flag, so distances are in chart
                // prices when the ratio applies.
                decimal spot = Conv(snap.Spot ?? 0, applyRatio);
                if (spot == 0) return ("---", 0, 0, StateBlockDimColor, false, 0);

                string nt = "---";
                decimal nd = 0, np = 0;
                decimal na = decimal.MaxValue;
                int ni = 0;
                bool nIsCall = false;

                void Try(string t, decimal raw, int idx, bool isCall)
                {
                    if (raw == 0) return;
                    decimal p = Conv(raw, applyRatio);
                    decimal a = Math.Abs(p - spot);
                    // Strict less-than keeps earlier candidates on ties: zero gamma first, then
                    // puts, then calls, in the order tried below.
                    if (a < na) { nt = t; nd = spot - p; np = p; na = a; ni = idx; nIsCall = isCall; }
                }

                // A present but zero value is filtered out inside Try, not here.
                if (snap.Zero is not null)
                    Try("ZG", snap.Zero.Value, 0, false);

                int n = MaxMajorLevels;
                // Puts are tried before calls, which is the reverse of FindNearestKind. The two
                // can name different levels when a put and a call are equally distant.
                if (snap.MajorNeg != null)
                    for (int i = 0; i < Math.Min(n, snap.MajorNeg.Length); i++)
                        Try($"PUT M{i + 1}", snap.MajorNeg[i], i, false);
                if (snap.MajorPos != null)
                    for (int i = 0; i < Math.Min(n, snap.MajorPos.Length); i++)
                        Try($"CALL M{i + 1}", snap.MajorPos[i], i, true);

                // With no nonzero level found, the dim placeholder is returned, as it is when spot
                // is missing.
                if (nt == "---") return ("---", 0, 0, StateBlockDimColor, false, 0);

                // The color uses the winning level's tier index, so CALL M2 takes
                // GetCallWallColorA(1).
                var col = nt == "ZG" ? (isA ? GetZeroColorA() : GetZeroColorB())
                        : nIsCall ? (isA ? GetCallWallColorA(ni) : GetCallWallColorB(ni))
                        : (isA ? GetPutWallColorA(ni) : GetPutWallColorB(ni));
                return (nt, nd, np, col, nIsCall, ni);
            }
        }

        /// <summary>Raises alerts on zero gamma crosses, wall approach and hot-strike shifts.</summary>
        private void CheckAlerts(int bar)
        {
            // Alerts read only the live bar's close, and bar 0 is skipped.
            if (bar == 0) return;
            // Reads only the single-mode source fields, so in combined mode, where _sourceA and
            // _sourceB are null, the zero-gamma and hot-strike checks below are skipped.
            var close = GetCandle(bar).Close;

            // Source A — use RAW levels for state-change detection (works without ratio)
            var snapA = _sourceA?.CurrentSnapshot;
            if (AlertIndexZero && GetEnabledA() && snapA != null)
            {
                if (snapA.Zero is not null)
                {
                    // State-change detection works without ratio — use raw conversion
                    if (_ratio > 0 || !ApplyRatioToSourceA)
                    {
                        decimal zgA = Conv(snapA.Zero.Value, ApplyRatioToSourceA);
                        bool aboveA = close > zgA;
                        // Edge-triggered: an alert fires only when the side changes, and the
                        // stored side is then updated for the next evaluation.
                        if (aboveA != _prevAboveA)
                        {
                            AddAlert("", TickerA, $"GexBot {TickerA}: Zero Gamma {(aboveA ? "crossed ABOVE" : "crossed BELOW")} {zgA:F1}",
                                aboveA ? Color.DarkGreen : Color.DarkRed, Color.White);
                        }
                        // The side is stored even when no alert fires, so the first evaluation
                        // only raises one if the close is above.
                        _prevAboveA = aboveA;
                    }
                }
            }

            // Source B
            var snapB = _sourceB?.CurrentSnapshot;
            // Source B is always converted through the ratio, so this check waits until the ratio
            // is positive.
            if (AlertEtfZero && GetEnabledB() && _ratio > 0 && snapB != null)
            {
                if (snapB.Zero is not null)
                {
                    decimal zgB = Conv(snapB.Zero.Value, applyRatio: true);
                    bool aboveB = close > zgB;
                    if (aboveB != _prevAboveB)
                    {
                        AddAlert("", TickerB,
                            $"GexBot {TickerB}: Zero Gamma {(aboveB ? "crossed ABOVE" : "crossed BELOW")} {zgB:F1}",
                            aboveB ? Color.DarkGreen : Color.DarkRed, Color.White);
                    }
                    _prevAboveB = aboveB;
                }
            }

            // Proximity-to-wall approach — uses _proximityPctA already computed in ComputeSourceState
            if (AlertOnWallApproach && _hasStateA)
            {
                // The approach alert fires when proximity crosses above 70%, i.e. within 24 points
                // at ProximityRange 80. It re-arms only after proximity falls back to 70% or
                // below.
                bool nearWall = _proximityPctA > 0.7f;
                // The message reuses the wall label and distance from ComputeSourceState, computed
                // on the same call before this method runs.
                if (nearWall && !_prevWallAlertA)
                {
                    AddAlert("", TickerA,
                        $"GexBot {TickerA}: approaching {_wallLabelA} ({_distToWallA:F0} pts)",
                        Color.DarkSlateBlue, Color.White);
                }
                _prevWallAlertA = nearWall;
            }

            // Max-GEX-change shift alert — uses RAW snapshot data (independent of ratio)
            if (AlertOnMaxChangeShift && snapA != null && snapA.CurrentHotStrike != 0)
            {
                // A shift alert needs an earlier nonzero hot strike. A zero current strike skips
                // the block, so the stored value is kept across gaps.
                if (_prevHotStrikeA != 0 && snapA.CurrentHotStrike != _prevHotStrikeA)
                {
                    AddAlert("", TickerA,
                        $"GexBot {TickerA}: hot strike shifted to {snapA.CurrentHotStrike:F0}",
                        Color.DarkOrange, Color.White);
                }
                _prevHotStrikeA = snapA.CurrentHotStrike;
            }
        }

        /// <summary>
        /// Keeps the text before the first underscore: "NQ_NDX" becomes "NQ". A leading underscore
        /// or none returns the whole ticker.
        /// </summary>
        private static string TickerShort(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            int us = t.IndexOf('_');
            return us > 0 ? t.Substring(0, us) : t;
        }

        /// <summary>Convert a UTC timestamp to a local time string with a Central time zone suffix.</summary>
        private static string ToLocalTimeStr(DateTime utc)
        {
            // The kind is forced to UTC so ToLocalTime converts it even if the caller passed an
            // unspecified time.
            var asUtc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            var local = asUtc.ToLocalTime();
            // The zone suffix depends only on whether the machine's local zone is in daylight
            // saving time. The time itself is shown in that local zone.
            bool dst = TimeZoneInfo.Local.IsDaylightSavingTime(local);
            return $"{local:HH:mm:ss} {(dst ? "CDT" : "CST")}";
        }
    }
}
