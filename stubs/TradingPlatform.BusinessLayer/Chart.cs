// Stand-in for the trading platform's SDK, which can't be had here: the chart interfaces the
// plug-in calls, and HostChart, a plain chart of the host's that lays out its windows and paints
// the bars, the indicators' lines and then the indicators' own painting onto a Graphics.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace TradingPlatform.BusinessLayer.Chart
{
    public interface IChart
    {
        string ID { get; }
        /// <summary>The main window first, then one window for each indicator in its own window.</summary>
        IChartWindow[] Windows { get; }
        IChartWindow MainWindow { get; }
        /// <summary>Width of one bar's body in pixels.</summary>
        int BarsWidth { get; }
        /// <summary>Empty bars after the last one.</summary>
        int RightOffset { get; }
        ChartTimeZone CurrentTimeZone { get; }
    }

    public interface IChartWindow
    {
        IChartWindowCoordinatesConverter CoordinatesConverter { get; }
        /// <summary>The plot, without the price axis.</summary>
        Rectangle ClientRectangle { get; }
    }

    public interface IChartWindowCoordinatesConverter
    {
        /// <summary>The left side of the body of the bar that opens at time.</summary>
        double GetChartX(DateTime time);
        double GetChartY(double price);
        double GetPrice(double y);
    }

    public sealed class ChartTimeZone
    {
        public ChartTimeZone(TimeZoneInfo timeZoneInfo) { TimeZoneInfo = timeZoneInfo; }
        public TimeZoneInfo TimeZoneInfo { get; }
    }

    /// <summary>
    /// A chart of the given size in pixels over one history. Bars are evenly spaced with RightOffset
    /// empty bars after the last; each window maps prices linearly over its own range with a
    /// price-axis strip on its right.
    /// </summary>
    public sealed class HostChart : IChart
    {
        private const int AxisWidth = 70;
        private static int lastId;

        private readonly HistoricalData history;
        private readonly int width;
        private readonly int height;
        private readonly DateTime[] times;
        private readonly double low = double.MaxValue, high = double.MinValue;
        private readonly List<Indicator> indicators = new List<Indicator>();
        private Window[] windows;

        public HostChart(HistoricalData history, int width, int height)
        {
            this.history = history;
            this.width = width;
            this.height = height;
            ID = "chart " + Interlocked.Increment(ref lastId);
            times = new DateTime[history.Count];
            for (int i = 0; i < times.Length; i++)
            {
                IHistoryItem item = history[i, SeekOriginHistory.Begin];
                times[i] = item != null ? item.TimeLeft : (i > 0 ? times[i - 1] : DateTime.MinValue);
                if (item == null) continue;
                Extend(ref low, ref high, item[PriceType.High]);
                Extend(ref low, ref high, item[PriceType.Low]);
            }
            Layout();
        }

        public string ID { get; }
        public IChartWindow[] Windows { get { return windows; } }
        public IChartWindow MainWindow { get { return windows[0]; } }
        public int RightOffset { get { return 10; } }
        public int BarsWidth { get { return Math.Max(1, (int)(Pitch * 0.6)); } }
        public ChartTimeZone CurrentTimeZone { get; } = new ChartTimeZone(TimeZoneInfo.Utc);

        private double Pitch { get { return (double)(width - AxisWidth) / (history.Count + RightOffset); } }

        /// <summary>Adds the indicator to this chart and attaches it to the chart's history.</summary>
        public void AddIndicator(Indicator indicator)
        {
            indicator.CurrentChart = this;
            indicators.Add(indicator);
            history.AddIndicator(indicator);
            Layout();
        }

        /// <summary>Paints the bars, each indicator's lines and markers, then each indicator's own painting.</summary>
        public void Paint(Graphics g)
        {
            Layout();
            g.Clear(Color.FromArgb(24, 26, 32));
            using (var axis = new SolidBrush(Color.FromArgb(36, 38, 46)))
            using (var border = new Pen(Color.FromArgb(70, 72, 80)))
                foreach (Window w in windows)
                {
                    Rectangle r = w.ClientRectangle;
                    g.FillRectangle(axis, r.Right, r.Top, AxisWidth, r.Height);
                    g.DrawRectangle(border, r);
                }
            PaintBars(g, windows[0]);
            foreach (Indicator ind in indicators)
                PaintLines(g, ind, windows[WindowOf(ind)]);
            foreach (Indicator ind in indicators)
            {
                int k = WindowOf(ind);
                g.SetClip(windows[k].PaintRectangle);
                ind.OnPaintChart(new PaintChartEventArgs(g, windows[k].PaintRectangle, k));
                g.ResetClip();
            }
        }

        private double BarCentre(int i) { return Pitch * i + Pitch / 2.0; }

        private int WindowOf(Indicator ind)
        {
            if (!ind.SeparateWindow)
                return 0;
            int k = 0;
            foreach (Indicator other in indicators)
            {
                if (other.SeparateWindow) k++;
                if (other == ind) break;
            }
            return k;
        }

        private void Layout()
        {
            List<Indicator> separate = indicators.FindAll(i => i.SeparateWindow);
            int sub = separate.Count == 0 ? 0 : height / (3 + separate.Count);
            int plotWidth = width - AxisWidth;
            windows = new Window[1 + separate.Count];
            windows[0] = new Window(this, new Rectangle(0, 0, plotWidth, height - sub * separate.Count), low, high);
            for (int k = 0; k < separate.Count; k++)
            {
                double min = double.MaxValue, max = double.MinValue;
                foreach (LineSeries l in separate[k].LinesSeries)
                    for (int i = 0; i < l.Length; i++)
                        Extend(ref min, ref max, l.ValueAt(i));
                windows[k + 1] = new Window(this, new Rectangle(0, height - sub * (separate.Count - k), plotWidth, sub), min, max);
            }
        }

        private static void Extend(ref double min, ref double max, double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }

        private void PaintBars(Graphics g, Window w)
        {
            float body = BarsWidth;
            g.SetClip(w.ClientRectangle);
            using (var up = new SolidBrush(Color.FromArgb(38, 166, 154)))
            using (var down = new SolidBrush(Color.FromArgb(239, 83, 80)))
            using (var upWick = new Pen(up))
            using (var downWick = new Pen(down))
                for (int i = 0; i < history.Count; i++)
                {
                    IHistoryItem item = history[i, SeekOriginHistory.Begin];
                    if (item == null) continue;
                    double o = item[PriceType.Open], c = item[PriceType.Close];
                    float x = (float)BarCentre(i);
                    float yo = (float)w.GetChartY(o), yc = (float)w.GetChartY(c);
                    g.DrawLine(c >= o ? upWick : downWick, x, (float)w.GetChartY(item[PriceType.High]), x, (float)w.GetChartY(item[PriceType.Low]));
                    g.FillRectangle(c >= o ? up : down, x - body / 2, Math.Min(yo, yc), body, Math.Max(1, Math.Abs(yo - yc)));
                }
            g.ResetClip();
        }

        private void PaintLines(Graphics g, Indicator ind, Window w)
        {
            g.SetClip(w.ClientRectangle);
            foreach (LineSeries l in ind.LinesSeries)
                using (var pen = new Pen(l.Color, l.Width))
                {
                    PointF? prev = null;
                    for (int i = 0; i < l.Length; i++)
                    {
                        double v = l.ValueAt(i);
                        if (double.IsNaN(v)) { prev = null; continue; }
                        float x = (float)BarCentre(i), y = (float)w.GetChartY(v);
                        if (prev.HasValue)
                            g.DrawLine(pen, prev.Value, new PointF(x, y));
                        prev = new PointF(x, y);
                        Color? marker = l.MarkerAt(i);
                        if (marker.HasValue)
                            using (var b = new SolidBrush(marker.Value))
                                g.FillEllipse(b, x - 2, y - 2, 4, 4);
                    }
                }
            g.ResetClip();
        }

        private sealed class Window : IChartWindow, IChartWindowCoordinatesConverter
        {
            private readonly HostChart chart;
            private readonly double min;
            private readonly double max;

            public Window(HostChart chart, Rectangle plot, double min, double max)
            {
                this.chart = chart;
                ClientRectangle = plot;
                // No values give the range 0 to 1, one value a range around it; 5% is left free
                // above and below.
                if (min > max) { min = 0; max = 1; }
                if (min == max) { min -= 1; max += 1; }
                double pad = (max - min) * 0.05;
                this.min = min - pad;
                this.max = max + pad;
            }

            public Rectangle ClientRectangle { get; }
            public Rectangle PaintRectangle
            {
                get { return new Rectangle(ClientRectangle.X, ClientRectangle.Y, ClientRectangle.Width + AxisWidth, ClientRectangle.Height); }
            }
            public IChartWindowCoordinatesConverter CoordinatesConverter { get { return this; } }

            public double GetChartX(DateTime time)
            {
                int i = Array.BinarySearch(chart.times, time);
                if (i < 0) i = ~i;
                return chart.BarCentre(i) - chart.BarsWidth / 2.0;
            }

            public double GetChartY(double price)
            {
                return ClientRectangle.Top + (max - price) / (max - min) * ClientRectangle.Height;
            }

            public double GetPrice(double y)
            {
                return max - (y - ClientRectangle.Top) / ClientRectangle.Height * (max - min);
            }
        }
    }
}
