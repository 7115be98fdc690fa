/*
 * Computes a chart overlay line in a native library and supplies shared helpers for bar timing,
 * chart geometry and text drawing. On each update, RecalcGate decides whether to recalculate.
 * Recalculate then turns the history into a BarSet with BuildBars. Under SelvenixEngine.Lock it
 * gets the single static native handle, sends the bars with SetData and reads values with
 * LaCalculate. Results are written back as offsets from the newest bar. Failures are negative
 * error codes, and each code is logged only when it differs from the last one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TradingPlatform.BusinessLayer;

namespace Quantower
{
    public class SelvenixAverage : Indicator
    {
        /// <summary>
        /// Period is limited to 1..500 and defaults to 21 bars.
        /// </summary>
        [InputParameter("Period", 1, 1, 500, 1, 0)]
        public int Period = 21;

        /// <summary>
        /// The variants list maps the labels Mid, High and Low to the integer codes passed
        /// unchanged to the native call in LaParams.Band.
        /// </summary>
        [InputParameter("Band", 2, minimum: int.MinValue, maximum: int.MaxValue, increment: 0.01, decimalPlaces: 2, variants: new object[] { "Mid", 1002, "High", 1000, "Low", 1001 })]
        public int Band = 1002;

        public override string ShortName { get { return "Selvenix Average (" + Period + ")"; } }

        private readonly RecalcGate gate = new RecalcGate();

        public SelvenixAverage()
        {
            Name = "Selvenix Average";
            Description = "Selvenix Average: midpoint of the highest High and lowest Low over Period bars";
            SeparateWindow = false;
            AddLineSeries("Selvenix Average", Color.Orange, 2, LineStyle.Solid);
        }

        protected override void OnInit()
        {
            // Clearing the gate lets the first update after initialisation run at once, and
            // clearing the log state lets a repeated error or the first summary be logged again.
            gate.Reset();
            lastLoggedError = 0;
            loggedOnce = false;
        }

        protected override void OnUpdate(UpdateArgs args)
        {
            if (gate.ShouldRun(this, args))
                Recalculate();
        }

        /// <summary>
        /// Holds the last logged error code so the same failure on every update is logged once; it
        /// is set to 0 after any success so a recurrence is logged again.
        /// </summary>
        private int lastLoggedError;
        private bool loggedOnce;

        private void Recalculate()
        {
            // A null BarSet means no usable history and becomes ErrNoData without touching the
            // native library.
            BarSet bs = SelvenixEngine.BuildBars(HistoricalData, Count);
            int n;
            double[] values = null;
            if (bs == null)
            {
                n = SelvenixEngine.ErrNoData;
            }
            else
            {
                values = new double[bs.Count];
                LaParams p = new LaParams { Period = Period, Band = Band };
                // The native handle is static and shared by every instance, so SetData and
                // LaCalculate must run as one unit; without the lock another instance could
                // replace the data between the two calls.
                lock (SelvenixEngine.Lock)
                {
                    nint h;
                    n = SelvenixEngine.EnsureHandle(out h);
                    if (n == 0)
                    {
                        if (SelvenixNative.SetData(h, bs.Bars, bs.Count) < 0) n = SelvenixEngine.ErrCalculation;
                        else
                        {
                            int r = SelvenixNative.LaCalculate(h, ref p, values, values.Length);
                            // A non-negative result is the number of values written, and it bounds
                            // the copy loop below.
                            n = r < 0 ? SelvenixEngine.ErrCalculation : r;
                        }
                    }
                }
            }
            string sym = Symbol != null ? Symbol.Name : "?";
            if (n < 0)
            {
                if (n != lastLoggedError)
                    SelvenixEngine.Log("Selvenix Average: " + sym + ": " + SelvenixEngine.ErrorDetail(n), true);
                lastLoggedError = n;
                return;
            }
            lastLoggedError = 0;
            int lastBar = Count - 1;
            for (int i = 0; i < n && i < values.Length; i++)
            {
                // BuildBars never skips a bar after the first valid one, so value i belongs to
                // history index First + i. For example, Count 100, First 3, i 0 gives rawIdx 3 and
                // shift 96, counted back from the newest bar.
                int rawIdx = bs.First + i;
                int shift = lastBar - rawIdx;
                if (shift >= 0) SetValue(values[i], 0, shift);
            }
            // The summary line is logged once per initialisation, not on every recalculation.
            if (!loggedOnce)
            {
                loggedOnce = true;
                SelvenixEngine.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Selvenix Average: {0}: {1} bars sent, period {2}, {3} values", sym, bs.Count, Period, n), false);
            }
        }
    }

    public static class SelvenixEngine
    {
        /// <summary>
        /// Negative codes share the return channel with non-negative value counts, so callers test
        /// n &lt; 0 to detect failure.
        /// </summary>
        public const int ErrNotLicensed = -1;
        public const int ErrCalculation = -2;
        public const int ErrDll = -3;
        public const int ErrCreate = -4;
        public const int ErrNoData = -5;
        public const int ErrParameters = -6;
        public const long MsPerDay = 86400000L;

        /// <summary>
        /// Every caller must hold this lock around EnsureHandle and any native call that uses the
        /// returned handle.
        /// </summary>
        public static readonly object Lock = new object();

        private static nint handle = nint.Zero;
        private static LptParams defaults;
        public static LptParams Defaults { get { return defaults; } }

        public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, LptParams> ChartParams =
            new System.Collections.Concurrent.ConcurrentDictionary<string, LptParams>();
        public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> ChartParamsVersion =
            new System.Collections.Concurrent.ConcurrentDictionary<string, int>();

        /// <summary>
        /// Creates the native instance lazily and keeps it for all later calls. If reading its
        /// parameters fails, the new instance is destroyed and handle stays zero, so the next call
        /// tries again. Defaults are stored only after success.
        /// </summary>
        public static int EnsureHandle(out nint h)
        {
            h = nint.Zero;
            if (!SelvenixNative.EnsureLoaded()) return ErrDll;
            if (handle == nint.Zero)
            {
                nint c = SelvenixNative.Create();
                if (c == nint.Zero) return ErrCreate;
                LptParams d;
                if (SelvenixNative.GetParameters(c, out d) != 0)
                {
                    SelvenixNative.Destroy(c);
                    return ErrCreate;
                }
                defaults = d;
                handle = c;
            }
            h = handle;
            return 0;
        }

        public static string ErrorText(int code)
        {
            switch (code)
            {
                case ErrNotLicensed: return "not licensed (activate it with Selvenix Price Targets Activation)";
                case ErrDll: return "SelvenixIndicators.dll missing or out of date";
                case ErrCreate: return "could not create the Selvenix instance";
                case ErrNoData: return "no price data";
                case ErrParameters: return "could not apply the indicator parameters";
                // ErrCalculation and any unrecognised code both fall through to the generic text.
                default: return "calculation error";
            }
        }

        /// <summary>
        /// Adds context to ErrorText: the loader's message for ErrDll, and for ErrNotLicensed the
        /// library's last message and machine ID, each only when non-empty.
        /// </summary>
        public static string ErrorDetail(int code)
        {
            string s = ErrorText(code);
            if (code == ErrDll && !string.IsNullOrEmpty(SelvenixNative.LoadError))
                s += ". " + SelvenixNative.LoadError;
            if (code == ErrNotLicensed)
            {
                string lm = SelvenixNative.LicString(SelvenixNative.LicGetLastMessage);
                string mid = SelvenixNative.LicString(SelvenixNative.LicGetMachineId);
                if (lm.Length > 0) s += ". " + lm;
                if (mid.Length > 0) s += ". Machine ID " + mid;
            }
            return s;
        }

        /// <summary>
        /// Any logger exception is swallowed so that logging can never abort a calculation or
        /// paint.
        /// </summary>
        public static void Log(string message, bool error = false)
        {
            try
            {
                Core.Instance.Loggers.Log(message, error ? LoggingLevel.Error : LoggingLevel.Trading);
            }
            catch { }
        }

        /// <summary>
        /// Suppresses a message identical to the previous one held in last; the elapsed time is
        /// appended only after the comparison, so differing timings alone do not cause a new line.
        /// </summary>
        public static void LogIfChanged(ref string last, string message, long elapsedMs)
        {
            if (message == last) return;
            last = message;
            Log(message + ", " + elapsedMs + " ms");
        }

        /// <summary>
        /// Prefers a per-chart key and falls back to the symbol name when there is no chart ID or
        /// reading it throws.
        /// </summary>
        public static string ChartKey(Indicator ind)
        {
            try
            {
                if (ind.CurrentChart != null && !string.IsNullOrEmpty(ind.CurrentChart.ID))
                    return "chart:" + ind.CurrentChart.ID;
            }
            catch { }
            return "symbol:" + (ind.Symbol != null ? ind.Symbol.Name : "?");
        }

        public static float StatusTop(Indicator ind, Rectangle area)
        {
            int n = 1;
            try
            {
                if (ind.HistoricalData != null && ind.HistoricalData.AttachedIndicators != null)
                    n = Math.Max(1, ind.HistoricalData.AttachedIndicators.Length);
            }
            catch { }
            // Leaves 30 pixels plus 20 per attached indicator, counting at least one. For example,
            // three indicators place the status at Top + 90.
            return area.Top + 30 + 20 * n;
        }

        /// <summary>
        /// NaN, infinities and the double extremes are treated as missing prices.
        /// </summary>
        private static bool Valid(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v) && v != double.MaxValue && v != double.MinValue;
        }

        /// <summary>
        /// Leading bars with any invalid OHLC value are skipped, and First records the history
        /// index of the first kept bar. After that, bars are kept as they are and a null item ends
        /// the scan, so kept bars stay contiguous. Invalid volume becomes 0. Returns null when
        /// nothing is kept.
        /// </summary>
        public static BarSet BuildBars(HistoricalData hd, int count)
        {
            if (hd == null) return null;
            int n = Math.Min(count, hd.Count);
            if (n <= 0) return null;
            List<LptBar> list = new List<LptBar>(n);
            List<DateTime> times = new List<DateTime>(n);
            int first = -1;
            for (int i = 0; i < n; i++)
            {
                IHistoryItem itm = hd[i, SeekOriginHistory.Begin];
                if (itm == null) { if (first >= 0) break; continue; }
                double o = itm[PriceType.Open];
                double h = itm[PriceType.High];
                double l = itm[PriceType.Low];
                double c = itm[PriceType.Close];
                if (first < 0 && (!Valid(o) || !Valid(h) || !Valid(l) || !Valid(c))) continue;
                if (first < 0) first = i;
                double v = itm[PriceType.Volume];
                DateTime t = DateTime.SpecifyKind(itm.TimeLeft, DateTimeKind.Utc);
                LptBar b = new LptBar();
                b.TimestampMs = (t - Epoch).Ticks / TimeSpan.TicksPerMillisecond;
                b.Open = o; b.High = h; b.Low = l; b.Close = c;
                b.Volume = Valid(v) ? v : 0;
                list.Add(b);
                times.Add(t);
            }
            if (list.Count == 0) return null;
            BarSet s = new BarSet { Bars = list.ToArray(), Times = times.ToArray(), First = first };
            s.StepMs = MedianStepMs(s.Bars);
            // A median step under 20 hours counts as intraday. Otherwise each timestamp is rounded
            // to the nearest UTC midnight, so a bar stamped 22:00 moves to the next day's 00:00.
            s.Intraday = s.StepMs < 20 * 60 * 60 * 1000L;
            if (!s.Intraday)
                for (int i = 0; i < s.Bars.Length; i++)
                {
                    long ms = s.Bars[i].TimestampMs;
                    s.Bars[i].TimestampMs = (long)Math.Round((double)ms / MsPerDay) * MsPerDay;
                }
            s.Ms = new long[s.Bars.Length];
            for (int i = 0; i < s.Bars.Length; i++)
                s.Ms[i] = s.Bars[i].TimestampMs;
            return s;
        }

        /// <summary>
        /// Uses at most the last 50 gaps. With fewer than two bars it assumes one day. For an even
        /// count, Count / 2 picks the upper middle gap, so gaps 60, 60, 120, 120 give 120.
        /// </summary>
        public static long MedianStepMs(LptBar[] b)
        {
            int n = b.Length;
            if (n < 2) return MsPerDay;
            List<long> gaps = new List<long>();
            for (int i = Math.Max(1, n - 50); i < n; i++)
                gaps.Add(b[i].TimestampMs - b[i - 1].TimestampMs);
            gaps.Sort();
            return gaps[gaps.Count / 2];
        }

        public static double UnitSizeFor(double setting, bool intraday)
        {
            if (setting > 0) return setting;
            return intraday ? 0.05 : 0.5;
        }

        /// <summary>
        /// Rounds toward negative infinity, unlike C# division. For example, -7 and 2 give q = -3
        /// with a non-zero remainder and differing signs, so the result is -4.
        /// </summary>
        private static long FloorDiv(long a, long b)
        {
            long q = a / b;
            return q - ((a % b != 0 && (a < 0) != (b < 0)) ? 1 : 0);
        }

        /// <summary>
        /// Indexes within the bars return stored times, and negative indexes clamp to the first
        /// bar. Later indexes are extrapolated from the last bar by step size: intraday adds whole
        /// steps, daily counts weekdays only, weekly adds 7 days per bar, and longer steps add
        /// calendar months while keeping the time of day.
        /// </summary>
        public static long BarTimeMs(BarSet s, int i)
        {
            long[] ms = s.Ms;
            int n = ms.Length;
            if (n == 0) return 0;
            if (i < 0) i = 0;
            if (i < n) return ms[i];
            long step = s.StepMs;
            long last0 = ms[n - 1];
            int ahead = i - (n - 1);
            if (step < 20L * 60 * 60 * 1000) return last0 + step * ahead;
            long day0 = FloorDiv(last0, MsPerDay);
            long tod = last0 - day0 * MsPerDay;
            if (step < 3L * 24 * 60 * 60 * 1000)
            {
                long d = day0;
                for (int k = 0; k < ahead; )
                {
                    d++;
                    // Day 0 since 1970 was a Thursday, so this yields 0 for Sunday through 6 for
                    // Saturday, and weekend days are not counted. One bar ahead of a Friday
                    // therefore lands on Monday.
                    long dow = ((d % 7) + 7 + 4) % 7;
                    if (dow != 0 && dow != 6) k++;
                }
                return d * MsPerDay + tod;
            }
            if (step < 20L * 24 * 60 * 60 * 1000) return last0 + 7 * MsPerDay * ahead;
            DateTime d0 = Epoch.AddMilliseconds(day0 * MsPerDay).AddMonths(ahead);
            return (d0 - Epoch).Ticks / TimeSpan.TicksPerMillisecond + tod;
        }

        public static string DateText(BarSet s, int barIndex, TimeZoneInfo tz)
        {
            long ms = BarTimeMs(s, barIndex);
            DateTime utc = Epoch.AddMilliseconds(ms);
            // Non-intraday dates are shown in UTC because their timestamps were already rounded to
            // midnight.
            if (!s.Intraday) return utc.ToString("dd/MM/yyyy");
            DateTime local = tz != null ? TimeZoneInfo.ConvertTimeFromUtc(utc, tz) : utc;
            return local.ToString("dd/MM/yyyy HH:mm");
        }

        /// <summary>
        /// The platform's time zone object is read by reflection: first any non-null TimeZoneInfo
        /// property, then an Id or TimeZoneId string. Anything missing, or any exception, falls
        /// back to the machine's local zone.
        /// </summary>
        public static TimeZoneInfo ChartTimeZone(TradingPlatform.BusinessLayer.Chart.IChart chart)
        {
            try
            {
                object tzInfo = chart != null ? chart.CurrentTimeZone : null;
                if (tzInfo != null)
                {
                    foreach (var p in tzInfo.GetType().GetProperties())
                    {
                        if (p.PropertyType == typeof(TimeZoneInfo))
                        {
                            TimeZoneInfo tz = p.GetValue(tzInfo) as TimeZoneInfo;
                            if (tz != null) return tz;
                        }
                    }
                    var idProp = tzInfo.GetType().GetProperty("Id") ?? tzInfo.GetType().GetProperty("TimeZoneId");
                    string id = idProp != null ? idProp.GetValue(tzInfo) as string : null;
                    if (!string.IsNullOrEmpty(id)) return TimeZoneInfo.FindSystemTimeZoneById(id);
                }
            }
            catch { }
            return TimeZoneInfo.Local;
        }

        public static Font MakeFont(float points, bool bold = false)
        {
            // Converts points to pixels at 96 DPI, so 9 points becomes a 12-pixel font.
            return new Font("Arial", points * 96f / 72f, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        public static float TextWidth(Graphics g, string text, Font font)
        {
            using (StringFormat sf = StringFormat.GenericTypographic)
                return g.MeasureString(text, font, PointF.Empty, sf).Width;
        }

        public enum HAlign { Left, Center, Right }
        public enum VAlign { Top, Baseline, Bottom }

        public static void DrawText(Graphics g, string text, Font font, Brush brush, float x, float y,
            HAlign h, VAlign v)
        {
            using StringFormat sf = StringFormat.GenericTypographic;
            float w = TextWidth(g, text, font);
            // Ascent in pixels comes from the family's design metrics scaled by the font size, so
            // Baseline alignment puts the text's baseline on y.
            float ascent = font.Size * font.FontFamily.GetCellAscent(font.Style) / font.FontFamily.GetEmHeight(font.Style);
            float ox = h == HAlign.Right ? x - w : (h == HAlign.Left ? x : x - w / 2f);
            float oy = v == VAlign.Baseline ? y - ascent
                     : (v == VAlign.Top ? y : y - font.GetHeight(g));
            g.DrawString(text, font, brush, ox, oy, sf);
        }

        /// <summary>
        /// Fills a triangle whose tip is at the end point, with its base 10 pixels back along the
        /// line and 4 pixels to each side; a zero-length segment draws nothing.
        /// </summary>
        public static void ArrowHead(Graphics g, Brush brush, double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len <= 0) return;
            double ux = dx / len, uy = dy / len;
            PointF[] pts = new PointF[3];
            pts[0] = new PointF((float)x2, (float)y2);
            pts[1] = new PointF((float)(x2 - ux * 10 - uy * 4), (float)(y2 - uy * 10 + ux * 4));
            pts[2] = new PointF((float)(x2 - ux * 10 + uy * 4), (float)(y2 - uy * 10 - ux * 4));
            g.FillPolygon(brush, pts);
        }

        public static Color Rgb(int r, int g, int b) { return Color.FromArgb(r, g, b); }

        public static string FormatFixed(double v, int decimals)
        {
            // Decimals are clamped to 0..10, so 12 formats with F10 and -1 with F0.
            return v.ToString("F" + Math.Max(0, Math.Min(10, decimals)), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    public sealed class BarSet
    {
        public LptBar[] Bars;
        /// <summary>
        /// Times keeps the unrounded bar times for chart X lookups, while Ms holds the timestamps
        /// after daily rounding.
        /// </summary>
        public DateTime[] Times;
        public long[] Ms;
        public int First;
        public long StepMs;
        public bool Intraday;
        public int Count { get { return Bars.Length; } }
    }

    public sealed class ChartGeometry
    {
        public Rectangle Plot;
        public Rectangle Full;
        public bool HasAxis;
        public int AxisLeft;
        public int AxisRight;

        public double PxPerBar;
        public double XLast;
        public int LastIndex;
        public double XEdge;
        public double EdgeIndex;

        public double YMin;
        public double YMax;

        private TradingPlatform.BusinessLayer.Chart.IChartWindowCoordinatesConverter conv;

        public static ChartGeometry Create(Indicator ind, PaintChartEventArgs args, BarSet bars)
        {
            TradingPlatform.BusinessLayer.Chart.IChart ch = ind.CurrentChart;
            if (ch == null || bars == null || bars.Count == 0) return null;
            TradingPlatform.BusinessLayer.Chart.IChartWindow[] ws = ch.Windows;
            TradingPlatform.BusinessLayer.Chart.IChartWindow w =
                (ws != null && args.WindowIndex >= 0 && args.WindowIndex < ws.Length) ? ws[args.WindowIndex]
                : ch.MainWindow;
            if (w == null || w.CoordinatesConverter == null) return null;

            ChartGeometry g = new ChartGeometry();
            g.conv = w.CoordinatesConverter;
            g.Plot = w.ClientRectangle;
            g.Full = args.Rectangle;
            if (g.Plot.Width <= 0 || g.Plot.Height <= 0) g.Plot = args.Rectangle;

            int last = bars.Count - 1;
            g.LastIndex = last;
            // Half the bar width, at least 0.5, shifts the last bar's X to its centre.
            double half = Math.Max(1, ch.BarsWidth) / 2.0;
            double xLast = g.conv.GetChartX(bars.Times[last]);
            int k = Math.Min(last, 50);
            // Pixel pitch is averaged over up to 50 bars; when that is not positive enough, the
            // bar width is used.
            double pitch = k > 0 ? (xLast - g.conv.GetChartX(bars.Times[last - k])) / k : 0;
            g.PxPerBar = pitch > 0.01 ? pitch : Math.Max(1, ch.BarsWidth);
            g.XLast = xLast + half;
            g.XEdge = Math.Max(g.Plot.Left, g.Plot.Right - g.PxPerBar / 2.0);
            // Fractional bar index at the plot's right edge. For example, last 99, XLast 500,
            // PxPerBar 5 and XEdge 600 give 119.
            g.EdgeIndex = last + (g.XEdge - g.XLast) / g.PxPerBar;
            g.YMax = g.conv.GetPrice(g.Plot.Top);
            g.YMin = g.conv.GetPrice(g.Plot.Bottom);
            if (g.YMin > g.YMax) { double tmp = g.YMin; g.YMin = g.YMax; g.YMax = tmp; }

            // An axis is assumed only when the paint area extends more than 8 pixels past the
            // plot.
            if (g.Full.Right > g.Plot.Right + 8)
            {
                g.HasAxis = true;
                g.AxisLeft = g.Plot.Right;
                g.AxisRight = g.Full.Right;
            }
            return g;
        }

        public double X(double barIndex) { return XLast + (barIndex - LastIndex) * PxPerBar; }

        public double Y(double price)
        {
            double y = conv.GetChartY(price);
            // NaN and far-off coordinates are clamped to ±1,000,000 so that later drawing gets
            // finite values.
            if (double.IsNaN(y)) return -1000000;
            return Math.Max(-1000000, Math.Min(1000000, y));
        }

        public string Describe()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "plot={0} paint={1} axis={2} pxPerBar={3:F2} xLast={4:F1} xEdge={5:F1} edgeIndex={6:F1} lastIndex={7} prices {8:F4}..{9:F4}",
                Plot, Full, HasAxis ? AxisLeft + ".." + AxisRight : "none", PxPerBar, XLast, XEdge, EdgeIndex, LastIndex, YMin, YMax);
        }
    }

    public sealed class RecalcGate
    {
        private DateTime lastRun = DateTime.MinValue;
        public void Reset() { lastRun = DateTime.MinValue; }
        public bool ShouldRun(Indicator ind, UpdateArgs args)
        {
            HistoricalData hd = ind.HistoricalData;
            // Waits until the indicator has a value slot for every history bar, so Recalculate's
            // offsets fit.
            if (hd == null || ind.Count < hd.Count) return false;
            DateTime nowUtc = DateTime.UtcNow;
            // Only historical-bar updates are throttled to one run per second; every other reason
            // runs at once and restarts the interval.
            if (args.Reason == UpdateReason.HistoricalBar
                && (nowUtc - lastRun).TotalMilliseconds < 1000) return false;
            lastRun = nowUtc;
            return true;
        }
    }
}
