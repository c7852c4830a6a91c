/*
 * A short example: initializes the engine, sets and reads a few options, scans the files and
 * folders given on the command line with a Scanner and then with a ScannerPool, printing each
 * file's status and each error, and uninitializes.
 */
using System;
using System.IO;
using Dalrotia.SavapiNET;

namespace Dalrotia.Examples
{
    public static class Program
    {
        public static void Main(string[] paths)
        {
            Savapi.Initialize(AppDomain.CurrentDomain.BaseDirectory, null);
            try
            {
                using (var scanner = new Scanner())
                {
                    scanner.Options.ScanTimeout = 60;
                    scanner.Options.EnableCategory(DetectionCategory.PotentialUnwantedApplication, true);
                    Console.WriteLine("Engine {0}, signatures {1}, scan timeout {2}s, detecting: {3}",
                        scanner.Options.SavapiEngineVersion, scanner.Options.VdfNumberOfSignatures,
                        scanner.Options.ScanTimeout, scanner.Options.SelectableDetect);
                    Scan("Scanner", scanner, paths);
                }

                using (var pool = new ScannerPool(2))
                {
                    Scan("ScannerPool", pool, paths);
                    pool.WaitUntilAgentsFinished();
                }
            }
            finally
            {
                Savapi.Uninitialize();
            }
        }

        private static void Scan(string name, IScanner scanner, string[] paths)
        {
            scanner.OnReportFileStatus += (s, e) =>
                Console.WriteLine("{0}: {1}: {2}", name, e.FileName, e.IsDetected ? e.MalwareName : "clean");
            scanner.OnReportError += (s, e) =>
                Console.WriteLine("{0}: error: {1}", name, e.Exception != null ? e.Exception.Message : e.FileName + " (code " + e.ErrorData.Code + ")");
            foreach (string path in paths)
            {
                if (Directory.Exists(path))
                    scanner.ScanDirectory(path);
                else
                    scanner.ScanFile(path);
            }
        }
    }
}
