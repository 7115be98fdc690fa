// Stand-in for the trading platform's SDK, which can't be had here: a symbol's bars and the
// indicators attached to them. The host loads the bars; here they are given as a list.
using System;
using System.Collections.Generic;

namespace TradingPlatform.BusinessLayer
{
    public sealed class HistoricalData
    {
        private readonly IHistoryItem[] items;
        private readonly List<Indicator> attached = new List<Indicator>();

        /// <summary>The bars oldest first; an item may be null where the history has a gap.</summary>
        public HistoricalData(Symbol symbol, IEnumerable<IHistoryItem> bars)
        {
            Symbol = symbol;
            items = new List<IHistoryItem>(bars).ToArray();
        }

        public Symbol Symbol { get; }
        public int Count { get { return items.Length; } }
        public Indicator[] AttachedIndicators { get { return attached.ToArray(); } }

        /// <summary>Begin counts from the oldest bar, End from the newest.</summary>
        public IHistoryItem this[int index, SeekOriginHistory origin = SeekOriginHistory.End]
        {
            get { return items[origin == SeekOriginHistory.Begin ? index : items.Length - 1 - index]; }
        }

        /// <summary>
        /// Attaches the indicator as the platform does: it gets this history and its symbol, then
        /// OnInit and one historical update per bar.
        /// </summary>
        public void AddIndicator(Indicator indicator)
        {
            attached.Add(indicator);
            indicator.Attach(this);
        }
    }

    public enum SeekOriginHistory { Begin, End }

    public enum PriceType { Open, High, Low, Close, Volume }

    public interface IHistoryItem
    {
        double this[PriceType type] { get; }
        DateTime TimeLeft { get; }
    }

    /// <summary>One bar: its opening time and its prices.</summary>
    public sealed class HistoryItemBar : IHistoryItem
    {
        private readonly double open, high, low, close, volume;

        public HistoryItemBar(DateTime timeLeft, double open, double high, double low, double close, double volume)
        {
            TimeLeft = timeLeft;
            this.open = open;
            this.high = high;
            this.low = low;
            this.close = close;
            this.volume = volume;
        }

        public DateTime TimeLeft { get; }

        public double this[PriceType type]
        {
            get
            {
                switch (type)
                {
                    case PriceType.Open: return open;
                    case PriceType.High: return high;
                    case PriceType.Low: return low;
                    case PriceType.Close: return close;
                    default: return volume;
                }
            }
        }
    }

    public sealed class Symbol
    {
        public Symbol(string name) { Name = name; }
        public string Name { get; }
    }
}
