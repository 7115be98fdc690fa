using System;
using System.Drawing;
using System.IO;
using System.Runtime.Loader;
using Quantower;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using Xunit;

// The log is read from standard output, which one test at a time may redirect.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quantower.Tests
{
    /// <summary>Each indicator added to the stand-in chart as the platform adds it, over the engine's stand-in.</summary>
    public class IndicatorTests
    {
        private const int Width = 800, Height = 500;

        /// <summary>Daily bars from (high, low) pairs; each opens and closes at its midpoint.</summary>
        private static HistoricalData History(params (double High, double Low)[] bars)
        {
            var items = new IHistoryItem[bars.Length];
            for (int i = 0; i < bars.Length; i++)
            {
                double mid = (bars[i].High + bars[i].Low) / 2;
                items[i] = new HistoryItemBar(new DateTime(2024, 1, 1).AddDays(i), mid, bars[i].High, bars[i].Low, mid, 1000);
            }
            return new HistoricalData(new Symbol("T"), items);
        }

        private static (double, double)[] Flat(int n)
        {
            // Every bar has high 101 and low 99, so it opens and closes at 100.
            var bars = new (double, double)[n];
            Array.Fill(bars, (101.0, 99.0));
            return bars;
        }

        /// <summary>Adds the indicator to a new chart and paints it; returns what was logged meanwhile.</summary>
        private static string AddAndPaint(HostChart chart, Indicator indicator, Bitmap bitmap)
        {
            TextWriter old = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                chart.AddIndicator(indicator);
                using (Graphics g = Graphics.FromImage(bitmap))
                    chart.Paint(g);
            }
            finally
            {
                // Restored in finally, so a throwing add or paint does not leave later output
                // going into this writer.
                Console.SetOut(old);
            }
            return log.ToString();
        }

        /// <summary>Pixels of the status text colour, OrangeRed, within the rectangle.</summary>
        private static int StatusPixels(Bitmap bitmap, Rectangle r)
        {
            int n = 0;
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    // OrangeRed is 255,69,0; these ranges accept colours near it rather than only
                    // the exact one.
                    if (c.R > 200 && c.G > 30 && c.G < 120 && c.B < 40) n++;
                }
            return n;
        }

        [Fact]
        public void AverageLineIsTheMidpointOfTheRangeOverPeriodBars()
        {
            var bars = new (double High, double Low)[30];
            // Highs sit 2 above and lows 1 below a sine around 100, so the range varies from bar
            // to bar.
            for (int i = 0; i < bars.Length; i++)
                bars[i] = (100 + 10 * Math.Sin(i / 3.0) + 2, 100 + 10 * Math.Sin(i / 3.0) - 1);
            var chart = new HostChart(History(bars), Width, Height);
            var average = new SelvenixAverage { Period = 5 };
            using (var bmp = new Bitmap(Width, Height))
                Assert.Contains("Selvenix Average: T: 30 bars sent, period 5, 30 values", AddAndPaint(chart, average, bmp));
            // Reference: for bar i the highest high and lowest low over bars i-4 to i, fewer at
            // the start (bar 2 uses bars 0 to 2), and their midpoint.
            for (int i = 0; i < bars.Length; i++)
            {
                double high = double.MinValue, low = double.MaxValue;
                for (int j = Math.Max(0, i - 4); j <= i; j++)
                {
                    high = Math.Max(high, bars[j].High);
                    low = Math.Min(low, bars[j].Low);
                }
                // GetValue counts back from the newest bar, so oldest-first index i is offset 29 -
                // i.
                Assert.Equal((high + low) / 2, average.GetValue(bars.Length - 1 - i), 9);
            }
        }

        [Fact]
        public void AverageRecalculatesOnRefreshWithNewSettings()
        {
            var bars = Flat(10);
            // Bar 5 reaches 120; with period 5 the last bar's window, bars 5 to 9, includes it,
            // giving (120 + 99) / 2 = 109.5.
            bars[5] = (120, 99);
            var average = new SelvenixAverage { Period = 5 };
            using (var bmp = new Bitmap(Width, Height))
                AddAndPaint(new HostChart(History(bars), Width, Height), average, bmp);
            Assert.Equal((120 + 99) / 2.0, average.GetValue(0), 9);
            average.Period = 2;
            average.Refresh();
            // With period 2 the window is bars 8 and 9, both 101/99, so the value is 100; Refresh
            // reruns the indicator from OnInit with the new setting.
            Assert.Equal(100, average.GetValue(0), 9);
        }

        [Fact]
        public void LevelsPaintThePivotHighAndLowAtTheirPrices()
        {
            var bars = Flat(40);
            // Bar 10's high and bar 20's low stand out from flat bars, so they are the only pivots
            // and the log reports 2 levels.
            bars[10] = (110, 99);
            bars[20] = (101, 90);
            var chart = new HostChart(History(bars), Width, Height);
            var levels = new SelvenixLevels();
            using (var bmp = new Bitmap(Width, Height))
            {
                Assert.Contains("Selvenix Levels: T: 40 bars sent, periods 3/3, 2 levels", AddAndPaint(chart, levels, bmp));
                IChartWindowCoordinatesConverter conv = chart.MainWindow.CoordinatesConverter;
                // The same pitch the host uses, so pitch * 12.5 is two bars right of bar 10's
                // centre at 10.5 pitches.
                double pitch = (double)chart.MainWindow.ClientRectangle.Width / (40 + chart.RightOffset);
                // Between the level's bar and the bar PeriodsAfter later.
                Assert.Equal(levels.ColHigh.ToArgb(), bmp.GetPixel((int)(pitch * 12.5), (int)Math.Round(conv.GetChartY(110))).ToArgb());
                Assert.Equal(levels.ColLow.ToArgb(), bmp.GetPixel((int)(pitch * 22.5), (int)Math.Round(conv.GetChartY(90))).ToArgb());
            }
        }

        [Fact]
        public void LevelsKeepTheNewestWithinTheirQuotaAndExtendTheLastBrokenLevel()
        {
            var bars = Flat(45);
            // Bar 20's high, 113, is above bar 10's 110 and breaks it; bar 30's 105 is below 113,
            // so bars 20 and 30 both stay active.
            bars[10] = (110, 99);
            bars[20] = (113, 111);
            bars[30] = (105, 99);
            var chart = new HostChart(History(bars), Width, Height);
            var levels = new SelvenixLevels { ShowHigh = 1 };
            using (var bmp = new Bitmap(Width, Height))
            {
                AddAndPaint(chart, levels, bmp);
                IChartWindowCoordinatesConverter conv = chart.MainWindow.CoordinatesConverter;
                double pitch = (double)chart.MainWindow.ClientRectangle.Width / (45 + chart.RightOffset);
                // Three pixels into the price axis strip right of the plot.
                int axis = chart.MainWindow.ClientRectangle.Right + 3;
                // Of the active highs at bars 20 and 30 only the newest is drawn.
                Assert.Equal(levels.ColHigh.ToArgb(), bmp.GetPixel((int)(pitch * 32.5), (int)Math.Round(conv.GetChartY(105))).ToArgb());
                Assert.NotEqual(levels.ColHigh.ToArgb(), bmp.GetPixel((int)(pitch * 22.5), (int)Math.Round(conv.GetChartY(113))).ToArgb());
                // The high at bar 10, broken at bar 20, is extended with its price on the axis.
                Assert.Equal(levels.ColBrokenExt.ToArgb(), bmp.GetPixel(axis, (int)Math.Round(conv.GetChartY(110))).ToArgb());
            }
        }

        [Fact]
        public void LevelsReportNoPriceDataOnTheChart()
        {
            // Every price is NaN, so no bar is usable.
            var chart = new HostChart(History((double.NaN, double.NaN), (double.NaN, double.NaN)), Width, Height);
            using (var bmp = new Bitmap(Width, Height))
            {
                Assert.Contains("Selvenix Levels: T: no price data", AddAndPaint(chart, new SelvenixLevels(), bmp));
                // The status text is drawn in OrangeRed on the main plot.
                Assert.True(StatusPixels(bmp, chart.MainWindow.ClientRectangle) > 20);
            }
        }

        [Fact]
        public void PriceTargetsIsNotLicensedOrRefusesItsParameters()
        {
            var chart = new HostChart(History(Flat(30)), Width, Height);
            using (var bmp = new Bitmap(Width, Height))
            {
                // With default settings the indicator stops at the licence check and logs the
                // machine ID.
                string log = AddAndPaint(chart, new SelvenixPriceTargets(), bmp);
                Assert.Contains("Selvenix Price Targets®: T: not licensed", log);
                Assert.Contains("no licence is activated on this machine. Machine ID ", log);
                Assert.True(StatusPixels(bmp, chart.MainWindow.ClientRectangle) > 20);
            }

            var refused = new HostChart(History(Flat(30)), Width, Height);
            using (var bmp = new Bitmap(Width, Height))
            {
                // A reversal of 0 is refused, and the log then has no licence message.
                string log = AddAndPaint(refused, new SelvenixPriceTargets { Reversal = 0 }, bmp);
                Assert.Contains("could not apply the indicator parameters", log);
                Assert.DoesNotContain("not licensed", log);
            }
        }

        [Fact]
        public void ObvIsNotLicensedInItsOwnWindow()
        {
            var chart = new HostChart(History(Flat(30)), Width, Height);
            using (var bmp = new Bitmap(Width, Height))
            {
                Assert.Contains("Selvenix OBV: T: not licensed", AddAndPaint(chart, new SelvenixObv(), bmp));
                // OBV opens a window of its own below the main one, and its status is drawn there
                // alone.
                Assert.Equal(2, chart.Windows.Length);
                Assert.True(StatusPixels(bmp, chart.Windows[1].ClientRectangle) > 20);
                Assert.Equal(0, StatusPixels(bmp, chart.MainWindow.ClientRectangle));
            }
        }

        [Fact]
        public void WithoutTheEngineBesideThePluginTheLogSaysWhereItLooked()
        {
            string folder = Path.Combine(Path.GetTempPath(), "selvenix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // Only the plug-in is copied into an empty folder, so no engine sits beside it.
                string copy = Path.Combine(folder, "Selvenix.Quantower.dll");
                File.Copy(typeof(SelvenixAverage).Assembly.Location, copy);
                // A new load context loads the copy from that folder, so the plug-in looks for the
                // engine there and not beside the test assembly.
                var plugin = new AssemblyLoadContext("fresh", true).LoadFromAssemblyPath(copy);
                var average = (Indicator)Activator.CreateInstance(plugin.GetType("Quantower.SelvenixAverage"));
                var chart = new HostChart(History(Flat(10)), Width, Height);
                using (var bmp = new Bitmap(Width, Height))
                    Assert.Contains("SelvenixIndicators.dll not found. Looked in: " + Path.Combine(folder, "Selvenix", "SelvenixIndicators.dll"),
                        AddAndPaint(chart, average, bmp));
            }
            finally
            {
                // The folder and the copy are removed whatever the outcome.
                Directory.Delete(folder, true);
            }
        }
    }
}
