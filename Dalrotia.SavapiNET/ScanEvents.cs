/*
 * The event-args classes that Scanner raises from the engine's callbacks. Each one reads the
 * engine's data for its callback type from CallbackData; the settable members (Cancel, the
 * on-access action, the APC result) are read back by Scanner and returned to the engine. Also
 * holds the reload and log event args and the SafeInvoke helper.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.SavapiNET
{
    internal static class EventHandlerExtensions
    {
        /// <summary>
        /// Raises the event when it has a handler, and does nothing otherwise.
        /// </summary>
        internal static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
        }
    }

    /// <summary>
    /// Per-scanner data for the caller; the engine does not read it.
    /// </summary>
    public class ScannerUserData
    {
    }

    public enum ReloadEvent
    {
        ReloadRequired,
        ReleaseScannerForEngineReload,
        SignalReloadDone
    }

    public class ReloadEngineEventArgs : EventArgs
    {
        public ReloadEvent ReloadEvent { get; }

        public ReloadEngineEventArgs(ReloadEvent reloadEvent)
        {
            ReloadEvent = reloadEvent;
        }
    }

    public class LogEventArgs : EventArgs
    {
        public LoggingLevel Level { get; }
        public string Message { get; }

        public LogEventArgs(LoggingLevel level, string message)
        {
            Level = level;
            Message = message;
        }
    }

    public class FileStatusEventArgs : EventArgs
    {
        public FileStatusData FileStatus { get; }
        public string FileName => FileStatus.FileDetails.Name;
        public ScanStatus ScanAnswer => FileStatus.ScanAnswer;
        public string MalwareName => FileStatus.MalwareInfo.Name;
        public bool IsDetected { get; }

        /// <summary>
        /// Writes the detection into the scanner's IsDetected through isDetected.
        /// </summary>
        internal FileStatusEventArgs(CallbackData data, ref bool isDetected)
        {
            FileStatus = Marshal.PtrToStructure<FileStatusData>(data.Data.FileStatus);
            IsDetected = isDetected = FileStatus.ScanAnswer != ScanStatus.Clean;
        }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorData ErrorData { get; }
        public Exception Exception { get; }
        public string FileName => ErrorData.FileDetails.Name;

        /// <summary>
        /// Writes the engine's error code into the scanner's ErrorCode through errorCode.
        /// </summary>
        internal ErrorEventArgs(CallbackData data, ref int errorCode)
        {
            ErrorData = Marshal.PtrToStructure<ErrorData>(data.Data.Error);
            errorCode = ErrorData.Code;
        }

        public ErrorEventArgs(ErrorData errorData, Exception exception)
        {
            ErrorData = errorData;
            Exception = exception;
        }
    }

    public class PreScanEventArgs : EventArgs
    {
        public FileDetails FileDetails { get; }
        public string FileName => FileDetails.Name;
        /// <summary>
        /// Set to true to make the engine skip the file.
        /// </summary>
        public bool Cancel { get; set; }

        internal PreScanEventArgs(CallbackData data)
        {
            FileDetails = Marshal.PtrToStructure<FileDetails>(data.Data.PreScan);
        }
    }

    public class OpenArchiveEventArgs : EventArgs
    {
        public OpenArchiveData OpenArchiveData { get; }
        /// <summary>
        /// Set to true to make the engine leave the archive closed.
        /// </summary>
        public bool Cancel { get; set; }

        internal OpenArchiveEventArgs(CallbackData data)
        {
            OpenArchiveData = Marshal.PtrToStructure<OpenArchiveData>(data.Data.ArchiveOpen);
        }
    }

    public class ReportProgressEventArgs : EventArgs
    {
        /// <summary>
        /// How much of the file has been scanned, in percent.
        /// </summary>
        public int Percent { get; }

        internal ReportProgressEventArgs(CallbackData data)
        {
            Percent = Marshal.ReadInt32(data.Data.ReportProgress);
        }
    }

    public class ReportContentEventArgs : EventArgs
    {
        public FileDetails FileDetails { get; }

        internal ReportContentEventArgs(CallbackData data)
        {
            FileDetails = Marshal.PtrToStructure<FileDetails>(data.Data.ReportContent);
        }
    }

    public class ReportScanDetailsEventArgs : EventArgs
    {
        public FileDetails FileDetails { get; }

        internal ReportScanDetailsEventArgs(CallbackData data)
        {
            FileDetails = Marshal.PtrToStructure<FileDetails>(data.Data.ReportScanDetails);
        }
    }

    public class OnAccessFileResultEventArgs : EventArgs
    {
        public OnAccessFileResult FileResult { get; }
        public string FileName => FileResult.Filename;
        /// <summary>
        /// What the engine does with the infected file.
        /// </summary>
        public OnAccessScanAction OnAccessScanAction { get; set; }

        internal OnAccessFileResultEventArgs(CallbackData data)
        {
            FileResult = Marshal.PtrToStructure<OnAccessFileResult>(data.Data.OnAccessFileResult);
        }
    }

    /// <summary>
    /// The layout of the engine's APC callback data.
    /// </summary>
    internal struct ApcScanData
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FileName;
        public ApcScanStage Stage;
        public IntPtr Instance;
    }

    public class ApcScanEventArgs : EventArgs
    {
        private readonly ApcScanData apcData;
        public string FileName => apcData.FileName;
        public ApcScanStage Stage => apcData.Stage;
        /// <summary>
        /// Continue lets the engine scan the file, Stop skips it, and Report makes the engine use
        /// the report set through SetReportInfo.
        /// </summary>
        public ApcScanResult ApcScanResult { get; set; }

        internal ApcScanEventArgs(CallbackData data)
        {
            apcData = Marshal.PtrToStructure<ApcScanData>(data.Data.ApcScan);
        }

        /// <summary>
        /// Hands the engine the verdict for this file through ApcSetReportInfo.
        /// </summary>
        public void SetReportInfo(ApcReportData reportData)
        {
            Savapi.CheckResult((Status)Savapi.ApcSetReportInfo(apcData.Instance, ref reportData));
        }
    }
}
