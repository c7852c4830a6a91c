/*
 * Defines the contract shared by a single scanner and ScannerPool: seven scan events, access to
 * options, file and directory scanning, abort, and three settable properties. ScannerPool
 * implements it by forwarding work and events to several scanners.
 */
using System;

namespace Dalrotia.SavapiNET
{
    public interface IScanner
    {
        event EventHandler<FileStatusEventArgs> OnReportFileStatus;
        event EventHandler<ErrorEventArgs> OnReportError;
        event EventHandler<PreScanEventArgs> OnPreScan;
        event EventHandler<OpenArchiveEventArgs> OnArchiveOpen;
        event EventHandler<ReportProgressEventArgs> OnReportProgress;
        event EventHandler<ReportContentEventArgs> OnReportContent;
        event EventHandler<ReportScanDetailsEventArgs> OnReportScanDetails;

        SavapiOptions Options { get; }
        Status ScanFile(string filePath);
        void ScanDirectory(string directoryPath);
        void AbortScan();

        string FilePath { get; set; }
        int TotalFilesScanned { get; set; }
        int ScanProcessType { get; set; }
    }
}
