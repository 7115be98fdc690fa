/*
 * Loads SelvenixIndicators.dll once per process and binds its exports to static delegate fields.
 * Callers must check EnsureLoaded before using those fields. EnsureLoaded walks the candidate
 * paths from CandidatePaths and loads the first file that exists. Bind fills every field and
 * accepts the library only if all core exports are present. LicString reads text from the two text
 * exports by first asking for the length and then filling a buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Quantower
{
    /// <summary>
    /// P/Invoke surface of SelvenixIndicators.dll, bound at runtime to the loaded library.
    /// </summary>
    public static class SelvenixNative
    {
        /// <summary>
        /// All exports use the C calling convention and take the handle returned by Create as their
        /// first argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr CreateFn();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DestroyFn(IntPtr h);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SetDataFn(IntPtr h, [In] LptBar[] bars, int count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int CalculateFn(IntPtr h);

        /// <summary>
        /// The export fills up to capacity entries in the managed array. In the level reader a
        /// negative return is an error, and otherwise it is the count filled.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GetTargetsFn(IntPtr h, [Out] LptTarget[] targets, int capacity);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GetParametersFn(IntPtr h, out LptParams p);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SetParametersFn(IntPtr h, ref LptParams p);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GetStopLossPointsFn(IntPtr h, int target,
            [Out] LptPoint[] points, int capacity);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int LplCalculateFn(IntPtr h, ref LplParams p);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int LplGetLevelsFn(IntPtr h, [Out] LplLevel[] levels, int capacity);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int LaCalculateFn(IntPtr h, ref LaParams p,
            [Out] double[] values, int capacity);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int LobvCalculateFn(IntPtr h, ref LobvParams p,
            [Out] double[] obv, [Out] int[] zone, [Out] double[] zoneVolume, int capacity);

        /// <summary>
        /// Text comes back as UTF-16 chars; LicString first passes a null buffer with capacity 0 to
        /// learn the length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate int LicTextFn([Out] char[] buffer, int capacity);

        // --- Function pointers, bound to the loaded library (or null when not available).

        public static CreateFn Create;
        public static DestroyFn Destroy;
        public static SetDataFn SetData;
        public static CalculateFn Calculate;
        public static GetTargetsFn GetTargets;
        public static GetParametersFn GetParameters;
        public static SetParametersFn SetParameters;
        public static GetStopLossPointsFn GetStopLossPoints;

        public static LplCalculateFn LplCalculate;
        public static LplGetLevelsFn LplGetLevels;
        public static LaCalculateFn LaCalculate;
        public static LobvCalculateFn LobvCalculate;

        /// <summary>
        /// These two are not checked in Bind, so they can be null even when the library loaded.
        /// </summary>
        public static LicTextFn LicGetLastMessage;
        public static LicTextFn LicGetMachineId;

        private static readonly object loadLock = new object();
        /// <summary>
        /// Set on the first call and never cleared, so a failed load is not retried for the rest of
        /// the process.
        /// </summary>
        private static bool tried;
        private static bool loaded;
        public static string LoadedPath { get; private set; }
        public static string LoadError { get; private set; }

        /// <summary>Loads SelvenixIndicators.dll once; false means the indicator must not calculate.</summary>
        public static bool EnsureLoaded()
        {
            lock (loadLock)
            {
                // Later calls return the first outcome without touching the file system again.
                if (tried)
                    return loaded;
                tried = true;

                var searched = new List<string>();
                foreach (var path in CandidatePaths())
                {
                    searched.Add(path);
                    // Only the first existing file is tried. A load or bind failure on it returns
                    // false at once, without moving on to later candidates.
                    if (!File.Exists(path))
                        continue;
                    try
                    {
                        var module = NativeLibrary.Load(path);
                        if (!Bind(module))
                        {
                            // Bind has already assigned whatever exports it found, but loaded
                            // stays false.
                            LoadError = "SelvenixIndicators.dll at " + path + " is out of date (missing exports)";
                            return false;
                        }
                        LoadedPath = path;
                        loaded = true;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        LoadError = "could not load " + path + ": " + ex.Message;
                        return false;
                    }
                }
                LoadError = "SelvenixIndicators.dll not found. Looked in: " + string.Join("; ", searched);
                return false;
            }
        }

        /// <summary>
        /// Yields the folder next to this assembly first, then any matches under
        /// Settings\Scripts\Indicators.
        /// </summary>
        private static IEnumerable<string> CandidatePaths()
        {
            // 1) The Selvenix folder next to this assembly.
            string here = null;
            // Assembly.Location can throw; any failure just skips this candidate.
            try { here = Path.GetDirectoryName(typeof(SelvenixNative).Assembly.Location); }
            catch { }
            if (!string.IsNullOrEmpty(here))
                yield return Path.Combine(here, "Selvenix", "SelvenixIndicators.dll");

            // 2) Settings\Scripts\Indicators, found by walking up from the platform directory.
            var found = new List<string>();
            // The matches are gathered in a list first because C# does not allow yield return
            // inside a try block that has a catch.
            try
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                // Checks the base directory and at most five parents, stopping at the first one
                // that has Settings\Scripts\Indicators.
                for (int i = 0; dir != null && i < 6; i++, dir = dir.Parent)
                {
                    var root = Path.Combine(dir.FullName, "Settings", "Scripts", "Indicators");
                    if (!Directory.Exists(root))
                        continue;
                    // Each subfolder is checked for a Selvenix folder, so the library is found under
                    // any script folder name; the direct Selvenix folder is added after these.
                    foreach (var asmDir in Directory.GetDirectories(root))
                    {
                        var candidate = Path.Combine(asmDir, "Selvenix", "SelvenixIndicators.dll");
                        if (File.Exists(candidate))
                            found.Add(candidate);
                    }
                    var direct = Path.Combine(root, "Selvenix", "SelvenixIndicators.dll");
                    if (File.Exists(direct))
                        found.Add(direct);
                    // Only the nearest Indicators root is searched, even if it held no library.
                    break;
                }
            }
            catch { }
            foreach (var c in found)
                yield return c;
        }

        /// <summary>
        /// Returns null when the export is missing, so Bind can test each field.
        /// </summary>
        private static T Get<T>(IntPtr m, string name) where T : class
        {
            return NativeLibrary.TryGetExport(m, name, out IntPtr ptr)
                ? Marshal.GetDelegateForFunctionPointer<T>(ptr)
                : null;
        }

        private static bool Bind(IntPtr m)
        {
            Create = Get<CreateFn>(m, "LPT_Create");
            Destroy = Get<DestroyFn>(m, "LPT_Destroy");
            SetData = Get<SetDataFn>(m, "LPT_SetData");
            Calculate = Get<CalculateFn>(m, "LPT_Calculate");
            GetTargets = Get<GetTargetsFn>(m, "LPT_GetTargets");
            GetParameters = Get<GetParametersFn>(m, "LPT_GetParameters");
            SetParameters = Get<SetParametersFn>(m, "LPT_SetParameters");
            GetStopLossPoints = Get<GetStopLossPointsFn>(m, "LPT_GetStopLossPoints");

            LplCalculate = Get<LplCalculateFn>(m, "LPL_Calculate");
            LplGetLevels = Get<LplGetLevelsFn>(m, "LPL_GetLevels");
            LaCalculate = Get<LaCalculateFn>(m, "LA_Calculate");
            LobvCalculate = Get<LobvCalculateFn>(m, "LOBV_Calculate");

            LicGetLastMessage = Get<LicTextFn>(m, "LIC_GetLastMessage");
            LicGetMachineId = Get<LicTextFn>(m, "LIC_GetMachineId");

            // True only if all twelve core exports were found.
            return Create != null && Destroy != null && SetData != null && Calculate != null
                && GetTargets != null && GetParameters != null && SetParameters != null
                && GetStopLossPoints != null && LplCalculate != null && LplGetLevels != null
                && LaCalculate != null && LobvCalculate != null;
        }

        /// <summary>
        /// Returns an empty string for a null function, a length of zero or less, or any exception.
        /// </summary>
        public static string LicString(LicTextFn f)
        {
            if (f == null)
                return "";
            try
            {
                int n = f(null, 0);
                if (n <= 0)
                    return "";
                // One extra char leaves room for a terminator; e.g. a length of 5 gives a 6-char
                // buffer and returns its first 5 chars.
                var buf = new char[n + 1];
                f(buf, n + 1);
                return new string(buf, 0, n);
            }
            catch
            {
                return "";
            }
        }
    }
}
