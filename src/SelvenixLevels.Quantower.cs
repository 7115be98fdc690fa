/*
 * Draws price levels found by the native library on the price chart. OnUpdate asks the gate
 * whether to recalculate. Recalculate sends the bars to the native handle under the shared engine
 * lock, reads the levels back and publishes them as one new Result. OnPaintChart reads that
 * snapshot once and sorts the levels newest first. It then spends per-kind counters on them, so
 * only the newest few of each kind get lines, extensions and axis labels. Dots for blocked levels
 * are drawn last, after every line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using TradingPlatform.BusinessLayer;

namespace Quantower
{
    /// <summary>
    /// Selvenix Levels: draws active and broken high and low levels, their extensions and
    /// axis price labels. The levels come from the native LPL_Calculate. Levels flagged as
    /// blocked get a dot at their end.
    /// </summary>
    public class SelvenixLevels : Indicator
    {
        /// <summary>
        /// Shows both periods in the name, e.g. "Selvenix Levels (3/3)" with the defaults.
        /// </summary>
        public override string ShortName => "Selvenix Levels (" + PeriodsBefore + "/" + PeriodsAfter + ")";

        // ---- Calculation

        [InputParameter("Periods Before", 1, 1, 50, 1, 0)]
        public int PeriodsBefore = 3;

        /// <summary>
        /// Both period values are copied into LplParams on each recalculation; the attribute allows
        /// 1 to 50 in whole steps.
        /// </summary>
        [InputParameter("Periods After", 2, 1, 50, 1, 0)]
        public int PeriodsAfter = 3;

        // ---- Levels: high

        [InputParameter("Show Broken Levels", 3, 0, 100, 5, 0)]
        public int ShowBroken = 10;

        /// <summary>
        /// How many of the newest active high levels get a line; each one drawn uses up one from a
        /// per-paint counter.
        /// </summary>
        [InputParameter("Show High Levels", 10, 0, 100, 1, 0)]
        public int ShowHigh = 5;

        /// <summary>
        /// Pen width for active high lines only; broken levels are always drawn 2 pixels wide.
        /// </summary>
        [InputParameter("High Line Width", 11, 1, 10, 1, 0)]
        public int HighWidth = 5;

        /// <summary>
        /// Limits extensions to the newest active highs that have Extended set. Each one runs a
        /// thin line to the chart edge and adds an axis label.
        /// </summary>
        [InputParameter("Show High Extensions", 12, 0, 100, 1, 0)]
        public int ShowHighExt = 2;

        /// <summary>
        /// Applies to every broken high that is drawn and has Extended set; unlike the active
        /// extensions it is not counted down.
        /// </summary>
        [InputParameter("Show Last High Broken Extension", 13)]
        public bool ExtLastBrokenHigh = true;

        [InputParameter("High Color", 14)]
        public Color ColHigh = Color.FromArgb(67, 183, 122);

        // ---- Levels: low

        [InputParameter("Show Low Levels", 20, 0, 100, 1, 0)]
        public int ShowLow = 5;

        [InputParameter("Low Line Width", 21, 1, 10, 1, 0)]
        public int LowWidth = 5;

        [InputParameter("Show Low Extensions", 22, 0, 100, 1, 0)]
        public int ShowLowExt = 2;

        [InputParameter("Show Last Low Broken Extension", 23)]
        public bool ExtLastBrokenLow = true;

        [InputParameter("Low Color", 24)]
        public Color ColLow = Color.FromArgb(155, 11, 22);

        /// <summary>
        /// Used for every broken-level extension and its axis label, whether high or low.
        /// </summary>
        [InputParameter("Broken Extension Lines", 30)]
        public Color ColBrokenExt = Color.FromArgb(125, 0, 255);

        // ---- Level description

        [InputParameter("Show price labels on axis", 31)]
        public bool ShowAxisLabel = true;

        [InputParameter("Price label decimals", 32, 0, 6, 1, 0)]
        public int LabelDecimals = 2;

        /// <summary>
        /// Also sets the height of the axis label band in AxisLabel.
        /// </summary>
        [InputParameter("Levels label font size", 33, 6, 20, 1, 0)]
        public int FontSize = 9;

        /// <summary>
        /// A negative Code is an error code, otherwise it is the number of levels read back; Bars
        /// supplies the geometry used to paint them.
        /// </summary>
        private sealed class Result
        {
            public int Code;
            public BarSet Bars;
            public LplLevel[] Levels = new LplLevel[0];
        }

        /// <summary>
        /// Replaced as a whole by Recalculate and read once per paint, so a paint never mixes Code,
        /// Bars and Levels from different runs.
        /// </summary>
        private volatile Result result;

        /// <summary>
        /// The last error code logged; a repeat of the same error is not logged again until a
        /// success resets it to 0.
        /// </summary>
        private int lastLoggedError = 0;
        private string lastLogged;

        private readonly RecalcGate gate = new RecalcGate();

        public SelvenixLevels()
        {
            Name = "Selvenix Levels";
            Description = "Selvenix Levels: active and broken high and low levels";
            SeparateWindow = false;
        }

        /// <summary>
        /// Clearing the snapshot and log state makes a re-initialised indicator recalculate and log
        /// its status again.
        /// </summary>
        protected override void OnInit()
        {
            result = null;
            gate.Reset();
            lastLoggedError = 0;
            lastLogged = null;
        }

        protected override void OnUpdate(UpdateArgs args)
        {
            if (!gate.ShouldRun(this, args))
                return;
            Recalculate();
        }

        /// <summary>
        /// Builds a new Result off to the side and assigns it only at the end, so painting keeps
        /// the previous snapshot until this one is complete.
        /// </summary>
        private void Recalculate()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = new Result();
            // A null bar set is reported as ErrNoData and nothing is sent to the native side.
            r.Bars = SelvenixEngine.BuildBars(HistoricalData, Count);
            if (r.Bars == null)
            {
                r.Code = SelvenixEngine.ErrNoData;
            }
            else
            {
                var p = new LplParams { PeriodsBefore = PeriodsBefore, PeriodsAfter = PeriodsAfter };
                // Held across EnsureHandle, SetData, LplCalculate and LplGetLevels so these steps
                // run as one sequence on the handle.
                lock (SelvenixEngine.Lock)
                {
                    int code = SelvenixEngine.EnsureHandle(out IntPtr h);
                    if (code == 0)
                    {
                        if (SelvenixNative.SetData(h, r.Bars.Bars, r.Bars.Count) < 0)
                        {
                            code = SelvenixEngine.ErrCalculation;
                        }
                        else
                        {
                            int n = SelvenixNative.LplCalculate(h, ref p);
                            if (n < 0)
                            {
                                code = SelvenixEngine.ErrCalculation;
                            }
                            else
                            {
                                var levels = new LplLevel[n];
                                // With zero levels the read is skipped and Levels stays the empty
                                // array.
                                int got = n > 0 ? SelvenixNative.LplGetLevels(h, levels, n) : 0;
                                if (got < 0)
                                    code = SelvenixEngine.ErrCalculation;
                                else
                                {
                                    // If fewer levels come back than announced, the array is
                                    // trimmed; e.g. 12 announced and 10 returned gives 10 levels
                                    // and Code 10.
                                    if (got < n)
                                        Array.Resize(ref levels, got);
                                    r.Levels = levels;
                                    code = got;
                                }
                            }
                        }
                    }
                    r.Code = code;
                }
            }
            result = r;
            string sym = Symbol != null ? Symbol.Name : "?";
            if (r.Code < 0)
            {
                // Logs only when the error differs from the last one, so a failing chart does not
                // repeat the same message on every update.
                if (r.Code != lastLoggedError)
                    SelvenixEngine.Log("Selvenix Levels: " + sym + ": " + SelvenixEngine.ErrorDetail(r.Code), true);
                lastLoggedError = r.Code;
            }
            else
            {
                // Resetting here lets the same error be logged again if it comes back after a
                // success.
                lastLoggedError = 0;
                SelvenixEngine.LogIfChanged(ref lastLogged, string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Selvenix Levels: {0}: {1} bars sent, periods {2}/{3}, {4} levels",
                    sym, r.Bars.Count, PeriodsBefore, PeriodsAfter, r.Code), sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// x1 and x2 are bar indices, not pixels. The segment is cut at EdgeIndex and skipped if
        /// nothing is left. E.g. 95..120 with the edge at 100 draws 95..100, while 100..120 draws
        /// nothing.
        /// </summary>
        private static void Segment(Graphics g, ChartGeometry geo, double x1, double x2,
            double price, Color col, int width, bool dashed)
        {
            if (x1 >= geo.EdgeIndex)
                return;
            x2 = Math.Min(x2, geo.EdgeIndex);
            if (x2 <= x1)
                return;
            using (var p = new Pen(col, width))
            {
                if (dashed)
                    p.DashStyle = DashStyle.Dash;
                float py = (float)geo.Y(price);
                g.DrawLine(p, (float)geo.X(x1), py, (float)geo.X(x2), py);
            }
        }

        private static void Dot(Graphics g, ChartGeometry geo, double x, double price, Color col)
        {
            // A dot exactly at the edge is still drawn; it is an 8-pixel circle centred on the
            // level's end.
            if (x > geo.EdgeIndex)
                return;
            using (var b = new SolidBrush(col))
                g.FillEllipse(b, (float)geo.X(x) - 4, (float)geo.Y(price) - 4, 8, 8);
        }

        private void AxisLabel(Graphics g, ChartGeometry geo, Region original, double price, Color col, Font font)
        {
            if (!ShowAxisLabel || price < geo.YMin || price > geo.YMax)
                return;
            float py = (float)geo.Y(price);
            // Half the band height: with FontSize 9 this is 9 × 96/72 × 0.75 + 2 = 11, so the band
            // is 22 pixels tall.
            float half = FontSize * 96f / 72f * 0.75f + 2f;
            string text = SelvenixEngine.FormatFixed(price, LabelDecimals);
            float left, right;
            if (geo.HasAxis)
            {
                left = geo.AxisLeft + 1;
                right = geo.AxisRight - 1;
            }
            else
            {
                right = geo.Plot.Right - 1;
                // Without a price axis the label sits at the plot's right edge, text width plus 8
                // wide. It is dropped if it would reach the last bar.
                left = right - SelvenixEngine.TextWidth(g, text, font) - 8;
                if (left < geo.XLast + geo.PxPerBar / 2 + 2)
                    return;
            }
            // The plot clip is swapped for the clip from before painting so the label can be drawn
            // on the axis, then put back.
            using var save = g.Clip;
            g.Clip = original;
            using (var b = new SolidBrush(col))
                g.FillRectangle(b, left, py - half, right - left, 2 * half);
            SelvenixEngine.DrawText(g, text, font, Brushes.White, (left + right) / 2, py - font.GetHeight(g) / 2,
                SelvenixEngine.HAlign.Center, SelvenixEngine.VAlign.Top);
            g.Clip = save;
        }

        /// <summary>
        /// Remaining budgets for one paint. DrawLevel counts them down, so they depend on the order
        /// in which levels are drawn.
        /// </summary>
        private sealed class Counters
        {
            public int High, Low, Broken, HighExt, LowExt;
        }

        // Level kinds: 0 = high active, 1 = low active, 2 = high broken.
        private bool DrawLevel(Graphics g, ChartGeometry geo, Region original, Font font, Counters c, LplLevel l)
        {
            // Kind 0 or 2 counts as high and 0 or 1 as active; any other kind is handled as a
            // broken low.
            bool high = l.Kind == 0 || l.Kind == 2;
            bool active = l.Kind == 0 || l.Kind == 1;
            var col = high ? ColHigh : ColLow;

            // Returns false without drawing once the counter for the level's kind is used up, so
            // the caller adds no dot for it.
            int width = 2;
            bool show = false;
            if (active)
            {
                if (high && c.High > 0) { show = true; width = HighWidth; c.High--; }
                else if (!high && c.Low > 0) { show = true; width = LowWidth; c.Low--; }
            }
            else if (c.Broken > 0)
            {
                // High and low broken levels share the one ShowBroken budget.
                show = true; width = 2; c.Broken--;
            }
            if (!show)
                return false;

            Segment(g, geo, l.StartIndex, l.EndIndex, l.Price, col, width, false);

            if (l.Extended != 0)
            {
                // An active extension needs both the Extended flag and a remaining extension count
                // for its side.
                bool extendActive = active && (high ? c.HighExt > 0 : c.LowExt > 0);
                bool extendBroken = !active && (high ? ExtLastBrokenHigh : ExtLastBrokenLow);
                if (extendActive)
                {
                    Segment(g, geo, l.EndIndex, geo.EdgeIndex, l.Price, col, 1, false);
                    AxisLabel(g, geo, original, l.Price, col, font);
                    if (high) c.HighExt--; else c.LowExt--;
                }
                else if (extendBroken)
                {
                    // When the hit bar differs from the start bar, the extension is solid up to
                    // the hit and dashed after it. Otherwise it is one solid line to the edge.
                    if (l.HitIndex != l.StartIndex)
                    {
                        Segment(g, geo, l.EndIndex, l.HitIndex, l.Price, ColBrokenExt, 1, false);
                        Segment(g, geo, l.HitIndex, geo.EdgeIndex, l.Price, ColBrokenExt, 1, true);
                    }
                    else
                    {
                        Segment(g, geo, l.EndIndex, geo.EdgeIndex, l.Price, ColBrokenExt, 1, false);
                    }
                    AxisLabel(g, geo, original, l.Price, ColBrokenExt, font);
                }
            }
            return true;
        }

        public override void OnPaintChart(PaintChartEventArgs args)
        {
            base.OnPaintChart(args);
            // Takes the snapshot once so a recalculation during this paint cannot change it
            // halfway.
            var r = result;
            if (r == null || CurrentChart == null)
                return;

            Graphics g = args.Graphics;
            // The graphics state is saved so the clip and smoothing set here are undone in
            // finally, even after an exception.
            var save = g.Save();
            try
            {
                using (var font = SelvenixEngine.MakeFont(FontSize, false))
                {
                    // An error snapshot shows a message in place of the levels.
                    if (r.Code < 0)
                    {
                        using (var b = new SolidBrush(Color.OrangeRed))
                            SelvenixEngine.DrawText(g, "Selvenix Levels: " + SelvenixEngine.ErrorText(r.Code),
                                font, b, args.Rectangle.Left + 6, SelvenixEngine.StatusTop(this, args.Rectangle) + 20,
                                SelvenixEngine.HAlign.Left, SelvenixEngine.VAlign.Top);
                        return;
                    }
                    var geo = ChartGeometry.Create(this, args, r.Bars);
                    if (geo == null)
                        return;
                    using var original = g.Clip;
                    // Level lines are clipped to the plot area; AxisLabel switches the clip back
                    // only for the labels.
                    g.SetClip(geo.Plot);
                    g.SmoothingMode = SmoothingMode.AntiAlias;

                    // The most recent levels come first, so the counters keep the newest ones;
                    // within a start bar, highs go before lows.
                    var order = new List<LplLevel>(r.Levels);
                    // Sorts by start bar, descending; at the same start bar a high comes before a
                    // low.
                    order.Sort((a, b) =>
                    {
                        if (a.StartIndex != b.StartIndex)
                            return b.StartIndex.CompareTo(a.StartIndex);
                        bool ah = a.Kind == 0 || a.Kind == 2;
                        bool bh = b.Kind == 0 || b.Kind == 2;
                        return ah == bh ? 0 : (ah ? -1 : 1);
                    });

                    // Fresh budgets on each paint, taken from the current input values.
                    var c = new Counters { High = ShowHigh, Low = ShowLow, Broken = ShowBroken,
                        HighExt = ShowHighExt, LowExt = ShowLowExt };

                    var deferred = new List<LplLevel>();
                    foreach (var l in order)
                    {
                        // Dots are collected and drawn after all lines so no later line covers
                        // them; only levels that were drawn are collected.
                        if (DrawLevel(g, geo, original, font, c, l) && l.Blocked != 0)
                            deferred.Add(l);
                    }
                    foreach (var l in deferred)
                        Dot(g, geo, l.EndIndex, l.Price,
                            l.Kind == 0 || l.Kind == 2 ? ColHigh : ColLow);

                    g.Clip = original;
                }
            }
            catch (Exception ex)
            {
                SelvenixEngine.Log("Selvenix Levels: paint error: " + ex.Message, true);
            }
            finally
            {
                // Undoes the clip and smoothing mode for whatever draws on the chart next.
                g.Restore(save);
            }
        }
    }
}
