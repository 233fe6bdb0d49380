// The platform's part, as ATAS would play it: creates an indicator by class name, sets its
// properties as the settings panel does, makes a chart from a candles CSV (time,open,high,low,close),
// calculates and draws it, re-calculates the last bar every second for N seconds, prints each
// alert as it is raised and the texts of the last frame, writes that frame as SVG and disposes it.
//
// GEXBOT_API_URL=http://127.0.0.1:PORT dotnet run --project examples/Chart -- CLASS CANDLES.csv
//     [--instrument SYM] [--seconds N] [--svg FILE] [Name=Value ...]
using System.Drawing;
using System.Globalization;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using ZallaRia;

if (args.Length < 2 || typeof(ZallaRiaBase).Assembly.GetType("ZallaRia." + args[0]) is not { IsAbstract: false } type)
{
    Console.Error.WriteLine("usage: Chart ZallaRiaNQ|ZallaRiaES|ZallaRiaGC|ZallaRiaAuto CANDLES.csv [--instrument SYM] [--seconds N] [--svg FILE] [Name=Value ...]");
    return 2;
}

var indicator = (ZallaRiaBase)Activator.CreateInstance(type)!;
int seconds = 0;
string svg = null;
for (int i = 2; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--instrument": indicator.InstrumentInfo = new InstrumentInfo { Instrument = args[++i] }; break;
        case "--seconds": seconds = int.Parse(args[++i]); break;
        case "--svg": svg = args[++i]; break;
        default:
            var (name, value) = (args[i][..args[i].IndexOf('=')], args[i][(args[i].IndexOf('=') + 1)..]);
            var property = type.GetProperty(name) ?? throw new ArgumentException($"no property {name} on {type.Name}");
            property.SetValue(indicator, property.PropertyType.IsEnum
                ? Enum.Parse(property.PropertyType, value, ignoreCase: true)
                : Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            break;
    }
}

var candles = File.ReadLines(args[1]).Skip(1).Where(l => l.Length > 0).Select(l => l.Split(',')).Select(f => new IndicatorCandle
{
    Time = DateTime.Parse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
    Open = decimal.Parse(f[1], CultureInfo.InvariantCulture),
    High = decimal.Parse(f[2], CultureInfo.InvariantCulture),
    Low = decimal.Parse(f[3], CultureInfo.InvariantCulture),
    Close = decimal.Parse(f[4], CultureInfo.InvariantCulture),
}).ToList();
candles.ForEach(indicator.AddCandle);

// The chart: the candles' price range with 2% of the last close either side, 8 px a bar.
var region = new Rectangle(0, 0, 1200, 700);
const int barWidth = 8;
decimal pad = candles[^1].Close * 0.02m;
int firstVisible = Math.Max(0, candles.Count - region.Width / barWidth + 10);
var chart = new ChartInfo(region, candles.Min(c => c.Low) - pad, candles.Max(c => c.High) + pad, barWidth, firstVisible);
indicator.ChartInfo = chart;

indicator.Initialize();
for (int bar = 0; bar <= indicator.CurrentBar; bar++)
    indicator.Calculate(bar);

int alertsShown = 0, redraws = indicator.RedrawRequests;
var frame = Render();
PrintNewAlerts();
for (int tenth = 1; tenth <= seconds * 10; tenth++)
{
    Thread.Sleep(100);
    bool tick = tenth % 10 == 0;
    if (tick)
    {
        indicator.Calculate(indicator.CurrentBar);
        PrintNewAlerts();
    }
    // A frame is wanted after each update, as the platform repaints then, and whenever the indicator asks.
    if (tick || indicator.RedrawRequests != redraws)
    {
        redraws = indicator.RedrawRequests;
        frame = Render();
    }
}

Console.WriteLine($"-- last frame of {type.Name}: texts (x, y) --");
foreach (var text in frame.Texts)
    Console.WriteLine($"{text.Bounds.X,5} {text.Bounds.Y,5}  {text.Text}");
if (svg != null)
{
    frame.WriteSvg(svg, region.Width, region.Height);
    Console.WriteLine($"frame written to {svg}");
}
indicator.Dispose();
return 0;

// The platform draws the candles, then the indicator draws over them.
RenderContext Render()
{
    var context = new RenderContext();
    for (int bar = firstVisible; bar < candles.Count; bar++)
    {
        var c = candles[bar];
        var color = c.Close >= c.Open ? Color.FromArgb(200, 80, 160, 120) : Color.FromArgb(200, 190, 80, 90);
        int x = chart.GetXByBar(bar, false), yOpen = chart.GetYByPrice(c.Open), yClose = chart.GetYByPrice(c.Close);
        context.DrawLine(new RenderPen(color), x, chart.GetYByPrice(c.High), x, chart.GetYByPrice(c.Low));
        context.FillRectangle(color, new Rectangle(x - barWidth / 2 + 1, Math.Min(yOpen, yClose), barWidth - 2, Math.Max(1, Math.Abs(yOpen - yClose))));
    }
    indicator.Render(context);
    return context;
}

void PrintNewAlerts()
{
    for (; alertsShown < indicator.Alerts.Count; alertsShown++)
        Console.WriteLine($"ALERT {indicator.Alerts[alertsShown].Instrument}: {indicator.Alerts[alertsShown].Message}");
}
