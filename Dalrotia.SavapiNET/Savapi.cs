/*
 * Holds the shared enums and interop declarations for engine-wide setup: the reload mode, the log
 * levels, the numeric global option IDs, the native log callback signature and the struct passed
 * at global initialization. The static Savapi class initializes and uninitializes the engine,
 * creates scanners, reloads the engine and starts on-access and APC scanning.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Dalrotia.SavapiNET
{
    public enum EngineReloadHandling
    {
        /// <summary>
        /// Automatic makes the updater queue an engine reload after a successful update.
        /// </summary>
        Automatic,
        Manual
    }

    public enum LoggingLevel
    {
        /// <summary>
        /// Numbered from Debug = 0 to Error = 4, the values that arrive from native code through
        /// LogCallback.
        /// </summary>
        Debug,
        Info,
        Warning,
        Alert,
        Error
    }

    internal enum GlobalOptions
    {
        /// <summary>
        /// Passed as numeric option IDs, which must match the native library. They fall into two
        /// ranges, 3000–3007 and 4000–4002.
        /// </summary>
        SAVAPI_OPTION_G_OA_EXTENSIONS_LIST = 3000,
        SAVAPI_OPTION_G_OA_EXCEPTED_FILES = 3001,
        SAVAPI_OPTION_G_OA_EXCEPTED_PROCESSES = 3002,
        SAVAPI_OPTION_G_OA_SCAN_AT_FILE_CHANGES = 3003,
        SAVAPI_OPTION_G_OA_SCAN_NETWORK_DRIVES = 3004,
        SAVAPI_OPTION_G_OA_CACHE_SCAN_NETWORK_DRIVES = 3005,
        SAVAPI_OPTION_G_OA_SCAN_TIMEOUT = 3006,
        SAVAPI_OPTION_G_OA_MALWARE_RESPONSE_TTL = 3007,
        SAVAPI_OPTION_G_FPC_BLACKOUT_TIMEOUT = 4000,
        SAVAPI_OPTION_G_FPC_BLACKOUT_RETRIES = 4001,
        SAVAPI_OPTION_G_PROXY = 4002
    }

    /// <summary>
    /// The message is marshaled from a native wide string for the duration of the call. The
    /// delegate must stay referenced while native code holds it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void LogCallback(
            LoggingLevel logLevel,
            [In, MarshalAs(UnmanagedType.LPWStr)] string message,
            IntPtr userData);

    internal struct GlobalInitProperties
    {
        /// <summary>
        /// The field order and sizes form the native layout, and all the path strings are marshaled
        /// as wide strings.
        /// </summary>
        public UInt32 ApiMajorVersion;
        public UInt32 ApiMinorVersion;
        public UInt32 ProgramType;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string EngineDirectoryPath;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string VdfDirectoryPath;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string AvDllDirpath;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string KeyFileName;
    }

    public static class Savapi
    {
        private const uint ApiMajorVersion = 4;
        private const uint ApiMinorVersion = 0;

        // Kept referenced while the engine holds their function pointers.
        private static LogCallback logCallback;
        private static OnAccessInstanceCallback onAccessInstanceCallback;
        private static readonly List<OnAccessPtrScanners> onAccessScanners = new List<OnAccessPtrScanners>();

        internal static readonly ApcSetReportInfo ApcSetReportInfo = NativeMethods.SAVAPI_apc_set_report_info;

        public static bool IsInitialized { get; private set; }

        public static string SavapiSdkBinPath { get; private set; }

        public static EngineReloadHandling EngineReloadHandling { get; set; } = EngineReloadHandling.Automatic;

        /// <summary>
        /// Raised with a null sender once the engine has reloaded.
        /// </summary>
        public static EventHandler<ReloadEngineEventArgs> EngineReloaded;

        public static event EventHandler<LogEventArgs> Log;

        /// <summary>
        /// Initializes the engine from the SDK directory, which also holds the signatures and the
        /// update tool.
        /// </summary>
        public static void Initialize(string savapiSdkBinPath, string keyFileName)
        {
            GlobalInitProperties properties = new GlobalInitProperties
            {
                ApiMajorVersion = ApiMajorVersion,
                ApiMinorVersion = ApiMinorVersion,
                EngineDirectoryPath = savapiSdkBinPath,
                VdfDirectoryPath = savapiSdkBinPath,
                AvDllDirpath = savapiSdkBinPath,
                KeyFileName = keyFileName
            };
            logCallback = (level, message, userData) => Log?.Invoke(null, new LogEventArgs(level, message));
            CheckResult(NativeMethods.SAVAPI_initialize(ref properties, logCallback, IntPtr.Zero));
            Scanner.CreateSyncStrctures();
            SavapiSdkBinPath = savapiSdkBinPath;
            IsInitialized = true;
        }

        public static void Uninitialize()
        {
            onAccessScanners.ForEach(o => o.scanner.Dispose());
            onAccessScanners.Clear();
            IsInitialized = false;
            Scanner.DisposeSyncStructures();
            CheckResult(NativeMethods.SAVAPI_uninitialize());
        }

        public static IScanner CreateScanner()
        {
            return new Scanner();
        }

        public static void CheckResult(Status status)
        {
            if (status != Status.Ok)
            {
                throw new SavapiException(status);
            }
        }

        /// <summary>
        /// Makes every owning scanner release its instance; the engine reloads once all have, and
        /// EngineReloaded is raised. With no such scanner the engine reloads at once.
        /// </summary>
        public static void ReloadEngine()
        {
            if (Scanner.EngineReload == null)
            {
                CheckResult(NativeMethods.SAVAPI_reload_engine());
                EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.SignalReloadDone));
                return;
            }

            Scanner.EngineReload(null, new ReloadEngineEventArgs(ReloadEvent.ReleaseScannerForEngineReload));
        }

        /// <summary>
        /// Starts on-access scanning; each instance the engine hands back gets a Scanner whose
        /// OnAccessFileResult is handled by onAccessFileResult.
        /// </summary>
        public static void StartOnAccess(uint threadsNumber, EventHandler<OnAccessFileResultEventArgs> onAccessFileResult)
        {
            OnAccessInitData init = new OnAccessInitData { threadsNumber = threadsNumber };
            onAccessInstanceCallback = savapi_fd =>
            {
                Scanner scanner = new Scanner(ref savapi_fd);
                scanner.OnAccessFileResult += onAccessFileResult;
                onAccessScanners.Add(new OnAccessPtrScanners { savapi_fd = savapi_fd, scanner = scanner });
                return (int)Status.Ok;
            };
            CheckResult(NativeMethods.SAVAPI_onaccess_start(ref init, onAccessInstanceCallback));
        }

        /// <summary>
        /// Starts APC scanning: scanners' OnApcScan handlers are asked about each file.
        /// </summary>
        public static void StartApc(ApcInitData init)
        {
            CheckResult(NativeMethods.SAVAPI_apc_initialize(ref init));
        }
    }
}
