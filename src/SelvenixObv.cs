using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using TradingPlatform.BusinessLayer;

namespace Quantower
{
    /// <summary>
    /// On Balance Volume in its own separate window, with the Selvenix
    /// Price Targets thrusts and activations marked per bar in
    /// configurable colours. The OBV line itself stays white.
    ///
    /// The parameters come from the Selvenix Price Targets settings of
    /// this chart; when Selvenix Price Targets has not been added to this
    /// chart the DLL defaults are used. The OBV is seeded at 10,000.
    /// </summary>
    public class SelvenixObv : Indicator
    {
        public override string ShortName
        {
            get { return "Selvenix OBV"; }
        }

        [InputParameter("Show Achieved", 1)]
        public bool ShowAchieved = true;
        [InputParameter("Show Activated", 2)]
        public bool ShowActivated = true;
        [InputParameter("Show Unactivated", 3)]
        public bool ShowUnactivated = true;

        [InputParameter("Show volumes", 10)]
        public bool ShowVolumes = true;
        [InputParameter("Label font size", 11, 6, 20, 1, 0)]
        public int FontSize = 9;
        [InputParameter("Hide overlapping volume labels", 12)]
        public bool HideOverlapping = true;

        [InputParameter("Thrust Achieved Up", 20)]
        public Color ColThAchUp = Color.FromArgb(34, 125, 1);
        [InputParameter("Thrust Achieved Down", 21)]
        public Color ColThAchDn = Color.FromArgb(119, 1, 0);
        [InputParameter("Thrust Activated Up", 22)]
        public Color ColThActUp = Color.FromArgb(81, 254, 0);
        [InputParameter("Thrust Activated Down", 23)]
        public Color ColThActDn = Color.FromArgb(244, 0, 1);
        [InputParameter("Thrust Unactivated", 24)]
        public Color ColThUnact = Color.FromArgb(229, 101, 35);
        [InputParameter("Activation Achieved", 25)]
        public Color ColActAch = Color.FromArgb(125, 0, 200);
        [InputParameter("Activation Activated", 26)]
        public Color ColActAct = Color.FromArgb(0, 255, 255);

        private readonly RecalcGate gate = new RecalcGate();

        // Chart-parameter version LobvCalculate last ran with; the
        // OnPaintChart guard below watches the shared version and
        // re-runs OnUpdate when it has advanced since.
        private int usedVersion = -1;
        /// <summary>
        /// Last parameter version for which a Refresh was requested, so that paint requests it only
        /// once.
        /// </summary>
        private int refreshRequestedVersion = -1;

        public SelvenixObv()
        {
            Name = "Selvenix OBV";
            Description = "Selvenix OBV: On Balance Volume with the Selvenix Price Targets® thrusts and activations marked";
            SeparateWindow = true;

            AddLineSeries("Selvenix OBV", Color.White, 2, LineStyle.Solid);
        }

        protected override void OnInit()
        {
            result = null;
            // Clears the recalc gate so the first update after init always recalculates.
            gate.Reset();
            lastLoggedError = 0;
            lastLogged = null;
        }

        protected override void OnUpdate(UpdateArgs args)
        {
            if (gate.ShouldRun(this, args))
                Recalculate();
        }

        /// <summary>
        /// Marker colour for a per-bar zone cell - the line series has one
        /// marker slot per bar.
        /// </summary>
        private Color ZoneColour(int zone, Color line)
        {
            switch (zone)
            {
            // Zones 1 and 2 are activation states, 3 to 8 thrust states; 0 and unknown values keep
            // the line colour, and the label loop treats zone 0 as no segment.
            case 1:
                return ColActAch;
            case 2:
                return ColActAct;
            case 3:
                return ColThAchUp;
            case 4:
                return ColThAchDn;
            case 5:
                return ColThActUp;
            case 6:
                return ColThActDn;
            case 7:
            case 8:
                return ColThUnact;
            default:
                return line;
            }
        }

        // ---------------------------------------------------------------
        // Recalculation (history calc, on bar events and symbol changes)

        private volatile Result result;

        // Observable status: logged when it changes, successful recalcs
        // included.
        private int lastLoggedError;              // error code (or 0) last logged for a failure
        private string lastLogged;                // full text of the last logged line

        private void Recalculate()
        {
            Stopwatch clock = Stopwatch.StartNew();
            Result r = new Result();

            // Whatever timeframe this window is on.
            r.Bars = SelvenixEngine.BuildBars(HistoricalData, Count);
            // Stays empty when no bars could be built; it is only logged on success.
            string paramsFrom = "";
            if (r.Bars == null)
                r.Code = SelvenixEngine.ErrNoData;
            else
            {
                int count = r.Bars.Count;
                r.Obv = new double[count];
                r.Zone = new int[count];
                r.ZoneVolume = new double[count];

                LobvParams p = new LobvParams();
                p.Seed = 10000.0;
                p.ShowAchieved = ShowAchieved ? 1 : 0;
                p.ShowActivated = ShowActivated ? 1 : 0;
                p.ShowUnactivated = ShowUnactivated ? 1 : 0;
                bool pushed = false;

                // The engine handle holds one parameter and data set at a time, so setting
                // parameters, data and calculating must happen under one lock or another chart
                // could swap them in between.
                lock (SelvenixEngine.Lock)
                {
                    IntPtr ptr;
                    int code = SelvenixEngine.EnsureHandle(out ptr);

                    if (code == 0)
                    {
                        string key = SelvenixEngine.ChartKey(this);
                        LptParams prm;
                        int pver;
                        // OBV borrows the settings Selvenix Price Targets
                        // uses on this chart - fall back to the DLL
                        // defaults when it has not been added.
                        if (SelvenixEngine.ChartParams.TryGetValue(key, out prm))
                        {
                            SelvenixEngine.ChartParamsVersion.TryGetValue(key, out pver);
                            paramsFrom = "Selvenix Price Targets® settings of this chart";
                        }
                        else
                        {
                            prm = SelvenixEngine.Defaults;
                            pver = 0;
                            paramsFrom = "DLL defaults (no Selvenix Price Targets® on this chart yet)";
                        }
                        // Setting this to 0 is applied to the local copy pushed to the engine.
                        prm.StoplossMethod = 0;   // OBV never reads the
                                                  // recommendation
                        usedVersion = pver;
                        pushed = SelvenixNative.SetParameters(ptr, ref prm) == 0;
                    }
                    if (code == 0 && !pushed)
                        code = SelvenixEngine.ErrParameters;
                    if (code == 0 && SelvenixNative.SetData(ptr, r.Bars.Bars, count) < 0)
                        code = SelvenixEngine.ErrCalculation;
                    if (code == 0)
                    {
                        int cnt = SelvenixNative.LobvCalculate(ptr, ref p, r.Obv, r.Zone,
                                                             r.ZoneVolume, count);
                        // LobvCalculate returns -1 for its own failure and other negatives for
                        // data errors; these map to ErrNotLicensed and ErrCalculation.
                        if (cnt == -1)
                            code = SelvenixEngine.ErrNotLicensed;
                        else if (cnt < 0)
                            code = SelvenixEngine.ErrCalculation;
                        else
                            code = cnt;
                    }
                    r.Code = code;
                }
            }

            // Observable status, every successful recalc included.
            string sym = (Symbol == null) ? "?" : Symbol.Name;
            if (r.Code < 0)
            {
                // A failed result is still published so OnPaintChart shows the error text instead
                // of stale labels.
                result = r;                       // shows the status line
                // A failure is logged only when its code differs from the last logged one, so
                // repeated recalcs with the same error stay quiet.
                if (r.Code != lastLoggedError)
                    SelvenixEngine.Log("Selvenix OBV: " + sym + ": " + SelvenixEngine.ErrorDetail(r.Code), true);
                lastLoggedError = r.Code;
                return;
            }
            lastLoggedError = 0;

            // One stored value per bar; the marker rides on the same bar.
            // ZoneVolume stays in the result for the paint step.
            Color lineColour = LinesSeries[0].Color;
            int curIdx = Count - 1;
            // r.Code holds the number of bars written by LobvCalculate on success, so only those
            // entries of Obv, Zone and ZoneVolume are read.
            for (int i = 0; i < r.Code; i++)
            {
                // Result index i counts from r.Bars.First in oldest-to-newest order, while
                // SetValue offsets count back from the newest bar; bars older than the window give
                // a negative offset and are skipped.
                int shift = curIdx - (r.Bars.First + i);
                if (shift < 0)
                    continue;
                SetValue(r.Obv[i], 0, shift);
                LinesSeries[0].SetMarker(shift, ZoneColour(r.Zone[i], lineColour));
            }

            result = r;               // the OnPaintChart labels read this
            SelvenixEngine.LogIfChanged(ref lastLogged,
                string.Format(CultureInfo.InvariantCulture,
                    "Selvenix OBV: {0}: {1} bars sent, {2} written, using {3}",
                    sym, r.Bars.Count, r.Code, paramsFrom), clock.ElapsedMilliseconds);
        }

        private sealed class Result
        {
            public int Code;
            public BarSet Bars;
            public double[] Obv;
            public int[] Zone;
            public double[] ZoneVolume;
        }

        /// <summary>
        /// Human volume text: plain to 0.00 below 1,000, otherwise the
        /// largest unit up to B, always 2 decimals - 976.00, 1.23K,
        /// 12.34K, 1.23M, 1.23B.
        /// </summary>
        private static string FormatVolume(double v)
        {
            // Units are chosen on the magnitude, so negative volumes use the same thresholds and
            // keep their sign, e.g. -1,234,000 gives -1.23M.
            double a = Math.Abs(v);
            var ci = CultureInfo.InvariantCulture;
            if (a >= 1000000000.0)
                return (v / 1000000000.0).ToString("0.00", ci) + "B";
            if (a >= 1000000.0)
                return (v / 1000000.0).ToString("0.00", ci) + "M";
            if (a >= 1000.0)
                return (v / 1000.0).ToString("0.00", ci) + "K";
            return v.ToString("0.00", ci);
        }

        // ---------------------------------------------------------------
        // Painting (repaints freely): one volume label per coloured
        // vertical segment, positioned just above it and held inside
        // the right edge.

        public override void OnPaintChart(PaintChartEventArgs args)
        {
            base.OnPaintChart(args);
            // result is read once into a local so a recalc on another thread cannot swap it
            // halfway through painting.
            Result r = result;
            if (r == null || CurrentChart == null)
                return;

            int parVer;
            // Only a successful result is checked; the version stored in refreshRequestedVersion
            // ensures one Refresh per parameter version, not one per paint.
            if (r.Code >= 0 &&
                SelvenixEngine.ChartParamsVersion.TryGetValue(SelvenixEngine.ChartKey(this), out parVer) &&
                parVer != usedVersion && parVer != refreshRequestedVersion)
            {
                // The chart parameters changed since the last recalc:
                // request a refresh once per version.
                refreshRequestedVersion = parVer;
                // A Refresh failure during paint is ignored; the next paint will not retry the
                // same version.
                try { Refresh(); } catch { }
            }

            Graphics g = args.Graphics;
            // Clip and text hint are changed below; the finally block restores them for the rest
            // of the chart.
            GraphicsState state = g.Save();
            try
            {
                using (Font font = SelvenixEngine.MakeFont(FontSize, true))
                {
                if (r.Code < 0)
                {
                    using (var br = new SolidBrush(Color.OrangeRed))
                        SelvenixEngine.DrawText(g, "Selvenix OBV: " + SelvenixEngine.ErrorText(r.Code),
                            font, br, args.Rectangle.Left + 6, args.Rectangle.Top + 20,
                            SelvenixEngine.HAlign.Left, SelvenixEngine.VAlign.Top);
                    return;
                }
                if (!ShowVolumes || r.Code == 0)
                    return;

                ChartGeometry geo = ChartGeometry.Create(this, args, r.Bars);
                if (geo == null)
                    return;

                g.SetClip(geo.Plot);
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // Line height in pixels: points times 96/72 at 96 DPI, plus 25% leading. At size 9
                // this is 9 * 1.333 * 1.25 = 15 pixels.
                float lineH = FontSize * 96f / 72f * 1.25f;
                float lastLeft = -1e9f, lastRight = -1e9f, lastY = 0f;
                Color lineColour = LinesSeries[0].Color;
                int curZone = 0, segStart = 0;
                double segTop = 0, curVol = 0;
                int n = r.Code;
                var drawn = new System.Collections.Generic.List<RectangleF>();

                Action<int, int, int, double, double> draw = delegate (int zone, int x1, int x2,
                                                      double top, double vol)
                {
                    string text = FormatVolume(vol);
                    float w = SelvenixEngine.TextWidth(g, text, font);
                    // Anchored to the segment MIDDLE so later bars never
                    // shift it; held inside the right edge while the
                    // segment remains.
                    double xc = Math.Min(geo.X((x1 + x2) / 2.0), geo.XEdge - w / 2.0);
                    // A segment starting at or past the edge bar, or a centre left of the plot,
                    // gets no label.
                    if (xc < geo.Plot.Left || x1 >= geo.EdgeIndex)
                        return;
                    float py = (float)geo.Y(top) - 10f;
                    // When this label overlaps the last one horizontally and sits within one line
                    // height of it, it is lifted a full line above it, so stacked segments read
                    // upward.
                    if (xc - w / 2f < lastRight && xc + w / 2f > lastLeft &&
                        Math.Abs(py - lastY) < lineH)
                        py = lastY - lineH;
                    // Keeps the label's top inside the plot; this can push it back down onto a
                    // lifted neighbour, which the overlap check below then catches.
                    if (py - lineH < geo.Plot.Top)
                        py = geo.Plot.Top + lineH;
                    var box = new RectangleF((float)(xc - w / 2f) - 2f,
                                             py - lineH, w + 4, lineH);
                    // With hiding on, a label whose box meets any already drawn box is dropped,
                    // and the first one drawn wins.
                    if (HideOverlapping)
                    {
                        foreach (RectangleF used in drawn)
                            if (used.IntersectsWith(box))
                                return;
                        drawn.Add(box);
                    }

                    using (var br = new SolidBrush(ZoneColour(zone, lineColour)))
                        SelvenixEngine.DrawText(g, text, font, br, (float)xc, py,
                            SelvenixEngine.HAlign.Center, SelvenixEngine.VAlign.Bottom);
                    lastLeft = (float)(xc - w / 2f);
                    lastRight = (float)(xc + w / 2f);
                    lastY = py;
                };

                for (int i = 0; i < n; i++)
                {
                    int z = r.Zone[i];
                    if (z != curZone)
                    {
                        // The new segment starts one bar back, at the last bar of the previous
                        // zone, so the coloured run joins the preceding bar; with i = 0 it clamps
                        // to 0.
                        int end = Math.Max(i - 1, 0);
                        if (curZone > 0)
                            draw(curZone, segStart, end, segTop, curVol);
                        curZone = z;
                        segStart = end;
                        segTop = r.Obv[end];
                    }
                    if (curZone > 0)
                    {
                        // segTop tracks the highest OBV in the segment so the label sits above the
                        // whole run.
                        segTop = Math.Max(segTop, r.Obv[i]);
                        // ZoneVolume is taken from the last bar of the run, so the label shows the
                        // running volume at the segment's end.
                        curVol = r.ZoneVolume[i];
                    }
                }
                // The run still open at the last bar is closed here; the loop only draws on a zone
                // change.
                if (curZone > 0)
                    draw(curZone, segStart, n - 1, segTop, curVol);
                }
            }
            catch (Exception ex)
            {
                SelvenixEngine.Log("Selvenix OBV: paint error: " + ex.Message, true);
            }
            finally
            {
                g.Restore(state);
            }
        }
    }
}
