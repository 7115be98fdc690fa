// Stand-in for the trading platform's SDK, which can't be had here: its core, of which the plug-in
// uses only the loggers. The platform shows log lines in its event log; here they go to standard
// output.
using System;
using TradingPlatform.BusinessLayer.Utils;

namespace TradingPlatform.BusinessLayer
{
    public sealed class Core
    {
        public static Core Instance { get; } = new Core();
        public Loggers Loggers { get; } = new Loggers();
    }

    public enum LoggingLevel { Error, Trading }
}

namespace TradingPlatform.BusinessLayer.Utils
{
    public sealed class Loggers
    {
        /// <summary>Writes one line to standard output, its level first.</summary>
        public void Log(string message, LoggingLevel level)
        {
            Console.WriteLine(level + ": " + message);
        }
    }
}
