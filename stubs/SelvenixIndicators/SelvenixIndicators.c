/*
 * Stand-in for SelvenixIndicators.dll, the Selvenix native calculation engine, which can't be had
 * here. One instance holds its parameters, its bars and its last levels; it calculates the Selvenix
 * Average (LA_) and the Selvenix Levels (LPL_). The engine's licence check stays in force and always
 * refuses, so Price Targets (LPT_Calculate) and OBV (LOBV_Calculate) return -1 and nothing else is
 * calculated. Exports are cdecl and take the structs of src/SelvenixPriceTargetsNative.cs, field for
 * field. The tests and the example build it into Selvenix/SelvenixIndicators.dll beside the plug-in.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { int64_t TimestampMs; double Open, High, Low, Close, Volume; } LptBar;
typedef struct { double X1, Y1, X2, Y2; } LptLine;
typedef struct { int Index; double Value; } LptPoint;

typedef struct
{
    int State;
    int IsUpTarget;
    LptLine ThrustLine, OriginLine, ActivationLine, TargetLine;
    double TargetPercentage;
    int StopLossBreachIndex;
    double StopLossBreachPrice;
} LptTarget;

typedef struct
{
    int AutomaticUnitSize;
    double UnitSize;
    int Log;
    double DefaultUnitSizePointsDaily;
    double DefaultUnitSizePointsIntraday;
    double DefaultUnitSizeLogDaily;
    double DefaultUnitSizeLogIntraday;
    int TargetMode;
    int ProcessingOn;
    int NegationProcessedField;
    int ActivationProcessedField;
    int Reversal;
    double TargetPriceFactor;
    double TimePriceMethodUp, TimePriceMethodDown;
    double ThrustAngleFactorUp, ThrustAngleFactorDown;
    double TimeToTargetFactorUp, TimeToTargetFactorDown;
    int FollowCloseIgnoreLastX;
    int StoplossMethod;
    int StoplossInitialValue;
    double StoplossLongPercentage, StoplossShortPercentage;
    int StoplossPeriod;
} LptParams;

typedef struct { int Period; int Band; } LaParams;
typedef struct { double Seed; int ShowAchieved, ShowActivated, ShowUnactivated; } LobvParams;
typedef struct { int Kind, StartIndex, EndIndex, HitIndex; double Price; int Blocked, Extended; } LplLevel;
typedef struct { int PeriodsBefore, PeriodsAfter; } LplParams;

typedef struct
{
    LptParams params;
    LptBar *bars;
    int count;
    LplLevel *levels;
    int levelCount;
} Engine;

/* ---- instance and parameters */

EXPORT Engine *LPT_Create(void)
{
    Engine *e = calloc(1, sizeof(Engine));
    if (!e) return NULL;
    /* The defaults of the Price Targets inputs; a UnitSize of 0 there means 0.5 on daily bars. */
    LptParams *p = &e->params;
    p->AutomaticUnitSize = 1;
    p->UnitSize = 0.5;
    p->Log = 1;
    p->DefaultUnitSizePointsDaily = 0.5;
    p->DefaultUnitSizePointsIntraday = 0.05;
    p->DefaultUnitSizeLogDaily = 0.5;
    p->DefaultUnitSizeLogIntraday = 0.05;
    p->Reversal = 3;
    p->TargetPriceFactor = 2.0;
    p->TimePriceMethodUp = p->TimePriceMethodDown = 2.0;
    p->ThrustAngleFactorUp = p->ThrustAngleFactorDown = 2.0;
    p->TimeToTargetFactorUp = p->TimeToTargetFactorDown = 4.0;
    p->FollowCloseIgnoreLastX = 10;
    p->StoplossMethod = 3;
    p->StoplossInitialValue = 1;
    p->StoplossLongPercentage = p->StoplossShortPercentage = 2.5;
    p->StoplossPeriod = 18;
    return e;
}

EXPORT void LPT_Destroy(Engine *e)
{
    if (!e) return;
    free(e->bars);
    free(e->levels);
    free(e);
}

EXPORT int LPT_GetParameters(Engine *e, LptParams *p)
{
    if (!e || !p) return -1;
    *p = e->params;
    return 0;
}

static int in(double v, double lo, double hi) { return v >= lo && v <= hi; }
static int flag(int v) { return v == 0 || v == 1; }

/* Each field must lie in the range, or among the variants, of its Price Targets input. */
EXPORT int LPT_SetParameters(Engine *e, const LptParams *p)
{
    if (!e || !p) return -1;
    int ok = flag(p->AutomaticUnitSize) && p->UnitSize > 0 && p->UnitSize <= 1000 && flag(p->Log)
        && in(p->TargetMode, 0, 4)
        && (p->ProcessingOn == 0 || p->ProcessingOn == 1 || p->ProcessingOn == 3)
        && flag(p->NegationProcessedField) && flag(p->ActivationProcessedField)
        && in(p->Reversal, 1, 50) && in(p->TargetPriceFactor, 0.1, 20)
        && in(p->TimePriceMethodUp, 0.1, 20) && in(p->TimePriceMethodDown, 0.1, 20)
        && in(p->ThrustAngleFactorUp, 0.1, 20) && in(p->ThrustAngleFactorDown, 0.1, 20)
        && in(p->TimeToTargetFactorUp, 0.1, 50) && in(p->TimeToTargetFactorDown, 0.1, 50)
        && in(p->FollowCloseIgnoreLastX, 0, 500) && in(p->StoplossMethod, 0, 5)
        && flag(p->StoplossInitialValue)
        && in(p->StoplossLongPercentage, 0.1, 100) && in(p->StoplossShortPercentage, 0.1, 100)
        && in(p->StoplossPeriod, 1, 500);
    if (!ok) return 1;
    e->params = *p;
    return 0;
}

EXPORT int LPT_SetData(Engine *e, const LptBar *bars, int count)
{
    if (!e || !bars || count < 0) return -1;
    LptBar *copy = malloc(sizeof(LptBar) * (count > 0 ? count : 1));
    if (!copy) return -1;
    memcpy(copy, bars, sizeof(LptBar) * count);
    free(e->bars);
    e->bars = copy;
    e->count = count;
    return count;
}

/* ---- licence: the check always refuses here */

static const char *licenceMessage = "";

static int Licensed(void)
{
    licenceMessage = "no licence is activated on this machine";
    return 0;
}

/* Writes s as UTF-16 into buf, at most capacity characters with a terminator where there is room;
   returns its length. */
static int PutText(const char *s, uint16_t *buf, int capacity)
{
    int n = (int)strlen(s);
    if (buf && capacity > 0)
    {
        int k = n < capacity ? n : capacity;
        for (int i = 0; i < k; i++) buf[i] = (unsigned char)s[i];
        if (k < capacity) buf[k] = 0;
    }
    return n;
}

EXPORT int LIC_GetLastMessage(uint16_t *buf, int capacity)
{
    return PutText(licenceMessage, buf, capacity);
}

/* An ID made from this machine's host name: its 32-bit FNV-1a hash in hex. */
EXPORT int LIC_GetMachineId(uint16_t *buf, int capacity)
{
    char host[256] = "";
    gethostname(host, sizeof host - 1);
    uint32_t h = 2166136261u;
    for (const char *c = host; *c; c++) h = (h ^ (unsigned char)*c) * 16777619u;
    char id[16];
    static const char hex[] = "0123456789ABCDEF";
    for (int i = 0; i < 8; i++) id[i + (i >= 4)] = hex[(h >> (28 - 4 * i)) & 15];
    id[4] = '-';
    id[9] = 0;
    return PutText(id, buf, capacity);
}

EXPORT int LPT_Calculate(Engine *e)
{
    (void)e;
    return Licensed() ? 0 : -1;
}

EXPORT int LPT_GetTargets(Engine *e, LptTarget *targets, int capacity)
{
    (void)e; (void)targets; (void)capacity;
    return 0;
}

EXPORT int LPT_GetStopLossPoints(Engine *e, int target, LptPoint *points, int capacity)
{
    (void)e; (void)target; (void)points; (void)capacity;
    return 0;
}

EXPORT int LOBV_Calculate(Engine *e, const LobvParams *p, double *obv, int *zone, double *zoneVolume, int capacity)
{
    (void)e; (void)p; (void)obv; (void)zone; (void)zoneVolume; (void)capacity;
    return Licensed() ? 0 : -1;
}

/* ---- Selvenix Average */

/* Over bars max(0, i-Period+1) to i: Band 1000 the highest High, 1001 the lowest Low, 1002 their
   midpoint. */
EXPORT int LA_Calculate(Engine *e, const LaParams *p, double *values, int capacity)
{
    if (!e || !p || p->Period < 1 || p->Band < 1000 || p->Band > 1002) return -1;
    int n = e->count < capacity ? e->count : capacity;
    for (int i = 0; i < n; i++)
    {
        double hi = e->bars[i].High, lo = e->bars[i].Low;
        for (int j = i - p->Period + 1 < 0 ? 0 : i - p->Period + 1; j < i; j++)
        {
            if (e->bars[j].High > hi) hi = e->bars[j].High;
            if (e->bars[j].Low < lo) lo = e->bars[j].Low;
        }
        values[i] = p->Band == 1000 ? hi : p->Band == 1001 ? lo : (hi + lo) / 2;
    }
    return n;
}

/* ---- Selvenix Levels */

/* The price a level is measured on: the High for a high level, the Low for a low one. Comparisons
   are made so that "above" for a high means "below" for a low. */
static double Side(const LptBar *b, int high) { return high ? b->High : -b->Low; }

static int IsPivot(const Engine *e, int i, int before, int after, int high)
{
    if (i < before || i + after >= e->count) return 0;
    double v = Side(&e->bars[i], high);
    for (int j = i - before; j < i; j++)
        if (Side(&e->bars[j], high) >= v) return 0;
    for (int j = i + 1; j <= i + after; j++)
        if (Side(&e->bars[j], high) > v) return 0;
    return 1;
}

static LplLevel MakeLevel(const Engine *e, int i, int after, int high)
{
    LplLevel l = { high ? 0 : 1, i, i + after, i, high ? e->bars[i].High : e->bars[i].Low, 0, 1 };
    double v = Side(&e->bars[i], high);
    for (int j = i + after + 1; j < e->count; j++)
    {
        double close = high ? e->bars[j].Close : -e->bars[j].Close;
        if (close > v)
        {
            /* Broken: the first later bar that comes back to the level is its hit. */
            l.Kind += 2;
            l.EndIndex = j;
            l.Extended = 0;
            for (int k = j + 1; k < e->count; k++)
                if (high ? e->bars[k].Low <= l.Price : e->bars[k].High >= l.Price) { l.HitIndex = k; break; }
            break;
        }
        if (Side(&e->bars[j], high) >= v) { l.EndIndex = j; l.Blocked = 1; }
    }
    return l;
}

EXPORT int LPL_Calculate(Engine *e, const LplParams *p)
{
    if (!e || !p || p->PeriodsBefore < 1 || p->PeriodsAfter < 1) return -1;
    free(e->levels);
    e->levels = malloc(sizeof(LplLevel) * (2 * (size_t)e->count + 1));
    e->levelCount = 0;
    if (!e->levels) return -1;
    int newest[4] = { -1, -1, -1, -1 };
    for (int i = 0; i < e->count; i++)
        for (int high = 1; high >= 0; high--)
            if (IsPivot(e, i, p->PeriodsBefore, p->PeriodsAfter, high))
            {
                LplLevel l = MakeLevel(e, i, p->PeriodsAfter, high);
                if (l.Kind >= 2 && (newest[l.Kind] < 0 || e->levels[newest[l.Kind]].EndIndex <= l.EndIndex))
                    newest[l.Kind] = e->levelCount;
                e->levels[e->levelCount++] = l;
            }
    /* Of the broken levels only the newest broken high and the newest broken low are extended. */
    for (int k = 2; k < 4; k++)
        if (newest[k] >= 0) e->levels[newest[k]].Extended = 1;
    return e->levelCount;
}

EXPORT int LPL_GetLevels(Engine *e, LplLevel *levels, int capacity)
{
    if (!e || !levels || capacity < 0) return -1;
    int n = e->levelCount < capacity ? e->levelCount : capacity;
    memcpy(levels, e->levels, sizeof(LplLevel) * n);
    return n;
}
