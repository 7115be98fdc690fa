/*
 * Declares plain data structs with sequential layout, so their field order and types match what
 * the native engine reads and writes. Reordering or retyping a field changes that layout. The
 * indicator fills LptParams and receives LptTarget records built from LptLine segments, along with
 * arrays of LptPoint stoploss points.
 */
using System;
using System.Runtime.InteropServices;

namespace Quantower
{
    [StructLayout(LayoutKind.Sequential)]
    public struct LaParams
    {
        public int Period;
        public int Band;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LobvParams
    {
        public double Seed;
        public int ShowAchieved;
        public int ShowActivated;
        public int ShowUnactivated;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LplLevel
    {
        public int Kind;
        public int StartIndex;
        public int EndIndex;
        public int HitIndex;
        public double Price;
        public int Blocked;
        public int Extended;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LplParams
    {
        public int PeriodsBefore;
        public int PeriodsAfter;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LptBar
    {
        /// <summary>
        /// The bar time is in milliseconds, followed by the price and volume fields.
        /// </summary>
        public long TimestampMs;
        public double Open, High, Low, Close, Volume;
    }

    /// <summary>A straight line segment in (bar-index, price) space.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LptLine
    {
        public double X1, Y1, X2, Y2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LptPoint
    {
        /// <summary>
        /// Index is a bar index, compared against the chart's data edge before the point is drawn.
        /// </summary>
        public int Index;
        public double Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LptTarget
    {
        public int State;                    // 1 achieved, 2 activated, 4 unactivated, 8 activated-negated, 16 negated-not-activated
        public int IsUpTarget;               // 1 = up, 0 = down
        public LptLine ThrustLine;
        public LptLine OriginLine;
        public LptLine ActivationLine;
        public LptLine TargetLine;
        public double TargetPercentage;
        public int StopLossBreachIndex;      // 0 if none
        public double StopLossBreachPrice;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LptParams
    {
        /// <summary>
        /// Flags are ints that the indicator sets to 0 or 1. The DefaultUnitSize fields are not set
        /// from inputs and keep the engine defaults.
        /// </summary>
        public int AutomaticUnitSize;
        public double UnitSize;
        public int Log;
        public double DefaultUnitSizePointsDaily;
        public double DefaultUnitSizePointsIntraday;
        public double DefaultUnitSizeLogDaily;
        public double DefaultUnitSizeLogIntraday;
        public int TargetMode;
        public int ProcessingOn;
        public int NegationProcessedField;
        public int ActivationProcessedField;
        public int Reversal;
        public double TargetPriceFactor;
        public double TimePriceMethodUp, TimePriceMethodDown;
        public double ThrustAngleFactorUp, ThrustAngleFactorDown;
        public double TimeToTargetFactorUp, TimeToTargetFactorDown;
        public int FollowCloseIgnoreLastX;
        public int StoplossMethod;
        public int StoplossInitialValue;
        public double StoplossLongPercentage, StoplossShortPercentage;
        public int StoplossPeriod;
    }
}
