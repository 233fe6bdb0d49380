// Stand-in for the ATAS platform SDK (ATAS.Indicators), which can't be had here: the indicator
// base class and chart with only the members the indicators call, plus the host-side calls
// (AddCandle, Initialize, Calculate, Render, Dispose) by which a host program plays the platform.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using OFT.Rendering.Context;

namespace ATAS.Indicators
{
    public enum DrawingLayouts { Final }

    public enum VisualMode { Hide }

    public interface IDataSeries
    {
        bool IsHidden { get; set; }
    }

    public class ValueDataSeries : IDataSeries
    {
        public bool IsHidden { get; set; }
        public VisualMode VisualType { get; set; }
    }

    public class IndicatorCandle
    {
        public DateTime Time { get; init; }
        public decimal Open { get; init; }
        public decimal High { get; init; }
        public decimal Low { get; init; }
        public decimal Close { get; init; }
    }

    public class InstrumentInfo
    {
        public string Instrument { get; init; }
    }

    public class ChartContainer
    {
        public Rectangle Region { get; init; }
    }

    /// <summary>The chart's price region: prices map linearly from the visible price range onto
    /// the region's height, bars sit barWidth pixels apart from the first visible bar on.</summary>
    public class ChartInfo
    {
        private readonly decimal _low, _high;
        private readonly int _barWidth, _firstVisibleBar;

        public ChartInfo(Rectangle region, decimal low, decimal high, int barWidth, int firstVisibleBar = 0)
        {
            PriceChartContainer = new ChartContainer { Region = region };
            (_low, _high, _barWidth, _firstVisibleBar) = (low, high, barWidth, firstVisibleBar);
        }

        public ChartContainer PriceChartContainer { get; }

        public int GetYByPrice(decimal price)
        {
            var region = PriceChartContainer.Region;
            return region.Bottom - (int)Math.Round((price - _low) / (_high - _low) * region.Height);
        }

        public int GetXByBar(int bar, bool isStartOfBar = true) =>
            PriceChartContainer.Region.Left + (bar - _firstVisibleBar) * _barWidth + (isStartOfBar ? 0 : _barWidth / 2);
    }

    /// <summary>An alert as the platform shows it.</summary>
    public record Alert(string Instrument, string Message, Color Background, Color Foreground);

    public abstract class Indicator : IDisposable
    {
        private readonly List<IndicatorCandle> _candles = new();
        private DrawingLayouts? _layouts;
        private int _redrawRequests;

        protected Indicator(bool useCandles = false)
        {
            DataSeries.Add(new ValueDataSeries());
        }

        // ── Members the indicators use ──

        public IList<IDataSeries> DataSeries { get; } = new List<IDataSeries>();
        public bool EnableCustomDrawing { get; set; }
        public bool DenyToChangePanel { get; set; }
        public ChartInfo ChartInfo { get; set; }
        public InstrumentInfo InstrumentInfo { get; set; }

        /// <summary>Index of the last bar, -1 with none.</summary>
        public int CurrentBar => _candles.Count - 1;

        protected void SubscribeToDrawingEvents(DrawingLayouts layouts) => _layouts = layouts;
        protected IndicatorCandle GetCandle(int bar) => _candles[bar];
        protected void RedrawChart() => Interlocked.Increment(ref _redrawRequests);

        protected void AddAlert(string soundFile, string instrument, string message, Color background, Color foreground)
        {
            lock (Alerts) Alerts.Add(new Alert(instrument, message, background, foreground));
        }

        protected virtual void OnInitialize() { }
        protected abstract void OnCalculate(int bar, decimal value);
        protected virtual void OnRender(RenderContext context, DrawingLayouts layout) { }
        protected virtual void OnDispose() { }

        // ── Host side: what the platform does ──

        /// <summary>Alerts raised so far, oldest first.</summary>
        public List<Alert> Alerts { get; } = new();

        /// <summary>How often the indicator asked for a new frame.</summary>
        public int RedrawRequests => Volatile.Read(ref _redrawRequests);

        public void AddCandle(IndicatorCandle candle) => _candles.Add(candle);
        public void Initialize() => OnInitialize();
        public void Calculate(int bar) => OnCalculate(bar, _candles[bar].Close);

        public void Render(RenderContext context)
        {
            if (EnableCustomDrawing && _layouts is { } layout)
                OnRender(context, layout);
        }

        public void Dispose() => OnDispose();
    }
}
