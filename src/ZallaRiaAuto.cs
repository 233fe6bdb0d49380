/*
 * Feeds a single chart instrument into the base indicator's source A and switches source B off. At
 * initialization it strips the contract month/year suffix from the chart symbol, maps the root to
 * a ticker and flags gold and silver for ratio conversion. The base class reads these results
 * through TickerA and ApplyRatioToSourceA. Each calculated bar caches its close, which the base
 * obtains from GetChartLastPrice.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Text.RegularExpressions;
using OFT.Attributes;

namespace ZallaRia
{
    [DisplayName("ZENNETRA GexBot Classic: Single Instrument")]
    [HelpLink("https://indicators.example/gexbot")]
    public sealed class ZallaRiaAuto : ZallaRiaBase
    {
        /// <summary>
        /// True only for the roots GC, MGC, SI and MSI. It is set once, in ResolveInstrument.
        /// </summary>
        private bool _needsRatio;
        /// <summary>
        /// Close of the most recent bar passed to OnCalculate. If GetCandle throws, it keeps its
        /// previous value.
        /// </summary>
        private decimal _lastClose;

        protected override string TickerA => _resolvedTicker;
        /// <summary>
        /// An empty ticker for B goes with GetEnabledB returning false, so only source A is ever
        /// active.
        /// </summary>
        protected override string TickerB => "";
        protected override bool ApplyRatioToSourceA => _needsRatio;
        protected override decimal GetChartLastPrice() => _lastClose;

        /// <summary>
        /// Stays empty until ResolveInstrument runs. With no instrument info it also ends up empty,
        /// because sym falls back to "".
        /// </summary>
        private string _resolvedTicker = "";

        #region Serialized properties

        [Display(GroupName = "2. Data Source", Name = "Enabled", Order = 10)]
        public bool Auto_EnabledA { get; set; } = true;

        [Display(GroupName = "2. Data Source", Name = "Zero Line Color", Order = 20)]
        public Color Auto_ZeroColorA { get; set; } = Color.FromArgb(112, 255, 255, 255);

        [Display(GroupName = "2. Data Source", Name = "Call Wall 1 Color", Order = 30)]
        public Color Auto_CallWall1A { get; set; } = Color.FromArgb(89, 60, 243, 60);

        [Display(GroupName = "2. Data Source", Name = "Call Wall 2 Color", Order = 40)]
        public Color Auto_CallWall2A { get; set; } = Color.FromArgb(104, 0, 128, 0);

        [Display(GroupName = "2. Data Source", Name = "Call Wall 3 Color", Order = 50)]
        public Color Auto_CallWall3A { get; set; } = Color.FromArgb(97, 24, 118, 72);

        [Display(GroupName = "2. Data Source", Name = "Put Wall 1 Color", Order = 60)]
        public Color Auto_PutWall1A { get; set; } = Color.FromArgb(103, 255, 0, 0);

        [Display(GroupName = "2. Data Source", Name = "Put Wall 2 Color", Order = 70)]
        public Color Auto_PutWall2A { get; set; } = Color.FromArgb(99, 231, 34, 104);

        [Display(GroupName = "2. Data Source", Name = "Put Wall 3 Color", Order = 80)]
        public Color Auto_PutWall3A { get; set; } = Color.FromArgb(103, 139, 0, 0);

        #endregion

        /// <summary>
        /// Assigns this variant's own values to settings that are declared and used in the base
        /// class.
        /// </summary>
        public ZallaRiaAuto()
        {
            ConfluenceTolerance = 5m;
            ProximityRange = 15m;
            DealerBetweenLevelsRange = 8m;
            SignalProximityPts = 5m;
            BuildingThreshold = 20;
            PriceDirectionThreshold = 1.0m;
        }

        protected override void OnInitialize()
        {
            // Required BEFORE base.OnInitialize() → TickerA/TickerB getters.
            ResolveInstrument();
            base.OnInitialize();
        }

        protected override void OnCalculate(int bar, decimal value)
        {
            // Any exception from GetCandle is swallowed so that the base calculation still runs,
            // using the last close that succeeded.
            try { _lastClose = GetCandle(bar).Close; } catch { }
            base.OnCalculate(bar, value);
        }

        private void ResolveInstrument()
        {
            string sym = InstrumentInfo?.Instrument ?? "";
            // Strip any trailing month+year contract code (e.g., NQZ6 → NQ).
            var baseSym = Regex.Replace(sym, @"[A-Z]\d{1,2}$", "", RegexOptions.IgnoreCase).ToUpperInvariant().Trim();

            _needsRatio = NeedsRatioConversion(baseSym);
            _resolvedTicker = MapToGexBotTicker(baseSym);
        }

        private static bool NeedsRatioConversion(string baseSymbol)
        {
            // Matching is exact on the stripped root, so "GCZ5" becomes "GC" and yields true.
            switch (baseSymbol)
            {
                case "GC": case "MGC": case "SI": case "MSI":
                    return true;
                default:
                    return false;
            }
        }

        private static string MapToGexBotTicker(string baseSymbol)
        {
            // Micro and full-size roots map to the same ticker. Any unlisted root passes through
            // unchanged, so "CL" stays "CL".
            switch (baseSymbol)
            {
                case "NQ": case "MNQ":   return "NQ_NDX";
                case "ES": case "MES":   return "ES_SPX";
                case "RTY": case "M2K":  return "RTY";
                case "YM": case "MYM":   return "YM";
                case "GC": case "MGC":   return "GLD";
                case "SI": case "MSI":   return "SLV";
                default:                  return baseSymbol;
            }
        }

        protected override bool GetEnabledA() => Auto_EnabledA;
        protected override Color GetZeroColorA() => Auto_ZeroColorA;
        /// <summary>
        /// An idx of 0 or 1 selects wall 1 or wall 2. Any other value, including a negative one,
        /// falls through to wall 3; the same holds for put walls below.
        /// </summary>
        protected override Color GetCallWallColorA(int idx) => idx == 0 ? Auto_CallWall1A : idx == 1 ? Auto_CallWall2A : Auto_CallWall3A;
        protected override Color GetPutWallColorA(int idx) => idx == 0 ? Auto_PutWall1A : idx == 1 ? Auto_PutWall2A : Auto_PutWall3A;

        /// <summary>
        /// Source B is always disabled and drawn with transparent colors.
        /// </summary>
        protected override bool GetEnabledB() => false;
        protected override Color GetZeroColorB() => Color.Transparent;
        protected override Color GetCallWallColorB(int idx) => Color.Transparent;
        protected override Color GetPutWallColorB(int idx) => Color.Transparent;
    }
}
