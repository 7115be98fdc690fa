// Stand-in for the trading platform's SDK, which can't be had here: the indicator base class and
// the types its members take, with only what the Selvenix plug-in calls. The host's part, running
// an indicator over the bars, is plain: see HistoricalData.AddIndicator.
using System;
using System.Collections.Generic;
using System.Drawing;
using TradingPlatform.BusinessLayer.Chart;

namespace TradingPlatform.BusinessLayer
{
    public class Indicator
    {
        private readonly List<LineSeries> lines = new List<LineSeries>();

        public string Name { get; set; }
        public string Description { get; set; }
        public bool SeparateWindow { get; set; }
        public virtual string ShortName { get { return Name; } }

        public LineSeries[] LinesSeries { get { return lines.ToArray(); } }
        public HistoricalData HistoricalData { get; private set; }
        public Symbol Symbol { get; private set; }
        public IChart CurrentChart { get; internal set; }

        /// <summary>The number of bars processed so far; the newest of them has offset 0.</summary>
        public int Count { get; private set; }

        protected void AddLineSeries(string name, Color color, int width, LineStyle style)
        {
            lines.Add(new LineSeries(this, color, width));
        }

        /// <summary>Offset counts back from the newest processed bar.</summary>
        protected void SetValue(double value, int lineIndex = 0, int offset = 0)
        {
            lines[lineIndex].Set(offset, value);
        }

        /// <summary>The line's value at offset bars back from the newest; NaN where none was set.</summary>
        public double GetValue(int offset = 0, int lineIndex = 0)
        {
            return lines[lineIndex].Get(offset);
        }

        /// <summary>Runs the indicator over its history again, from OnInit on.</summary>
        public void Refresh()
        {
            if (HistoricalData != null)
                Run();
        }

        protected virtual void OnInit() { }
        protected virtual void OnUpdate(UpdateArgs args) { }
        public virtual void OnPaintChart(PaintChartEventArgs args) { }

        internal void Attach(HistoricalData history)
        {
            HistoricalData = history;
            Symbol = history.Symbol;
            Run();
        }

        private void Run()
        {
            // As the platform loads history: OnInit, then one historical update per bar with
            // Count growing to the number of bars.
            Count = 0;
            foreach (LineSeries l in lines)
                l.Clear(HistoricalData.Count);
            OnInit();
            for (int i = 0; i < HistoricalData.Count; i++)
            {
                Count = i + 1;
                OnUpdate(new UpdateArgs(UpdateReason.HistoricalBar));
            }
        }
    }

    public sealed class LineSeries
    {
        private readonly Indicator owner;
        private double[] values = new double[0];
        private Color?[] markers = new Color?[0];

        internal LineSeries(Indicator owner, Color color, int width)
        {
            this.owner = owner;
            Color = color;
            Width = width;
        }

        public Color Color { get; }
        internal int Width { get; }

        /// <summary>Colours the line at offset bars back from the newest.</summary>
        public void SetMarker(int offset, Color color)
        {
            int i = owner.Count - 1 - offset;
            if (i >= 0 && i < markers.Length)
                markers[i] = color;
        }

        internal void Clear(int bars)
        {
            values = new double[bars];
            Array.Fill(values, double.NaN);
            markers = new Color?[bars];
        }

        internal void Set(int offset, double value)
        {
            int i = owner.Count - 1 - offset;
            if (i >= 0 && i < values.Length)
                values[i] = value;
        }

        internal double Get(int offset)
        {
            int i = owner.Count - 1 - offset;
            return i >= 0 && i < values.Length ? values[i] : double.NaN;
        }

        /// <summary>Value and marker of bar i, counted from the oldest bar.</summary>
        internal double ValueAt(int i) { return values[i]; }
        internal Color? MarkerAt(int i) { return markers[i]; }
        internal int Length { get { return values.Length; } }
    }

    public enum LineStyle { Solid }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class InputParameterAttribute : Attribute
    {
        // The platform shows these in its settings dialog; the stand-in has no dialog, so they are
        // not kept. A setting is the field itself.
        public InputParameterAttribute(string name = "", int sortIndex = 0, double minimum = int.MinValue,
            double maximum = int.MaxValue, double increment = 0.01, int decimalPlaces = 2, object[] variants = null)
        {
        }
    }

    public enum UpdateReason { HistoricalBar, NewTick, NewBar }

    public sealed class UpdateArgs
    {
        public UpdateArgs(UpdateReason reason) { Reason = reason; }
        public UpdateReason Reason { get; }
    }

    public sealed class PaintChartEventArgs : EventArgs
    {
        public PaintChartEventArgs(Graphics graphics, Rectangle rectangle, int windowIndex)
        {
            Graphics = graphics;
            Rectangle = rectangle;
            WindowIndex = windowIndex;
        }

        public Graphics Graphics { get; }
        /// <summary>The window's plot with its price axis.</summary>
        public Rectangle Rectangle { get; }
        public int WindowIndex { get; }
    }
}
