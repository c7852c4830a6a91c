/*
 * Exercises the Scanner and ScannerPool wrappers against the engine that TestEngine initializes
 * once per test run: single files, directory walks, ZIP entries, aborts, the read-only stream of
 * the file under scan, and the pool's event forwarding. Each test writes its inputs into a fresh
 * temporary directory and subscribes lambdas to scanner events that copy what they see into local
 * variables. It then runs the scan and asserts on those variables after the scan call has
 * returned. The engine is process-wide state, so the one test here that uninitializes it restores
 * it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalrotia.SavapiNET;
using Xunit;
using ErrorEventArgs = Dalrotia.SavapiNET.ErrorEventArgs;

namespace Dalrotia.Tests
{
    public class ScannerTests
    {
        /// <summary>
        /// Touching TestEngine runs its static constructor, so the engine is initialized before any
        /// test body, whichever test class xUnit builds first.
        /// </summary>
        public ScannerTests() { TestEngine.Ensure(); }

        [Fact]
        public void InitializeRegistersTheLogAndKeepsTheSdkPath()
        {
            Assert.True(Savapi.IsInitialized);
            Assert.Equal(TestEngine.BinPath, Savapi.SavapiSdkBinPath);
            // The Log handler is attached before Initialize runs, which is why the initialization
            // message is already in the list.
            Assert.Contains("engine initialized from " + TestEngine.BinPath, TestEngine.LogMessages);

            // A scanner made before the engine shuts down can still be disposed after it.
            var scanner = new Scanner();
            // Without an initialized engine no scanner can be made, and the constructor says so.
            Savapi.Uninitialize();
            try
            {
                Assert.Equal(Status.NotInitialized, Assert.Throws<SavapiException>(() => new Scanner()).Status);
                scanner.Dispose();
            }
            finally
            {
                // Restores the shared engine even if an assertion fails, since every later test
                // creates scanners that need it.
                Savapi.Initialize(TestEngine.BinPath, null);
            }
        }

        [Fact]
        public void ScanFileReportsDetectionAndCleanFiles()
        {
            string dir = TestEngine.NewDirectory();
            var results = new Dictionary<string, string>();
            using (var scanner = new Scanner())
            {
                // Keying by bare file name keeps the assertions independent of the random
                // temporary directory.
                scanner.OnReportFileStatus += (s, e) => results[Path.GetFileName(e.FileName)] = e.IsDetected ? e.MalwareName : "clean";
                // ScanFile returns Ok for an infected file too; the detection shows up only
                // through the status event.
                Assert.Equal(Status.Ok, scanner.ScanFile(TestEngine.WriteFile(dir, "eicar.com", TestEngine.Eicar)));
                Assert.Equal(Status.Ok, scanner.ScanFile(TestEngine.WriteFile(dir, "clean.txt", "hello")));
                Assert.Equal(2, scanner.TotalFilesScanned);
            }
            Assert.Equal("Eicar-Test-Signature", results["eicar.com"]);
            Assert.Equal("clean", results["clean.txt"]);
        }

        [Fact]
        public void ScanFileOfMissingFileReportsError()
        {
            string missing = Path.Combine(TestEngine.NewDirectory(), "missing.txt");
            using (var scanner = new Scanner())
            {
                ErrorEventArgs error = null;
                scanner.OnReportError += (s, e) => error = e;
                // A missing file does not throw: ScanFile returns FileOpenError, raises
                // OnReportError with the path it was given, and ErrorCode then holds the errno
                // value.
                Assert.Equal(Status.FileOpenError, scanner.ScanFile(missing));
                Assert.Equal(missing, error.FileName);
                Assert.Equal(2, scanner.ErrorCode); // ENOENT
            }
        }

        [Fact]
        public void ScanDirectoryWalksSubfoldersAndPreScanCancelSkipsFiles()
        {
            string dir = TestEngine.NewDirectory();
            TestEngine.WriteFile(dir, "a.txt", "a");
            TestEngine.WriteFile(dir, "skip.txt", TestEngine.Eicar);
            string sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
            TestEngine.WriteFile(sub, "b.com", TestEngine.Eicar);
            var reported = new List<string>();
            using (var scanner = new Scanner())
            {
                // Setting Cancel in OnPreScan drops skip.txt before it is scanned, so its infected
                // content yields no status event at all.
                scanner.OnPreScan += (s, e) => e.Cancel = e.FileName.EndsWith("skip.txt");
                scanner.OnReportFileStatus += (s, e) => reported.Add(Path.GetFileName(e.FileName) + ":" + e.ScanAnswer);
                scanner.ScanDirectory(dir);
            }
            // b.com sits in sub, so its Infected entry shows the walk recurses; sorting removes
            // any dependence on the order in which the walk visits files.
            Assert.Equal(new[] { "a.txt:Clean", "b.com:Infected" }, reported.OrderBy(r => r));
        }

        [Fact]
        public void ZipEntriesAreReportedAndScannedUnlessOpeningIsCancelled()
        {
            // One stored entry with a UTF-8 name: local file header, name, then the data.
            byte[] name = System.Text.Encoding.UTF8.GetBytes("dokümente/eicar.txt"), content = System.Text.Encoding.ASCII.GetBytes(TestEngine.Eicar);
            string zip = Path.Combine(TestEngine.NewDirectory(), "docs.zip");
            using (var writer = new BinaryWriter(File.Create(zip)))
            {
                // BinaryWriter writes little-endian, as ZIP requires: signature, version needed
                // 10, flag 0x800 marking the name as UTF-8, method 0 (stored), then eight zero
                // bytes for modification time, date and CRC-32, both sizes equal to the content
                // length, the name length and a zero extra-field length.
                writer.Write(0x04034b50); writer.Write((short)10); writer.Write((short)0x800); writer.Write((short)0);
                writer.Write(0L); writer.Write(content.Length); writer.Write(content.Length); writer.Write((short)name.Length); writer.Write((short)0);
                writer.Write(name); writer.Write(content);
            }
            var contents = new List<string>();
            string status = null;
            using (var scanner = new Scanner())
            {
                // Each entry found inside a container is reported with its name, its FileType and
                // its nesting depth, 1 for a file directly inside the archive.
                scanner.OnReportContent += (s, e) => contents.Add(e.FileDetails.Name + ":" + e.FileDetails.Type + ":" + e.FileDetails.Level);
                scanner.OnReportFileStatus += (s, e) => status = e.IsDetected ? e.MalwareName : "clean";
                // With no OnArchiveOpen handler yet the archive is opened, so the infected entry
                // makes the zip's status Eicar-Test-Signature.
                scanner.ScanFile(zip);
                Assert.Equal("Eicar-Test-Signature", status);
                // Cancelling only when the archive being opened is the zip itself keeps the
                // scanner from reaching the entry inside it.
                scanner.OnArchiveOpen += (s, e) => e.Cancel = e.OpenArchiveData.FileDetails.Name == zip && e.OpenArchiveData.FileDetails.Type == FileType.Archive;
                scanner.ScanFile(zip);
            }
            // The second scan reports clean and adds nothing to contents, so the single recorded
            // entry came from the first scan, with its UTF-8 name decoded intact.
            Assert.Equal("clean", status);
            Assert.Equal(new[] { "dokümente/eicar.txt:InArchive:1" }, contents);
        }

        [Fact]
        public void ScanDirectoryOfMissingDirectoryReportsError()
        {
            using (var scanner = new Scanner())
            {
                ErrorEventArgs error = null;
                scanner.OnReportError += (s, e) => error = e;
                // A missing directory does not throw out of ScanDirectory; the
                // DirectoryNotFoundException arrives through OnReportError instead.
                scanner.ScanDirectory(Path.Combine(TestEngine.NewDirectory(), "none"));
                Assert.IsType<DirectoryNotFoundException>(error.Exception);
            }
        }

        [Fact]
        public void AbortScanStopsTheFileAndTheDirectoryWalk()
        {
            string dir = TestEngine.NewDirectory();
            // Files of 20000 bytes, so a progress report can come before the end of a file, as the
            // final assertion requires.
            for (int i = 0; i < 3; i++)
                TestEngine.WriteFile(dir, i + ".txt", new string('x', 20000));
            var progress = new List<int>();
            var results = new List<Status>();
            using (var scanner = new Scanner())
            {
                scanner.Options.ScanProgress = true;
                // The first progress report aborts the scan from inside the callback itself.
                scanner.OnReportProgress += (s, e) => { progress.Add(e.Percent); scanner.AbortScan(); };
                Assert.Equal(Status.Aborted, scanner.ScanFile(Path.Combine(dir, "0.txt")));
                progress.Clear();
                // Only one progress value survives the directory scan, so the abort in the first
                // file's callback also stops the walk from starting the other two files.
                scanner.ScanDirectory(dir);
            }
            Assert.Single(progress);
            Assert.True(progress[0] < 100);
        }

        [Fact]
        public void ScannedFileStreamReadsTheFileBeingScanned()
        {
            string path = TestEngine.WriteFile(TestEngine.NewDirectory(), "data.txt", "0123456789");
            using (var scanner = new Scanner())
            {
                string read = null;
                long size = 0;
                int endByte = 0;
                Exception writeError = null;
                scanner.OnReportFileStatus += (s, e) =>
                {
                    // The stream is obtained inside the status callback, while the scan of the
                    // file is still under way; outside a scan the same use fails, as the next test
                    // shows.
                    ScannedFileStream stream = scanner.GetScannedFileStream();
                    size = stream.Size;
                    // Position 2 then a 4-byte Read yields "2345" and moves to 6, so ReadByte adds
                    // '6', giving "23456".
                    stream.Position = 2;
                    var buffer = new byte[4];
                    ulong count = stream.Read(buffer, 4);
                    read = System.Text.Encoding.ASCII.GetString(buffer, 0, (int)count) + (char)stream.ReadByte();
                    // At the end of the stream ReadByte returns -1, and writing throws
                    // IOException, so the stream is read-only.
                    stream.Seek(0, SeekOrigin.End);
                    endByte = stream.ReadByte();
                    writeError = Record.Exception(() => stream.WriteByte('x'));
                };
                scanner.ScanFile(path);
                Assert.Equal(10, size);
                Assert.Equal("23456", read);
                Assert.Equal(-1, endByte);
                Assert.IsType<IOException>(writeError);
            }
        }

        [Fact]
        public void ScannedFileStreamOutsideAScanThrows()
        {
            using (var scanner = new Scanner())
            {
                // With no scan running there is no file behind the stream, and reading Size throws
                // IOException.
                Assert.Throws<IOException>(() => scanner.GetScannedFileStream().Size);
            }
        }

        [Fact]
        public void ScannerPoolScansDirectoryAndForwardsEvents()
        {
            string dir = TestEngine.NewDirectory();
            // Even indices get the test string, so 0, 2 and 4 are infected and 1, 3 and 5 are
            // clean.
            for (int i = 0; i < 6; i++)
                TestEngine.WriteFile(dir, i + ".txt", i % 2 == 0 ? TestEngine.Eicar : "clean");
            var detected = new List<string>();
            using (var pool = new ScannerPool(2))
            {
                // The lock guards the list because events from the two agents may arrive on
                // different threads.
                pool.OnReportFileStatus += (s, e) => { if (e.IsDetected) lock (detected) detected.Add(Path.GetFileName(e.FileName)); };
                pool.Options.ScanTimeout = 45;
                // An abort made while the pool is idle does not skip the next scans.
                pool.AbortScan();
                pool.ScanDirectory(dir);
                Assert.Equal(6, pool.TotalFilesScannedPool);
                // Options set on the pool are seen on every agent's own scanner, as a uint timeout
                // of 45.
                Assert.All(pool.ScanAgents, a => Assert.Equal(45u, a.Scanner.Options.ScanTimeout));
                pool.AbortScan();
                // After another idle abort a single-file scan still runs, so 0.txt is detected
                // twice in total, as the expected list at the end reflects.
                pool.ScanFile(Path.Combine(dir, "0.txt"));
            }
            Assert.Equal(new[] { "0.txt", "0.txt", "2.txt", "4.txt" }, detected.OrderBy(d => d));
        }
    }
}
