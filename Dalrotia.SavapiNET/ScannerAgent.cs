/*
 * Runs one dedicated thread that takes paths from a shared blocking queue, scans each with this
 * agent's scanner and adds each scan to the pool's shared total. Several agents can drain the same
 * queue. Each agent stops after taking one StopTag, so stopping N agents needs N tags. Dispose
 * waits for the thread and then disposes the scanner if it is a concrete Scanner.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// A class that represents a thread that consumes paths for scanning and scans those paths using a scanner instance
    /// </summary>
    public class ScannerAgent : IDisposable
    {
        private readonly BlockingCollection<string> source;
        private readonly IScanner scanner;

        ScannerPool scannerPool;

        private Thread thread;

        /// <summary>
        /// a special constant that can be passed into the path source collection to signal that the thread should stop working
        /// </summary>
        public const string StopTag = "STOP#1EC6500B-1D3C-49C1-A5CF-4ED62C4BF78E";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="source">the source of the paths</param>
        /// <param name="scanner">the scanner used for scanning the paths</param>
        /// <param name="scannerPool">the pool that counts the scanned files</param>
        public ScannerAgent(BlockingCollection<string> source, IScanner scanner, ScannerPool scannerPool)
        {
            this.scanner = scanner;
            this.source = source;
            this.scannerPool = scannerPool;
            WaitCounter = 0;
        }

        int WaitCounter;

        /// <summary>
        /// Start the thread
        /// </summary>
        public void Start()
        {
            thread = new Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    // The counter starts at 0, so the pause comes before the 1st, 28th and 55th
                    // take, and so on.
                    if (WaitCounter % 27 == 0)
                    {
                        Thread.Sleep(81); // this is a very dodgy magic number, but without it the core lib will segfault at the end
                    }

                    WaitCounter++;

                    // Blocks until another thread adds a path. The queue is shared, so each path
                    // goes to exactly one agent.
                    string path = source.Take();
                    if (path == StopTag)
                    {
                        break;
                    }
                    scanner.FilePath = path.Trim().ToLower();
                    // Interlocked because several agent threads increment the same pool field at
                    // once.
                    Interlocked.Increment(ref scannerPool.TotalFilesScannedPool);
                    // Scanner.ScanFile also sets and clears its own FilePath, so the assignments
                    // around this call matter only for other IScanner implementations.
                    scanner.ScanFile(path);
                    Interlocked.Decrement(ref scannerPool.pendingScans);

                    scanner.FilePath = "";

                }
            })) { Name = "ScannerAgent Start" }
            ;
            thread.Start();
        }

        public IScanner Scanner
        {
            get
            {
                return scanner;
            }
        }

        /// <summary>
        /// IDispose interface
        /// </summary>
        public void Dispose()
        {

            // Blocks until the thread has taken a StopTag, so a tag for this agent must be queued
            // first.
            thread.Join();
            if (scanner is Scanner)
                ((Scanner)scanner).Dispose();
        }
    }
}
