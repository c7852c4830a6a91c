/*
 * Spreads scan requests across a fixed set of ScannerAgent workers through a bounded queue of file
 * paths, and presents them all as one IScanner. The constructor creates one scanner per agent from
 * a factory and forwards each scanner's events to the pool's own events. It then combines the
 * scanners' options into a ScannerPoolOptions and starts the agents. ScanFile and ScanDirectory
 * only queue paths and report Success, and ScanDirectory then polls until the work is done.
 * AbortScan stops further queueing, aborts every scanner and drains the queue, while Dispose
 * queues a stop marker for each agent.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dalrotia.SavapiNET
{
    using System;

    public sealed class ScannerPool : IScanner, IDisposable
    {
        private readonly BlockingCollection<string> scanJobs;
        private List<ScannerAgent> scanAgents = new List<ScannerAgent>();
        private readonly SavapiOptions options;
        private readonly FileSystemEnumerator fileSystemEnumerator;
        private bool abortScan;
        /// <summary>
        /// Paths queued and not yet scanned, counting the one an agent has taken but not finished.
        /// </summary>
        internal int pendingScans;

        /// <summary>
        /// Each event starts with an empty handler, so raising it never needs a null check.
        /// </summary>
        public event EventHandler<FileStatusEventArgs> OnReportFileStatus = (t, a) => { };

        public event EventHandler<ErrorEventArgs> OnReportError = (t, a) => { };

        public event EventHandler<PreScanEventArgs> OnPreScan = (t, a) => { };

        public event EventHandler<OpenArchiveEventArgs> OnArchiveOpen = (t, a) => { };

        public event EventHandler<ReportProgressEventArgs> OnReportProgress = (t, a) => { };

        public event EventHandler<ReportContentEventArgs> OnReportContent = (t, a) => { };

        public event EventHandler<ReportScanDetailsEventArgs> OnReportScanDetails = (t, a) => { };

        public string FilePath { get; set; }

        public int TotalFilesScanned { get; set; }

        public int ScanProcessType { get; set; }

        public int TotalFilesScannedPool;

        /// <summary>
        /// Uses Savapi.CreateScanner as the factory for every agent.
        /// </summary>
        public ScannerPool(int instanceCount)
            : this(instanceCount, Savapi.CreateScanner)
        {
            fileSystemEnumerator = new FileSystemEnumerator();
            TotalFilesScanned = 0;
            TotalFilesScannedPool  = 0;
        }

        public ScannerPool(int instanceCount, Func<IScanner> scannerFactory)
        {
            /*instanceCount:increase number of tasks*/
            fileSystemEnumerator = new FileSystemEnumerator();
            TotalFilesScanned = 0;
            TotalFilesScannedPool = 0;
            // The capacity is twice the agent count, so Add blocks once that many paths are
            // waiting. For example, 4 agents allow 8 queued paths. An instanceCount of 0 gives
            // capacity 0, which BlockingCollection rejects with an exception.
            scanJobs = new BlockingCollection<string>(instanceCount * 2);

            for (int i = 0; i < instanceCount; i++)
            {
                ScannerAgent scanAgent = new ScannerAgent(scanJobs, scannerFactory(), this);
                scanAgents.Add(scanAgent);

                // The lambda reads the pool's event at raise time, so handlers subscribed later
                // still receive events. The sender stays the individual scanner.
                scanAgent.Scanner.OnReportFileStatus +=
                    (sender, args) => OnReportFileStatus(sender, args);

                scanAgent.Scanner.OnReportError +=
                    (sender, args) => OnReportError(sender, args);

                scanAgent.Scanner.OnPreScan +=
                    (sender, args) => OnPreScan(sender, args);

                scanAgent.Scanner.OnArchiveOpen +=
                    (sender, args) => OnArchiveOpen(sender, args);

                scanAgent.Scanner.OnReportProgress +=
                    (sender, args) => OnReportProgress(sender, args);

                scanAgent.Scanner.OnReportContent +=
                    (sender, args) => OnReportContent(sender, args);

                scanAgent.Scanner.OnReportScanDetails +=
                    (sender, args) => OnReportScanDetails(sender, args);
            }

            List<SavapiOptions> scannerOptions = new List<SavapiOptions>();
            this.scanAgents.ForEach(scanAgent => scannerOptions.Add(scanAgent.Scanner.Options));
            this.options = new ScannerPoolOptions(scannerOptions);

            // Agents start only after all events are wired and the options are combined, so no
            // early event is lost.
            this.scanAgents.ForEach(scanAgent => scanAgent.Start());
        }

        public SavapiOptions Options
        {
            get
            {
                return this.options;
            }
        }

        public Status ScanFile(string filePath)
        {
            // An abort made while no scan ran must not skip this file.
            this.abortScan = false;
            var result = this.ScanFileWithAbort(filePath);
            // The abort flag is cleared when the call returns, so an abort only skips queueing
            // until then and the next scan works normally.
            this.abortScan = false;
            return result;
        }

        public void ScanDirectory(string directoryPath)
        {
            this.abortScan = false;
            // Exceptions raised during enumeration go to ReportException instead of stopping the
            // caller.
            this.fileSystemEnumerator.Enumerate(directoryPath, file => this.ScanFileWithAbort(file), this.ReportException);

            this.abortScan = false;
            // Returns only once no path is queued or pending and no scanner reports that it is
            // scanning.
            WaitUntilAgentsFinished();
        }

        public void EnqueueScan(string filePath)
        {
            Interlocked.Increment(ref this.pendingScans);
            this.scanJobs.Add(filePath);
        }

        public void AbortScan()
        {
            this.abortScan = true;

            foreach (ScannerAgent scanAgent in this.scanAgents)
            {
                scanAgent.Scanner.AbortScan();
            }

            string filePath;
            while(this.scanJobs.TryTake(out filePath))
                Interlocked.Decrement(ref this.pendingScans);
        }

        internal List<ScannerAgent> ScanAgents
        {
            get { return this.scanAgents; }
        }

        public void Dispose()
        {
            for (int i = 0; i < this.scanAgents.Count; i++)
            {
                // Queues one stop marker per agent. Add blocks while the bounded queue is full.
                this.scanJobs.Add(ScannerAgent.StopTag);
            }

            this.scanAgents.ForEach(scanAgent => scanAgent.Dispose());
        }

        public void WaitUntilAgentsFinished()
        {
            // Polls every 100 ms with no timeout, so the loop keeps waiting as long as a path is
            // pending or a scanner reports that it is scanning.
            const int maxSpinTimeInMs = 100;

            while (true)
            {
                if (this.scanJobs.Count == 0 && this.pendingScans == 0 && this.AgentsFinished())
                {
                    break;
                }

                Thread.Sleep(maxSpinTimeInMs);
            }
        }

        private Status ScanFileWithAbort(string filePath)
        {
            if (!this.abortScan)
            {
                this.EnqueueScan(filePath);
            }

            return Status.Success;
        }

        private bool AgentsFinished()
        {
            // Casts each agent's scanner to Scanner, so a factory that returns another IScanner
            // type makes this throw InvalidCastException.
            return this.scanAgents.All(scanAgent => !((Scanner)scanAgent.Scanner).IsScanning());
        }

        private void ReportException(Exception ex)
        {
            // Builds error data with only the category and level set, so FileDetails keeps its
            // default and Code stays 0.
            OnReportError.SafeInvoke(this, new ErrorEventArgs(new ErrorData
            {
                 Category = ErrorCategory.Generic, 
                 ErrorLevel =  ErrorLevel.Error,
            }, ex));
        }
    }
}
