using System;
using System.Drawing;
using Quantower;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;
using Xunit;

namespace Quantower.Tests
{
    /// <summary>The rules in Quantower.cs that every indicator rests on.</summary>
    public class EngineTests
    {
        private static readonly DateTime Day0 = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Open and close are both the price, so each bar is flat, with high and low one either
        /// side of it.
        /// </summary>
        private static IHistoryItem Bar(DateTime t, double price, double volume = 100)
        {
            return new HistoryItemBar(t, price, price + 1, price - 1, price, volume);
        }

        /// <summary>
        /// The count passed is the whole history, so every item, including nulls, is offered to
        /// BuildBars.
        /// </summary>
        private static BarSet Build(params IHistoryItem[] items)
        {
            var hd = new HistoricalData(new Symbol("T"), items);
            return SelvenixEngine.BuildBars(hd, hd.Count);
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, as BarSet.Ms holds them; the test times are whole
        /// milliseconds, so the truncating division loses nothing, even before 1970.
        /// </summary>
        private static long Ms(DateTime t) { return (t - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerMillisecond; }

        [Fact]
        public void BuildBarsSkipsInvalidLeadingBarsAndEndsAtAGap()
        {
            // Items 0 (null) and 1 (NaN price) are skipped, so First is 2; item 3 is kept with its
            // NaN volume read as 0; the null at item 4 ends the set, so item 5 never counts and
            // Count is 2.
            BarSet s = Build(null, Bar(Day0, double.NaN), Bar(Day0.AddDays(1), 10), Bar(Day0.AddDays(2), 11, double.NaN),
                null, Bar(Day0.AddDays(4), 12));
            Assert.Equal(2, s.First);
            Assert.Equal(2, s.Count);
            Assert.Equal(10, s.Bars[0].Close);
            Assert.Equal(0, s.Bars[1].Volume);
        }

        [Fact]
        public void BuildBarsRoundsDailyTimesToUtcMidnightAndFindsIntradayFromTheMedianStep()
        {
            // Bars at 22:00 UTC come out at the following midnight: the first, on Jan 1, becomes
            // Jan 2. Steps of one and three days leave the set daily.
            BarSet daily = Build(Bar(Day0.AddHours(22), 10), Bar(Day0.AddDays(1).AddHours(22), 10), Bar(Day0.AddDays(4).AddHours(22), 10));
            Assert.False(daily.Intraday);
            Assert.Equal(Ms(Day0.AddDays(1)), daily.Ms[0]);

            // One weekend gap among hourly bars leaves the median step at an hour.
            BarSet hourly = Build(Bar(Day0, 10), Bar(Day0.AddHours(1), 10), Bar(Day0.AddHours(50), 10), Bar(Day0.AddHours(51), 10));
            // Steps are 1 h, 49 h and 1 h; their median is 1 h, so the set is intraday and its
            // times stay unrounded (hour 50 is kept as is).
            Assert.True(hourly.Intraday);
            Assert.Equal(3600000L, hourly.StepMs);
            Assert.Equal(Ms(Day0.AddHours(50)), hourly.Ms[2]);

            // One bar has no step to measure: a day is assumed.
            Assert.False(Build(Bar(Day0.AddHours(5), 10)).Intraday);
        }

        /// <summary>
        /// Builds a BarSet directly, deciding Intraday from the step alone, so BarTimeMs can be
        /// tested without BuildBars.
        /// </summary>
        private static BarSet Set(long stepMs, params DateTime[] times)
        {
            var s = new BarSet { StepMs = stepMs, Ms = Array.ConvertAll(times, Ms) };
            s.Intraday = stepMs < SelvenixEngine.MsPerDay;
            return s;
        }

        [Fact]
        public void BarTimePastTheLastBarFollowsTheStep()
        {
            DateTime friday = new DateTime(2024, 1, 5, 0, 0, 0, DateTimeKind.Utc);
            // Indexes count from the first bar: with bars at hours 0 and 1, index 3 is two steps
            // past the last, at hour 3.
            Assert.Equal(Ms(Day0.AddHours(3)), SelvenixEngine.BarTimeMs(Set(3600000L, Day0, Day0.AddHours(1)), 3));
            // Bars on Thursday and Friday; index 2 is the next daily bar and lands on Monday,
            // three days on, not on Saturday.
            Assert.Equal(Ms(friday.AddDays(3)), SelvenixEngine.BarTimeMs(Set(SelvenixEngine.MsPerDay, friday.AddDays(-1), friday), 2));
            // Weekly step: index 3 is two weeks past the last bar.
            Assert.Equal(Ms(friday.AddDays(14)), SelvenixEngine.BarTimeMs(Set(7 * SelvenixEngine.MsPerDay, friday.AddDays(-7), friday), 3));
            DateTime jan31 = new DateTime(2024, 1, 31, 0, 0, 0, DateTimeKind.Utc);
            // A step of about a month from Jan 31 gives Feb 29, the last day of February 2024,
            // rather than a day in March.
            Assert.Equal(Ms(new DateTime(2024, 2, 29, 0, 0, 0, DateTimeKind.Utc)),
                SelvenixEngine.BarTimeMs(Set(31 * SelvenixEngine.MsPerDay, jan31.AddMonths(-1), jan31), 2));
            // Before 1970 the day and the time of day still come out right: Friday noon to Monday noon.
            DateTime oldFriday = new DateTime(1969, 12, 26, 12, 0, 0, DateTimeKind.Utc);
            Assert.Equal(Ms(oldFriday.AddDays(3)), SelvenixEngine.BarTimeMs(Set(SelvenixEngine.MsPerDay, oldFriday.AddDays(-1), oldFriday), 2));
        }

        [Fact]
        public void DateTextIsADayOrALocalTime()
        {
            // A daily bar is written as day/month/year with no time; no time zone is given.
            Assert.Equal("02/01/2024", SelvenixEngine.DateText(Set(SelvenixEngine.MsPerDay, Day0, Day0.AddDays(1)), 1, null));
            TimeZoneInfo plus2 = TimeZoneInfo.CreateCustomTimeZone("plus2", TimeSpan.FromHours(2), "plus2", "plus2");
            // An intraday bar at 01:00 UTC, shown in a zone two hours ahead, is written with its
            // local time, 03:00.
            Assert.Equal("01/01/2024 03:00", SelvenixEngine.DateText(Set(3600000L, Day0, Day0.AddHours(1)), 1, plus2));
        }

        /// <summary>
        /// Records one character per update: 1 where the gate let it run, 0 where not.
        /// </summary>
        private sealed class GateProbe : Indicator
        {
            public readonly RecalcGate Gate = new RecalcGate();
            public string Runs = "";
            protected override void OnUpdate(UpdateArgs args) { Runs += Gate.ShouldRun(this, args) ? "1" : "0"; }
        }

        [Fact]
        public void RecalcGateWaitsForEveryBarThrottlesHistoryAndAlwaysRunsTicks()
        {
            var probe = new GateProbe();
            // Before the indicator has any history, even a tick is refused.
            Assert.False(probe.Gate.ShouldRun(probe, new UpdateArgs(UpdateReason.NewTick)));
            new HistoricalData(new Symbol("T"), new[] { Bar(Day0, 1), Bar(Day0.AddDays(1), 1), Bar(Day0.AddDays(2), 1) })
                .AddIndicator(probe);
            // Of the three historical updates only the last, when Count reaches the number of
            // bars, runs.
            Assert.Equal("001", probe.Runs);
            // A further historical update after the full run is refused, while a tick still runs.
            Assert.False(probe.Gate.ShouldRun(probe, new UpdateArgs(UpdateReason.HistoricalBar)));
            Assert.True(probe.Gate.ShouldRun(probe, new UpdateArgs(UpdateReason.NewTick)));
        }

        /// <summary>
        /// Builds the geometry inside OnPaintChart, where the paint arguments and window exist, and
        /// keeps it for the assertions.
        /// </summary>
        private sealed class GeometryProbe : Indicator
        {
            public ChartGeometry Geometry;
            public override void OnPaintChart(PaintChartEventArgs args)
            {
                Geometry = ChartGeometry.Create(this, args, SelvenixEngine.BuildBars(HistoricalData, Count));
            }
        }

        [Fact]
        public void ChartGeometryMapsBarsAndPricesOnTheChart()
        {
            // Closes run from 100 to 119, so lows start at 99 and highs end at 120.
            var bars = new IHistoryItem[20];
            for (int i = 0; i < bars.Length; i++)
                bars[i] = Bar(Day0.AddDays(i), 100 + i);
            var chart = new HostChart(new HistoricalData(new Symbol("T"), bars), 800, 400);
            var probe = new GeometryProbe();
            chart.AddIndicator(probe);
            using (var bmp = new Bitmap(800, 400))
            using (var g = Graphics.FromImage(bmp))
                chart.Paint(g);
            ChartGeometry geo = probe.Geometry;

            // The host spaces bars evenly over the plot width, leaving RightOffset empty bars;
            // e.g. a 730 px plot over 20 + 10 bars gives about 24.3 px each.
            double pitch = (double)chart.MainWindow.ClientRectangle.Width / (bars.Length + chart.RightOffset);
            Assert.Equal(pitch, geo.PxPerBar, 6);
            // X(0) is the centre of the first bar, half a pitch in.
            Assert.Equal(pitch / 2, geo.X(0), 6);
            Assert.Equal(geo.Plot.Top, geo.Y(geo.YMax), 6);
            Assert.Equal(geo.Plot.Bottom, geo.Y(geo.YMin), 6);
            // The price range is padded beyond the bars' 99 to 120, as the host pads its windows.
            Assert.True(geo.YMin < 99 && geo.YMax > 120);
            // The right edge sits at the last bar, index 19, plus the empty bars; one less is also
            // accepted.
            Assert.InRange(geo.EdgeIndex, 19 + chart.RightOffset - 1, 19 + chart.RightOffset);
            Assert.True(geo.HasAxis);
            // The axis starts where the plot ends and is more than 8 px wide.
            Assert.Equal(geo.Plot.Right, geo.AxisLeft);
            Assert.True(geo.AxisRight > geo.AxisLeft + 8);
        }
    }
}
