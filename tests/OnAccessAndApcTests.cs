/*
 * Runs the engine's on-access and APC paths end to end on fresh folders. The on-access test points
 * SAVAPI_ONACCESS_PATH at a new folder and lets its handler choose Delete or Rename for each file.
 * It collects the results through a BlockingCollection and checks which files remain, then
 * uninitializes and initializes again so later tests find the engine ready. The APC test stops one
 * file in OnApcScan and gives another a cloud verdict, then checks which statuses reach
 * OnReportFileStatus.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Dalrotia.SavapiNET;
using Xunit;

namespace Dalrotia.Tests
{
    public class OnAccessAndApcTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so TestEngine.Ensure runs before every test
        /// in this class.
        /// </summary>
        public OnAccessAndApcTests() { TestEngine.Ensure(); }

        [Fact]
        public void OnAccessScanningAppliesTheHandlersAction()
        {
            string dir = TestEngine.NewDirectory();
            var results = new BlockingCollection<OnAccessFileResultEventArgs>();
            Environment.SetEnvironmentVariable("SAVAPI_ONACCESS_PATH", dir);
            Savapi.StartOnAccess(2, (s, e) =>
            {
                e.OnAccessScanAction = e.FileName.EndsWith("löschen.com") ? OnAccessScanAction.Delete : OnAccessScanAction.Rename;
                results.Add(e);
            });

            try
            {
            TestEngine.WriteFile(dir, "clean.txt", "clean");
            string deleted = TestEngine.WriteFile(dir, "löschen.com", TestEngine.Eicar);
            OnAccessFileResultEventArgs result;
            // clean.txt raises no result, so the first item taken must be the infected
            // löschen.com; each TryTake waits at most 10000 ms.
            Assert.True(results.TryTake(out result, 10000));
            Assert.Equal(deleted, result.FileName);
            Assert.Equal((uint)System.Diagnostics.Process.GetCurrentProcess().Id, result.FileResult.Pid);
            TestEngine.WriteFile(dir, "rename.com", TestEngine.Eicar);
            Assert.True(results.TryTake(out result, 10000));
            // The engine applies the action after the handler has returned.
            System.Threading.SpinWait.SpinUntil(() => !File.Exists(deleted) && !File.Exists(Path.Combine(dir, "rename.com")), 10000);
            // löschen.com was deleted and rename.com was renamed with the .infected suffix, so
            // only the clean file and the renamed one remain, compared in name order.
            Assert.Equal(new[] { "clean.txt", "rename.com.infected" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
            }
            finally
            {
                // Uninitializing stops the on-access threads.
                Savapi.Uninitialize();
                Assert.False(Savapi.IsInitialized);
                Assert.Contains("engine uninitialized", TestEngine.LogMessages);
                Savapi.Initialize(TestEngine.BinPath, null);
            }
        }

        [Fact]
        public void ApcReportReplacesTheLocalScan()
        {
            Savapi.StartApc(new ApcInitData { ScanMode = ApcScanMode.ModeFull });
            string dir = TestEngine.NewDirectory();
            string cloud = TestEngine.WriteFile(dir, "cloud.txt", "clean locally");
            string stopped = TestEngine.WriteFile(dir, "stopped.txt", TestEngine.Eicar);
            var results = new System.Collections.Generic.List<string>();
            using (var scanner = new Scanner())
            {
                scanner.OnApcScan += (s, e) =>
                {
                    Assert.Equal(ApcScanStage.PreUpload, e.Stage);
                    // Stop keeps stopped.txt from being scanned, so its Eicar content reports
                    // nothing; for cloud.txt, Report makes the engine use the Cloud-Verdict report
                    // set just before instead of the local answer for "clean locally".
                    if (e.FileName == stopped) e.ApcScanResult = ApcScanResult.Stop;
                    if (e.FileName != cloud) return;
                    e.SetReportInfo(new ApcReportData { ScanAnswer = ApcScanAnswer.Infected, MalwareInfo = new MalwareInfo { Name = "Cloud-Verdict" } });
                    e.ApcScanResult = ApcScanResult.Report;
                };
                scanner.OnReportFileStatus += (s, e) => results.Add(Path.GetFileName(e.FileName) + ":" + e.MalwareName);
                scanner.ScanDirectory(dir);
                // A second StartApc while APC is already started is expected to throw.
                Assert.Throws<SavapiException>(() => Savapi.StartApc(new ApcInitData()));
            }
            Assert.Equal(new[] { "cloud.txt:Cloud-Verdict" }, results);
        }
    }
}
