/*
 * Declares the layouts and delegate signatures used to exchange callback data with the native
 * scanning library, together with the public enums and structs for its APC scanning hooks.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Type says which member of Data holds a valid pointer. Version, Flags and UserData come
    /// first, and their order must match the native layout.
    /// </summary>
    internal struct CallbackData
    {
        internal CallbackTypes Type;
        internal uint Version;
        internal uint Flags;
        internal IntPtr UserData;

        internal SpecificData Data;

        /// <summary>
        /// Every field sits at offset 0, so all of them overlay one pointer-sized slot. Only the
        /// member that matches Type should be read; for example, ErrorReport (3) means Error.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct SpecificData
        {
            [FieldOffset(0)]
            public IntPtr PreScan;
            [FieldOffset(0)]
            public IntPtr ArchiveOpen;
            [FieldOffset(0)]
            public IntPtr FileStatus;
            [FieldOffset(0)]
            public IntPtr Error;
            [FieldOffset(0)]
            public IntPtr ReportProgress;
            [FieldOffset(0)]
            public IntPtr ReportContent;
            [FieldOffset(0)]
            public IntPtr ReportScanDetails;
            [FieldOffset(0)]
            public IntPtr OnAccessFileResult;
            [FieldOffset(0)]
            public IntPtr ApcScan;
            [FieldOffset(0)]
            public IntPtr PrivateData;
        }
    }
    
    /// <summary>
    /// Cdecl matches the native calling convention. A delegate of this type that is handed to
    /// native code must stay referenced from managed code for as long as it may be called.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int Callback(ref CallbackData data);

    /// <summary>
    /// The numbers must match the native values. Values 1 and 2 have no named member here.
    /// </summary>
    internal enum CallbackTypes
    {
        FileStatusReport = 0,
        ErrorReport = 3,
        PreScan = 4,
        ArchiveOpen = 5,
        ProgressReport = 6,
        ContentReport = 7,
        ScanDetailsReport = 8,
        OnAccessFileResult = 9,
        ApcScan = 10,
    }

    public enum ApcScanStage
    {
        /// <summary>
        /// This stage is meant for the cases when the file can be filtered out 
        /// of the scanning process by some characteristics.
        /// </summary>
        PreFilter = 0,
        
        /// <summary>
        /// This stage allows us to check if the file is known as good (with cache).
        /// </summary>
        PreHashCheck = 1,

        /// <summary>
        /// This stage is suitable if we would like to upload the files to 
        /// a (segregated) hosted scanner.
        /// </summary>
        PreUpload = 2,
        
        /// <summary>
        /// This stage is suitable if we would like to configure how to deal 
        /// with infected files.
        /// </summary>
        PostScan = 3   
    };

    public enum ApcScanResult
    {
        Continue = 0,
        Stop = 1,
        Report = 2
    };

    public enum ApcScanMode
    {
        CheckOnly = 1,
        ModeFull = 2
    };

    public enum ApcScanAnswer
    {
        Clean = 1,
        Infected = 2
    };

    /// <summary>
    /// Passed by reference through ApcSetReportInfo. Its MalwareInfo strings are marshaled as wide
    /// strings.
    /// </summary>
    public struct ApcReportData
    {
        public ApcScanAnswer ScanAnswer;
        public MalwareInfo MalwareInfo;
        public uint StoreCache;
        public uint Ttl;
    }

    public struct ApcInitData
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string CertificatePath;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string TempDirectory;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string LibraryPath;
        public ApcScanMode ScanMode;
        public uint CacheSize;
        public uint EnableDumpCacheFile;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string CacheDumpFilePath;
        public uint BlackoutRetries;
        public uint BlackoutTimeout;
        /// <summary>
        /// String with format "&lt;server&gt;:&lt;port&gt;:&lt;username&gt;:&lt;password&gt;", all fields are optional
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string Proxy;
    }

    /// <summary>
    /// Takes the native instance handle and a report passed by reference, and returns an int status
    /// from native code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ApcSetReportInfo(
        IntPtr savapiInstance,
        ref ApcReportData reportData
    );
}
