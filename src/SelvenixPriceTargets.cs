/*
 * Runs a price-target engine over the chart's bars and paints the targets it returns. OnUpdate
 * asks a RecalcGate whether to run. Recalculate then builds bars and copies the inputs into an
 * LptParams. Under SelvenixEngine.Lock it passes the parameters and bars to a native handle,
 * calculates, and reads the targets and each target's stoploss points into a new Result. That
 * Result is published through a volatile field, and OnPaintChart reads that one snapshot to draw
 * either an error line or each visible target's lines, labels, axis marker, stoploss polyline and
 * breach dot.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Utils;

namespace Quantower
{
    public class SelvenixPriceTargets : Indicator
    {
        public override string ShortName => "Selvenix Price Targets®";

        // Target states as reported by the engine.
        private const int StateAchieved = 1;
        private const int StateActivated = 2;
        private const int StateUnactivated = 4;
        private const int StateActNegated = 8;
        private const int StateNegNotAct = 16;

        // Result codes.
        private const int CodeNotLicensed = -1;
        private const int CodeBadData = -2;
        private const int CodeNoBars = -5;
        private const int CodeParamsRejected = -6;

        /// <summary>
        /// These five flags filter only painting and the shown count; BuildParams does not copy
        /// them into LptParams.
        /// </summary>
        [InputParameter("Show Achieved", 1)] public bool ShowAchieved = true;
        [InputParameter("Show Activated", 2)] public bool ShowActivated = true;
        [InputParameter("Show Unactivated", 3)] public bool ShowUnactivated = true;
        [InputParameter("Show ActivatedNegated", 4)] public bool ShowActNegated = false;
        [InputParameter("Show NegatedNotActivated", 5)] public bool ShowNegNotAct = false;

        [InputParameter("Reversal", 14, 1, 50, 1, 0)] public int Reversal = 3;
        [InputParameter("TargetPriceFactor", 15, 0.1, 20.0, 0.1, 1)] public double TargetPriceFactor = 2.0;
        [InputParameter("TimePriceMethodUp", 16, 0.1, 20.0, 0.1, 1)] public double TimePriceMethodUp = 2.0;
        [InputParameter("TimePriceMethodDown", 17, 0.1, 20.0, 0.1, 1)] public double TimePriceMethodDown = 2.0;
        [InputParameter("ThrustAngleFactorUp", 18, 0.1, 20.0, 0.1, 1)] public double ThrustAngleFactorUp = 2.0;
        [InputParameter("ThrustAngleFactorDown", 19, 0.1, 20.0, 0.1, 1)] public double ThrustAngleFactorDown = 2.0;
        [InputParameter("TimeToTargetFactorUp", 20, 0.1, 50.0, 0.1, 1)] public double TimeToTargetFactorUp = 4.0;
        [InputParameter("TimeToTargetFactorDown", 21, 0.1, 50.0, 0.1, 1)] public double TimeToTargetFactorDown = 4.0;
        [InputParameter("FollowCloseIgnoreLastX", 22, 0, 500, 1, 0)] public int FollowCloseIgnoreLastX = 10;
        /// <summary>
        /// The variant values go unchanged into LptParams.TargetMode; the same holds for the other
        /// variant inputs below.
        /// </summary>
        [InputParameter("TargetMode", 10, variants: new object[]
        {
            "TimePriceMovement", 0,
            "ThrustAngle", 1,
            "ThrustTimeFactor", 2,
            "FollowClosePrice", 3,
            "HistoricalTimeToTargetAverage", 4
        })] public int TargetMode = 0;
        [InputParameter("ProcessingOn", 11, variants: new object[]
        {
            "Close", 0,
            "HighLow", 1,
            "LowHigh", 3
        })] public int ProcessingOn = 0;
        [InputParameter("NegationProcessedField", 12, variants: new object[] { "OpenClose", 0, "HighLow", 1 })] public int NegationProcessedField = 0;
        [InputParameter("ActivationProcessedField", 13, variants: new object[] { "OpenClose", 0, "HighLow", 1 })] public int ActivationProcessedField = 0;

        [InputParameter("AutomaticUnitSize", 30)] public bool AutomaticUnitSize = true;
        /// <summary>
        /// Passed through SelvenixEngine.UnitSizeFor together with whether the bars are intraday;
        /// AutomaticUnitSize is sent as a separate 0 or 1 field.
        /// </summary>
        [InputParameter("UnitSize (0 = 0.05 intraday, 0.5 daily)", 31, 0.0, 1000.0, 0.001, 3)] public double UnitSize = 0.0;
        [InputParameter("Log", 32)] public bool LogScale = true;

        [InputParameter("StoplossMethod", 40, variants: new object[]
        {
            "None", 0,
            "Percentage", 1,
            "Simple", 2,
            "Weighted", 3,
            "Exponential", 4,
            "Dynamic", 5
        })] public int StoplossMethod = 3;
        [InputParameter("StoplossInitialValue", 41, variants: new object[]
        {
            "Activation", 0,
            "Pullback", 1
        })] public int StoplossInitialValue = 1;
        [InputParameter("StoplossLongPercentage", 42, 0.1, 100.0, 0.1, 1)] public double StoplossLongPercentage = 2.5;
        [InputParameter("StoplossShortPercentage", 43, 0.1, 100.0, 0.1, 1)] public double StoplossShortPercentage = 2.5;
        [InputParameter("StoplossPeriod", 44, 1, 500, 1, 0)] public int StoplossPeriod = 18;

        [InputParameter("Show stoploss line", 45)] public bool ShowStops = true;
        [InputParameter("Stoploss line colour", 46)] public Color ColStop = Color.FromArgb(255, 105, 180);
        [InputParameter("Stoploss line width", 47, 1, 5, 1, 0)] public int StopWidth = 1;

        [InputParameter("Show target % (not on Achieved)", 50)] public bool ShowPct = true;
        /// <summary>
        /// The date and target price labels appear only for targets whose target line is cut off at
        /// the data edge, not for fully visible ones.
        /// </summary>
        [InputParameter("Show target date on cut-off targets", 51)] public bool ShowDate = true;
        [InputParameter("Show target price under the date", 52)] public bool ShowTargetPrice = true;
        [InputParameter("Target price decimals", 53, 0, 6, 1, 0)] public int TargetPriceDecimals = 2;
        [InputParameter("Label font size", 54, 6, 40, 1, 0)] public int FontSize = 12;
        [InputParameter("Axis marker length (px)", 55, 2, 100, 1, 0)] public int AxisMarkerLength = 10;

        [InputParameter("Achieved Up", 60)] public Color ColAchievedUp = Color.FromArgb(34, 125, 1);
        [InputParameter("Achieved Down", 61)] public Color ColAchievedDown = Color.FromArgb(119, 1, 0);
        [InputParameter("Activated Up", 62)] public Color ColActivatedUp = Color.FromArgb(81, 254, 0);
        [InputParameter("Activated Down", 63)] public Color ColActivatedDn = Color.FromArgb(244, 0, 1);
        [InputParameter("Unactivated", 64)] public Color ColUnactivated = Color.FromArgb(229, 101, 35);
        [InputParameter("ActivatedNegated", 65)] public Color ColActNegated = Color.FromArgb(192, 192, 192);
        [InputParameter("NegatedNotActivated", 66)] public Color ColNegNotAct = Color.FromArgb(128, 128, 128);

        /// <summary>
        /// Holds one recalculation's output. Code holds a negative error or the target count, and
        /// Stops is parallel to Targets by index. Targets and Stops start empty so counting and
        /// painting still work after a failure.
        /// </summary>
        private sealed class Result
        {
            public int Code;
            public BarSet Bars;
            public LptTarget[] Targets = new LptTarget[0];
            public LptPoint[][] Stops = new LptPoint[0][];
            public int Shown;
        }

        /// <summary>
        /// Each Recalculate replaces this whole and each paint reads it once, so a paint never sees
        /// a half-filled Result; it is null until the first run after OnInit.
        /// </summary>
        private volatile Result result;
        private readonly RecalcGate gate = new RecalcGate();
        /// <summary>
        /// geometryLogged limits the geometry log to once per init; lastLoggedError and lastLogged
        /// suppress repeated log lines.
        /// </summary>
        private bool geometryLogged;
        private int lastLoggedError;
        private string lastLogged;

        public SelvenixPriceTargets()
        {
            Name = "Selvenix Price Targets®";
            Description = "Selvenix Price Targets®: thrust, origin, activation and target lines, with stoplosses";
            SeparateWindow = false;
        }

        /// <summary>
        /// Clears the snapshot, the gate and all logging memory, so nothing from a previous run is
        /// painted and logging starts over.
        /// </summary>
        protected override void OnInit()
        {
            result = null;
            gate.Reset();
            geometryLogged = false;
            lastLoggedError = 0;
            lastLogged = null;
        }

        /// <summary>
        /// Recalculation runs within the update only when the gate allows it; otherwise the
        /// previous Result stays in place.
        /// </summary>
        protected override void OnUpdate(UpdateArgs args)
        {
            if (gate.ShouldRun(this, args))
                Recalculate();
        }

        private bool StateVisible(int state)
        {
            switch (state)
            {
                case StateAchieved: return ShowAchieved;
                case StateActivated: return ShowActivated;
                case StateUnactivated: return ShowUnactivated;
                case StateActNegated: return ShowActNegated;
                case StateNegNotAct: return ShowNegNotAct;
                default: return false;
            }
        }

        /// <summary>
        /// Only achieved and activated targets differ by direction; the other states share one
        /// colour either way, and unknown states fall back to gray.
        /// </summary>
        private Color StateColour(int state, bool up)
        {
            switch (state)
            {
                case StateAchieved: return up ? ColAchievedUp : ColAchievedDown;
                case StateActivated: return up ? ColActivatedUp : ColActivatedDn;
                case StateUnactivated: return ColUnactivated;
                case StateActNegated: return ColActNegated;
                case StateNegNotAct: return ColNegNotAct;
                default: return Color.Gray;
            }
        }

        /// <summary>
        /// Starts from SelvenixEngine.Defaults, so LptParams fields with no matching input, such as
        /// the DefaultUnitSize ones, keep the engine defaults. Booleans become 0 or 1 because the
        /// struct holds ints.
        /// </summary>
        private LptParams BuildParams(bool intraday)
        {
            LptParams p = SelvenixEngine.Defaults;
            p.AutomaticUnitSize = AutomaticUnitSize ? 1 : 0;
            p.UnitSize = SelvenixEngine.UnitSizeFor(UnitSize, intraday);
            p.Log = LogScale ? 1 : 0;
            p.TargetMode = TargetMode;
            p.ProcessingOn = ProcessingOn;
            p.NegationProcessedField = NegationProcessedField;
            p.ActivationProcessedField = ActivationProcessedField;
            p.Reversal = Reversal;
            p.TargetPriceFactor = TargetPriceFactor;
            p.TimePriceMethodUp = TimePriceMethodUp;
            p.TimePriceMethodDown = TimePriceMethodDown;
            p.ThrustAngleFactorUp = ThrustAngleFactorUp;
            p.ThrustAngleFactorDown = ThrustAngleFactorDown;
            p.TimeToTargetFactorUp = TimeToTargetFactorUp;
            p.TimeToTargetFactorDown = TimeToTargetFactorDown;
            p.FollowCloseIgnoreLastX = FollowCloseIgnoreLastX;
            p.StoplossMethod = StoplossMethod;
            p.StoplossInitialValue = StoplossInitialValue;
            p.StoplossLongPercentage = StoplossLongPercentage;
            p.StoplossShortPercentage = StoplossShortPercentage;
            p.StoplossPeriod = StoplossPeriod;
            return p;
        }

        /// <summary>
        /// Every path ends with r published, even on failure. p stays a zeroed struct unless the
        /// handle step succeeds, and it is only read in the success log.
        /// </summary>
        private void Recalculate()
        {
            Stopwatch sw = Stopwatch.StartNew();
            Result r = new Result();
            // A null bar set means nothing is sent to the engine and the code becomes CodeNoBars.
            r.Bars = SelvenixEngine.BuildBars(HistoricalData, Count);
            LptParams p = new LptParams();
            if (r.Bars == null)
            {
                r.Code = CodeNoBars;
            }
            else
            {
                // The engine lock spans setting parameters, setting data, calculating and reading
                // back, so no other caller's native calls or parameter-table writes can interleave
                // with this sequence.
                lock (SelvenixEngine.Lock)
                {
                    IntPtr handle;
                    // A nonzero code here skips all native calls and becomes Result.Code as it is.
                    int code = SelvenixEngine.EnsureHandle(out handle);
                    if (code == 0)
                    {
                        p = BuildParams(r.Bars.Intraday);
                        string ck = SelvenixEngine.ChartKey(this);
                        LptParams old;
                        // The version for this chart key is bumped only when the parameters differ
                        // from those last stored: the first sighting stores version 1, and each
                        // later change adds 1.
                        bool changed = !SelvenixEngine.ChartParams.TryGetValue(ck, out old) || !old.Equals(p);
                        SelvenixEngine.ChartParams[ck] = p;
                        if (changed)
                            SelvenixEngine.ChartParamsVersion.AddOrUpdate(ck, 1, (k, v) => v + 1);
                        // Order matters: parameters, then data, then Calculate. The first failing
                        // step sets the code and the rest are skipped.
                        if (SelvenixNative.SetParameters(handle, ref p) != 0) code = CodeParamsRejected;
                        else if (SelvenixNative.SetData(handle, r.Bars.Bars, r.Bars.Count) < 0) code = CodeBadData;
                        else
                        {
                            // Calculate returns the target count, for example 7, which sizes the
                            // targets buffer.
                            int calc = SelvenixNative.Calculate(handle);
                            // The licence refusal is kept as its own code; any other negative becomes
                            // bad data.
                            if (calc == CodeNotLicensed) code = CodeNotLicensed;
                            else if (calc < 0) code = CodeBadData;
                            else
                            {
                                LptTarget[] targets = new LptTarget[calc];
                                // With zero targets GetTargets is not called, and the run ends
                                // with code 0.
                                int got = calc > 0 ? SelvenixNative.GetTargets(handle, targets, calc) : 0;
                                if (got < 0) code = CodeBadData;
                                else
                                {
                                    // If fewer targets were copied than announced, the array is
                                    // trimmed so Targets.Length is the real count.
                                    if (got < calc) Array.Resize(ref targets, got);
                                    r.Targets = targets;
                                    r.Stops = new LptPoint[got][];
                                    for (int i = 0; i < got; i++)
                                    {
                                        // Uses two calls: a null buffer asks for the point count,
                                        // then a buffer of that size is filled. A negative count
                                        // gives an empty array, and a short fill is trimmed.
                                        int pn = SelvenixNative.GetStopLossPoints(handle, i, null, 0);
                                        LptPoint[] pts = new LptPoint[Math.Max(0, pn)];
                                        if (pn > 0)
                                        {
                                            int pg = SelvenixNative.GetStopLossPoints(handle, i, pts, pn);
                                            if (pg < pn) Array.Resize(ref pts, Math.Max(0, pg));
                                        }
                                        r.Stops[i] = pts;
                                    }
                                    // A successful run leaves the target count as the code, for
                                    // example 7.
                                    code = got;
                                }
                            }
                        }
                    }
                    r.Code = code;
                }
            }
            // Runs outside the lock; on failure Targets is empty, so Shown stays 0.
            foreach (LptTarget t in r.Targets)
                if (StateVisible(t.State)) r.Shown++;
            // Published before logging so the next paint can use the new result.
            result = r;
            string sym = Symbol != null ? Symbol.Name : "?";
            if (r.Code < 0)
            {
                // An error is logged only when it differs from the last one logged; a success
                // resets that memory, so the same error recurring later is logged again.
                if (r.Code != lastLoggedError) SelvenixEngine.Log("Selvenix Price Targets®: " + sym + ": " + SelvenixEngine.ErrorDetail(r.Code), true);
                lastLoggedError = r.Code;
            }
            else
            {
                lastLoggedError = 0;
                // Only reached with a non-null bar set, since CodeNoBars is negative. LogIfChanged
                // receives the message and the elapsed milliseconds.
                SelvenixEngine.LogIfChanged(ref lastLogged, string.Format(CultureInfo.InvariantCulture,
                    "Selvenix Price Targets®: {0}: {1} bars sent (first chart bar {2}, {3:yyyy-MM-dd HH:mm} to {4:yyyy-MM-dd HH:mm} UTC, {5}), unit size {6}, {7} targets, {8} shown",
                    sym, r.Bars.Count, r.Bars.First, r.Bars.Times[0], r.Bars.Times[r.Bars.Count - 1],
                    r.Bars.Intraday ? "intraday" : "daily or longer", p.UnitSize, r.Code, r.Shown), sw.ElapsedMilliseconds);
            }
        }

        // ---- painting ----
        private static double LineYAt(double x1, double y1, double x2, double y2, double x)
        {
            // Interpolates linearly along the line through both points; for example, (0,10) to
            // (10,20) at x=5 gives 10 + 10*5/10 = 15. A vertical line returns y1 to avoid dividing
            // by zero.
            if (x2 == x1) return y1;
            return y1 + (y2 - y1) * (x - x1) / (x2 - x1);
        }

        // Draw a native line, clipped at the right edge of the data (bar-index space) so that it never
        // crosses it. Returns 0 = visible (drawn if anything remains), 1 = cut off, 2 = entirely beyond.
        private static int DrawLptLine(Graphics g, ChartGeometry geo, LptLine ln, Pen pen)
        {
            // For example, with x1=90, x2=110 and edge=100, the second end moves to x=100 at its
            // interpolated price and the result is 1; x1=105, x2=120 returns 2 without drawing. An
            // end exactly on the edge is not clipped, and the second clip uses a first end that
            // stays on the same line.
            double x1 = ln.X1, y1 = ln.Y1, x2 = ln.X2, y2 = ln.Y2;
            double edge = geo.EdgeIndex;
            if (Math.Min(x1, x2) >= edge) return 2;
            int stat = 0;
            if (x1 > edge) { y1 = LineYAt(x1, y1, x2, y2, edge); x1 = edge; stat = 1; }
            if (x2 > edge) { y2 = LineYAt(x1, y1, x2, y2, edge); x2 = edge; stat = 1; }
            // A segment reduced to a single point is not drawn, but its status is still returned.
            if (x1 == x2 && y1 == y2) return stat;
            g.DrawLine(pen, (float)geo.X(x1), (float)geo.Y(y1), (float)geo.X(x2), (float)geo.Y(y2));
            return stat;
        }

        /// <summary>
        /// Reads result once into r so the whole paint uses one snapshot. The graphics state is
        /// saved and restored around all drawing, and any exception is logged rather than thrown
        /// out of the paint.
        /// </summary>
        public override void OnPaintChart(PaintChartEventArgs args)
        {
            base.OnPaintChart(args);
            Result r = result;
            if (r == null || CurrentChart == null) return;
            Graphics g = args.Graphics;
            GraphicsState gs = g.Save();
            try
            {
                using (Font font = SelvenixEngine.MakeFont(FontSize, false))
                {
                    // A failed run draws only the error text at the status position, with no
                    // lines.
                    if (r.Code < 0)
                    {
                        Rectangle rect = args.Rectangle;
                        using (SolidBrush err = new SolidBrush(Color.OrangeRed))
                            SelvenixEngine.DrawText(g, "Selvenix Price Targets®: " + SelvenixEngine.ErrorText(r.Code), font, err,
                                rect.Left + 6, SelvenixEngine.StatusTop(this, rect), SelvenixEngine.HAlign.Left, SelvenixEngine.VAlign.Top);
                        return;
                    }
                    ChartGeometry geo = ChartGeometry.Create(this, args, r.Bars);
                    // Without geometry, nothing is drawn for this frame.
                    if (geo == null) return;
                    // Logged once per init, on the first paint that has geometry.
                    if (!geometryLogged)
                    {
                        geometryLogged = true;
                        SelvenixEngine.Log("Selvenix Price Targets®: chart geometry " + geo.Describe() +
                            " barsWidth=" + CurrentChart.BarsWidth + " rightOffset=" + CurrentChart.RightOffset, false);
                    }
                    PaintTargets(g, geo, r, font);
                    // The status line shows the total targets (Result.Code) and how many pass the
                    // visibility filter.
                    using (SolidBrush st = new SolidBrush(Color.Silver))
                        SelvenixEngine.DrawText(g, "Selvenix Price Targets®: " + r.Code + " targets, " + r.Shown + " shown", font, st,
                            geo.Plot.Left + 6, SelvenixEngine.StatusTop(this, geo.Plot), SelvenixEngine.HAlign.Left, SelvenixEngine.VAlign.Top);
                }
            }
            catch (Exception ex)
            {
                SelvenixEngine.Log("Selvenix Price Targets®: paint error: " + ex.Message, true);
            }
            finally
            {
                g.Restore(gs);
            }
        }

        /// <summary>
        /// Draws each visible target in array order, using the same index into Stops. Each target
        /// first clips to the plot area. The axis marker for a cut-off target restores the original
        /// clip so it can draw right of the plot, which is why the plot clip is set again per
        /// target and before the breach dot.
        /// </summary>
        private void PaintTargets(Graphics g, ChartGeometry geo, Result r, Font font)
        {
            // Dates use the chart's time zone only for intraday bars; other bars pass null.
            TimeZoneInfo tz = r.Bars.Intraday ? SelvenixEngine.ChartTimeZone(CurrentChart) : null;

            // Converts font points to pixels at 96 DPI with 1.2 line spacing; for example, size 12
            // gives 12*96/72*1.2 = 19.2, rounded to 19 pixels between stacked labels.
            int labelStep = (int)Math.Round(FontSize * 96.0 / 72.0 * 1.2);

            using Region clip = g.Clip;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            using (Pen stopPen = new Pen(ColStop, StopWidth))
            using (SolidBrush breachBrush = new SolidBrush(Color.Orange))
            {
                for (int i = 0; i < r.Targets.Length; i++)
                {
                    LptTarget t = r.Targets[i];
                    if (!StateVisible(t.State)) continue;
                    bool up = t.IsUpTarget != 0;
                    Color c = StateColour(t.State, up);

                    g.SetClip(geo.Plot);
                    // stoploss polyline
                    LptPoint[] sp = i < r.Stops.Length ? r.Stops[i] : null;
                    if (ShowStops && sp != null && sp.Length > 1)
                    {
                        PointF? prev = null;
                        foreach (LptPoint pt in sp)
                        {
                            // Points beyond the data edge are skipped without resetting prev, so
                            // the line joins the last point drawn to the next one at or before the
                            // edge.
                            if (pt.Index > geo.EdgeIndex) continue;
                            PointF cur = new PointF((float)geo.X(pt.Index), (float)geo.Y(pt.Value));
                            if (prev.HasValue) g.DrawLine(stopPen, prev.Value, cur);
                            prev = cur;
                        }
                    }

                    using (Pen pen = new Pen(c, 1f))
                    using (Pen thick = new Pen(c, 2f))
                    using (SolidBrush brush = new SolidBrush(c))
                    {
                        // The thrust and target lines use the 2-pixel pen and the origin and
                        // activation lines the 1-pixel pen; only the target line's clip status
                        // drives the labels below.
                        DrawLptLine(g, geo, t.ThrustLine, thick);
                        DrawLptLine(g, geo, t.OriginLine, pen);
                        DrawLptLine(g, geo, t.ActivationLine, pen);
                        int ts = DrawLptLine(g, geo, t.TargetLine, thick);
                        double tx1 = t.TargetLine.X1, ty1 = t.TargetLine.Y1, tx2 = t.TargetLine.X2, ty2 = t.TargetLine.Y2;

                        // percentage label: not shown on achieved targets
                        bool withPct = ShowPct && t.State != StateAchieved;
                        // Formatted with the invariant culture; for example, 12.3456 becomes
                        // 12.35%.
                        string pct = t.TargetPercentage.ToString("0.00", CultureInfo.InvariantCulture) + "%";

                        // This is the price of the unclipped target line at the data edge, used as
                        // the label anchor and for the off-scale test.
                        double targetY = LineYAt(tx1, ty1, tx2, ty2, geo.EdgeIndex);
                        // An up target above the visible top, or a down target below the bottom,
                        // counts as off scale and gets no cut-off labels or marker.
                        bool offScale = up ? (targetY > geo.YMax) : (targetY < geo.YMin);

                        // For a fully visible target, the arrowhead goes at the second end. The
                        // percentage sits to its right, or right-aligned just left of it when the
                        // text would pass XEdge.
                        if (ts == 0)
                        {
                            // arrowhead at the target end of the line
                            double ax1 = geo.X(tx1), ay1 = geo.Y(ty1), ax2 = geo.X(tx2), ay2 = geo.Y(ty2);
                            SelvenixEngine.ArrowHead(g, brush, ax1, ay1, ax2, ay2);
                            if (withPct)
                            {
                                float w = SelvenixEngine.TextWidth(g, pct, font);
                                if (ax2 + 6 + w > geo.XEdge)
                                    SelvenixEngine.DrawText(g, pct, font, brush, (float)(Math.Min(ax2, geo.XEdge) - 6), (float)ay2, SelvenixEngine.HAlign.Right, SelvenixEngine.VAlign.Baseline);
                                else
                                    SelvenixEngine.DrawText(g, pct, font, brush, (float)(ax2 + 6), (float)ay2, SelvenixEngine.HAlign.Left, SelvenixEngine.VAlign.Baseline);
                            }
                        }
                        else if (ts == 1 && !offScale)
                        {
                            // This branch handles a cut-off, on-scale target; status 2 gets no
                            // labels. The marker clamps the target end price into the visible
                            // range, while the labels anchor at targetY, 6 pixels inside XEdge.
                            double markerPrice = Math.Min(Math.Max(ty2, geo.YMin), geo.YMax);
                            float ty = (float)geo.Y(targetY);
                            float xr = (float)(geo.XEdge - 6);
                            string priceText = SelvenixEngine.FormatFixed(ty2, TargetPriceDecimals);
                            // Rounds the target end's bar index to the nearest whole bar; for
                            // example, 123.6 gives 124.
                            string dateText = SelvenixEngine.DateText(r.Bars, (int)(tx2 + 0.5), tz);
                            if (up)
                            {
                                // stack above the target, bottom-aligned upwards: % then price then date
                                float bottom = ty - 2;
                                // Each shown label moves the next one labelStep further from the
                                // line, so hidden labels leave no gap.
                                if (withPct) { SelvenixEngine.DrawText(g, pct, font, brush, xr, bottom, SelvenixEngine.HAlign.Right, SelvenixEngine.VAlign.Bottom); bottom -= labelStep; }
                                if (ShowTargetPrice) { SelvenixEngine.DrawText(g, priceText, font, brush, xr, bottom, SelvenixEngine.HAlign.Right, SelvenixEngine.VAlign.Bottom); bottom -= labelStep; }
                                if (ShowDate) SelvenixEngine.DrawText(g, dateText, font, brush, xr, bottom, SelvenixEngine.HAlign.Right, SelvenixEngine.VAlign.Bottom);
                            }
                            else
                            {
                                // stack below the target, top-aligned downwards: % then price then date
                                float top = ty + 2;
                                if (withPct) { SelvenixEngine.DrawText(g, pct, font, brush, xr, top, SelvenixEngine.HAlign.Right, SelvenixEngine.VAlign.Top); top += labelStep; }
                                if (ShowTargetPrice) { SelvenixEngine.DrawText(g, priceText, font, brush, xr, top, SelvenixEngine.HAlign.Right, SelvenixEngine.VAlign.Top); top += labelStep; }
                                if (ShowDate) SelvenixEngine.DrawText(g, dateText, font, brush, xr, top, SelvenixEngine.HAlign.Right, SelvenixEngine.VAlign.Top);
                            }
                            // value-scale marker for the cut-off target (outside the clip)
                            g.Clip = clip;
                            float my = (float)geo.Y(markerPrice);
                            // The marker is drawn with the thick target pen, from the plot's right
                            // edge outward by AxisMarkerLength pixels.
                            g.DrawLine(thick, geo.Plot.Right, my, geo.Plot.Right + AxisMarkerLength, my);
                        }
                    }

                    // stoploss breach marker
                    if (t.StopLossBreachIndex > 0 && t.StopLossBreachIndex < r.Bars.Count && t.StopLossBreachIndex <= geo.EdgeIndex)
                    {
                        // Index 0 means no breach. The dot needs an index inside the bar set and
                        // not past the data edge, and it is a 6-pixel circle centred on the breach
                        // price.
                        g.SetClip(geo.Plot);
                        float bx = (float)geo.X(t.StopLossBreachIndex);
                        float by = (float)geo.Y(t.StopLossBreachPrice);
                        g.FillEllipse(breachBrush, bx - 3, by - 3, 6, 6);
                    }
                }
            }
            // Restores the clip taken at entry, whatever clip the last target left set.
            g.Clip = clip;
        }
    }
}
