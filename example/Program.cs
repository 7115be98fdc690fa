using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using TradingPlatform.BusinessLayer;
using TradingPlatform.BusinessLayer.Chart;

namespace Quantower.Example
{
    /// <summary>
    /// Does the platform's part on the stand-in: reads bars from a CSV file, adds the four Selvenix
    /// indicators to a chart, paints it into a PNG and prints each indicator's last line values.
    /// Usage: BARS.csv OUT.png [Name=value ...]
    /// </summary>
    public static class Program
    {
        private const int Width = 1200, Height = 700;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- BARS.csv OUT.png [Name=value ...]");
                return 2;
            }
            HistoricalData history = ReadBars(args[0]);
            Indicator[] indicators = { new SelvenixAverage(), new SelvenixLevels(), new SelvenixPriceTargets(), new SelvenixObv() };
            // Settings are applied before the indicators are added, as the platform's settings are.
            for (int i = 2; i < args.Length; i++)
                if (!Set(indicators, args[i]))
                {
                    Console.Error.WriteLine("no indicator has the setting " + args[i]);
                    return 2;
                }

            var chart = new HostChart(history, Width, Height);
            foreach (Indicator ind in indicators)
                chart.AddIndicator(ind);
            using (var bmp = new Bitmap(Width, Height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    chart.Paint(g);
                bmp.Save(args[1], ImageFormat.Png);
            }

            foreach (Indicator ind in indicators)
            {
                string line = ind.ShortName;
                if (ind.LinesSeries.Length > 0)
                    for (int offset = Math.Min(4, ind.Count - 1); offset >= 0; offset--)
                        line += " " + ind.GetValue(offset).ToString("0.00", CultureInfo.InvariantCulture);
                Console.WriteLine(line);
            }
            return 0;
        }

        /// <summary>
        /// A header, then time,open,high,low,close,volume with the time in UTC as ISO 8601. A price
        /// that isn't a number is read as NaN, so the plug-in's own checks apply to it.
        /// </summary>
        private static HistoricalData ReadBars(string path)
        {
            string[] lines = File.ReadAllLines(path);
            var bars = new IHistoryItem[Math.Max(0, lines.Length - 1)];
            for (int i = 1; i < lines.Length; i++)
            {
                string[] c = lines[i].Split(',');
                DateTime t = DateTime.Parse(c[0], CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                bars[i - 1] = new HistoryItemBar(t, Number(c, 1), Number(c, 2), Number(c, 3), Number(c, 4), Number(c, 5));
            }
            return new HistoricalData(new Symbol(Path.GetFileNameWithoutExtension(path)), bars);
        }

        private static double Number(string[] cells, int i)
        {
            double v;
            return i < cells.Length && double.TryParse(cells[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN;
        }

        /// <summary>Sets Name=value on the [InputParameter] field of that name of every indicator that has one.</summary>
        private static bool Set(Indicator[] indicators, string setting)
        {
            int eq = setting.IndexOf('=');
            if (eq <= 0)
                return false;
            string name = setting.Substring(0, eq), value = setting.Substring(eq + 1);
            bool found = false;
            foreach (Indicator ind in indicators)
            {
                FieldInfo f = ind.GetType().GetField(name);
                if (f == null || f.GetCustomAttribute<InputParameterAttribute>() == null)
                    continue;
                f.SetValue(ind, f.FieldType == typeof(Color) ? ColorTranslator.FromHtml(value)
                    : Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture));
                found = true;
            }
            return found;
        }
    }
}
