/*
 * Holds the shared enums and interop declarations for engine-wide setup: the reload mode, the log
 * levels, the numeric global option IDs, the native log callback signature and the struct passed
 * at global initialization.
 */
using System;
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
}
