/*
 * Declares the native engine's entry points and the enums and structs that cross them: the status
 * codes, the numeric option IDs, the scan answer, the instance and signal structs. SavapiException
 * carries a failed status to the caller. Strings travel as wide strings.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Status codes returned by the native engine. Success is the same value as Ok.
    /// </summary>
    public enum Status
    {
        Ok = 0,
        /// <summary>
        /// Success shares the value 0 with Ok, so a zero Status equals both names, and
        /// Enum.ToString may print either one, SavapiException's message included.
        /// </summary>
        Success = Ok,
        Error = 1,
        InvalidParameter = 2,
        NotInitialized = 3,
        BufferTooSmall = 4,
        UnknownOption = 5,
        ReadOnlyOption = 6,
        FileOpenError = 7,
        Aborted = 8,
        Busy = 9
    }

    /// <summary>
    /// The engine's answer for a scanned file.
    /// </summary>
    public enum ScanStatus
    {
        Clean = 0,
        /// <summary>
        /// FileStatusEventArgs sets IsDetected for any answer other than Clean, so an unnamed value
        /// from the engine also counts as a detection.
        /// </summary>
        Infected = 1
    }

    [Flags]
    public enum ScanWarnings
    {
        None = 0
    }

    [Flags]
    public enum ScanInfo
    {
        None = 0
    }

    /// <summary>
    /// Numeric option IDs, which must match the native library.
    /// </summary>
    internal enum Options
    {
        /// <summary>
        /// Members without a value count up from the one before, so this block runs from 1 to 27
        /// and ends at NOTIFY_ALERTURL; adding or moving a name shifts every later ID away from the
        /// native numbering.
        /// </summary>
        SAVAPI_OPTION_ARCHIVE_SCAN = 1,
        SAVAPI_OPTION_ARCHIVE_MAX_SIZE,
        SAVAPI_OPTION_ARCHIVE_MAX_REC,
        SAVAPI_OPTION_ARCHIVE_MAX_RATIO,
        SAVAPI_OPTION_ARCHIVE_MAX_COUNT,
        SAVAPI_OPTION_REPORT_ENCRYPTED_MIME,
        SAVAPI_OPTION_MAILBOX_SCAN,
        SAVAPI_OPTION_HEUR_MACRO,
        SAVAPI_OPTION_HEUR_LEVEL,
        SAVAPI_OPTION_SCAN_TEMP,
        SAVAPI_OPTION_SCAN_TIMEOUT,
        SAVAPI_OPTION_REPAIR,
        SAVAPI_OPTION_SCAN_MODE,
        SAVAPI_OPTION_MIME_SCAN,
        SAVAPI_OPTION_PGP_SCAN,
        SAVAPI_OPTION_SCAN_PROGRESS,
        SAVAPI_OPTION_APC_CONNECTION_TIMEOUT,
        SAVAPI_OPTION_APC_CHECK_RISK_RATING_LEVEL,
        SAVAPI_OPTION_APC_UPLOAD_RISK_RATING_LEVEL,
        SAVAPI_OPTION_FPC,
        SAVAPI_OPTION_FPC_TIMEOUT,
        SAVAPI_OPTION_APC_FILE_EXTENSIONS_POLICY,
        SAVAPI_OPTION_DETECT_ALLTYPES,
        SAVAPI_OPTION_NOTIFY_REPAIR,
        SAVAPI_OPTION_NOTIFY_OFFICE,
        SAVAPI_OPTION_NOTIFY_OFFICE_MACRO,
        SAVAPI_OPTION_NOTIFY_ALERTURL,
        /// <summary>
        /// The detect options run 30–42 and the descriptions 50–62, both in DetectionCategory
        /// order.
        /// </summary>
        SAVAPI_OPTION_DETECT_ADSPY = 30,
        SAVAPI_OPTION_DETECT_APPL,
        SAVAPI_OPTION_DETECT_BDC,
        SAVAPI_OPTION_DETECT_DIAL,
        SAVAPI_OPTION_DETECT_GAME,
        SAVAPI_OPTION_DETECT_HIDDENEXT,
        SAVAPI_OPTION_DETECT_JOKE,
        SAVAPI_OPTION_DETECT_PCK,
        SAVAPI_OPTION_DETECT_PHISH,
        SAVAPI_OPTION_DETECT_SPR,
        SAVAPI_OPTION_DETECT_ADWARE,
        SAVAPI_OPTION_DETECT_PFS,
        SAVAPI_OPTION_DETECT_PUA,
        /// <summary>
        /// Each description ID is its detect ID plus 20: GAME is 34 and DESCR_GAME is 54. Both
        /// blocks must therefore keep the same order and length.
        /// </summary>
        SAVAPI_OPTION_DESCR_ADSPY = 50,
        SAVAPI_OPTION_DESCR_APPL,
        SAVAPI_OPTION_DESCR_BDC,
        SAVAPI_OPTION_DESCR_DIAL,
        SAVAPI_OPTION_DESCR_GAME,
        SAVAPI_OPTION_DESCR_HIDDENEXT,
        SAVAPI_OPTION_DESCR_JOKE,
        SAVAPI_OPTION_DESCR_PCK,
        SAVAPI_OPTION_DESCR_PHISH,
        SAVAPI_OPTION_DESCR_SPR,
        SAVAPI_OPTION_DESCR_ADWARE,
        SAVAPI_OPTION_DESCR_PFS,
        SAVAPI_OPTION_DESCR_PUA,
        /// <summary>
        /// Read-only values the engine reports about itself, from 70 on.
        /// </summary>
        SAVAPI_OPTION_SAVAPI = 70,
        SAVAPI_OPTION_AVE_VERSION,
        SAVAPI_OPTION_VDF_VERSION,
        /// <summary>
        /// Counting on from 70, PID is 73 and SELECTABLE_DETECT closes the block at 77; setting one
        /// of these is expected to fail with ReadOnlyOption.
        /// </summary>
        SAVAPI_OPTION_PID,
        SAVAPI_OPTION_EXPIRE,
        SAVAPI_OPTION_VDF_DATE,
        SAVAPI_OPTION_VDFSIGCOUNT,
        SAVAPI_OPTION_SELECTABLE_DETECT
    }

    internal enum NativeSavapiSignalType
    {
        AbortScan = 0
    }

    /// <summary>
    /// Both structs are passed by reference to SAVAPI_create_instance and SAVAPI_send_signal, so
    /// the engine reads their fields at that address.
    /// </summary>
    internal struct SAVAPI_instance_init
    {
    }

    internal struct SAVAPI_signal_data
    {
    }

    /// <summary>
    /// Thrown for a native status other than Ok.
    /// </summary>
    public class SavapiException : Exception
    {
        public Status Status { get; }

        /// <summary>
        /// The message appends the status name: Status.ReadOnlyOption gives "Savapi call failed:
        /// ReadOnlyOption".
        /// </summary>
        public SavapiException(Status status) : base("Savapi call failed: " + status)
        {
            Status = status;
        }
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// The runtime resolves this bare name with the platform's usual library prefix and
        /// extension.
        /// </summary>
        private const string Library = "savapi";

        /// <summary>
        /// Every import uses Cdecl. The log delegate becomes a native function pointer that works
        /// only while the managed delegate is reachable, so the caller must keep a reference for as
        /// long as the engine can log.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_initialize(ref GlobalInitProperties properties, LogCallback logCallback, IntPtr userData);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_uninitialize();

        /// <summary>
        /// The engine writes the new handle into the caller's IntPtr through the ref parameter; the
        /// return value carries only the status.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_create_instance(ref SAVAPI_instance_init init, ref IntPtr instance);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_release_instance(ref IntPtr instance);

        /// <summary>
        /// Unregister takes the same type and delegate; as with the log callback, the delegate must
        /// stay reachable while it is registered.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_register_callback(IntPtr instance, CallbackTypes type, Callback callback);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_unregister_callback(IntPtr instance, CallbackTypes type, Callback callback);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern Status SAVAPI_scan(IntPtr instance, string filePath);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_send_signal(IntPtr instance, NativeSavapiSignalType signal, ref SAVAPI_signal_data data);

        /// <summary>
        /// The caller allocates the StringBuilder, and size is passed by reference, so the engine
        /// reads the caller's value and can change it before returning.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern Status SAVAPI_get(IntPtr instance, Options option, StringBuilder value, ref uint size);

        /// <summary>
        /// Set takes every option value as a string, so numbers and flags must be formatted before
        /// this call.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern Status SAVAPI_set(IntPtr instance, Options option, string value);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_reload_engine();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_onaccess_start(ref OnAccessInitData init, OnAccessInstanceCallback callback);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_apc_initialize(ref ApcInitData init);

        /// <summary>
        /// Unlike the calls above, this one returns a raw int; ApcScanEventArgs.SetReportInfo casts
        /// the int it gets back to Status before checking it.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_apc_set_report_info(IntPtr instance, ref ApcReportData reportData);

        /// <summary>
        /// The fops calls pass handle and context through unchanged; FileOperations' short
        /// constructor sends IntPtr.Zero for both, and the size comes back through the ref long.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_get_file_size(IntPtr instance, IntPtr handle, IntPtr context, ref long size);

        /// <summary>
        /// The buffer is marshalled as a native byte array, and the number of bytes read comes back
        /// through read, separate from the int status.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_read(IntPtr instance, IntPtr handle, IntPtr context, byte[] buffer, ulong count, ref ulong read);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_tell(IntPtr instance, IntPtr handle, IntPtr context, ref long position);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_seek(IntPtr instance, IntPtr handle, IntPtr context, long offset, int origin);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_getc(IntPtr instance, IntPtr handle, IntPtr context);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_putc(IntPtr instance, IntPtr handle, IntPtr context, int character);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_flush(IntPtr instance, IntPtr handle, IntPtr context);
    }
}
