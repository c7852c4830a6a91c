/*
 * Checks SavapiOptions against the engine: typed values written and read back, the read-only
 * values the engine reports, the errors thrown for bad option use, and ReloadEngine. The reload
 * test disposes one scanner first and waits on EngineReloaded. It then expects every live scanner
 * to have a new native instance that keeps its earlier options and still detects.
 */
using System;
using System.Threading;
using Dalrotia.SavapiNET;
using Xunit;

namespace Dalrotia.Tests
{
    public class OptionsAndReloadTests
    {
        public OptionsAndReloadTests() { TestEngine.Ensure(); }

        [Fact]
        public void OptionsReadAndWriteTypedValues()
        {
            using (var scanner = new Scanner())
            {
                SavapiOptions options = scanner.Options;
                options.ArchiveMaxSize = 200;
                options.Repair = true;
                options.HeuristicLevel = HeuristicDetectionLevels.High;
                options.EnableCategory(DetectionCategory.Game, true);
                options.EnableCategory(DetectionCategory.Dialer, true);
                options.EnableNotify(NotifyCategory.AlertUrl, true);
                // The path is 65 characters, "/tmp/" plus 60, and must come back whole through
                // SAVAPI_get's StringBuilder and size pair.
                string longPath = "/tmp/" + new string('t', 60);
                options.TempDirectory = longPath;

                Assert.Equal(200u, options.ArchiveMaxSize);
                Assert.True(options.Repair);
                Assert.Equal(HeuristicDetectionLevels.High, options.HeuristicLevel);
                Assert.True(options.IsCategoryEnabled(DetectionCategory.Game));
                Assert.False(options.IsCategoryEnabled(DetectionCategory.Phishing));
                // Game was enabled before Dialer, yet DIAL comes first, following the detect
                // option IDs 33 and 34 rather than the order of the calls.
                Assert.Equal("DIAL GAME", options.SelectableDetect);
                Assert.True(options.IsNotifyEnabled(NotifyCategory.AlertUrl));
                Assert.False(options.IsNotifyEnabled(NotifyCategory.Office));
                Assert.Equal(longPath, options.TempDirectory);
                Assert.Equal("game", options.GetDescription(DetectionCategory.Game));
            }
        }

        [Fact]
        public void EngineReadOnlyValuesAreParsed()
        {
            using (var scanner = new Scanner())
            {
                SavapiOptions options = scanner.Options;
                Assert.Equal(new Version(1, 0, 0, 0), options.SavapiVersion);
                Assert.Equal(1u, options.VdfNumberOfSignatures);
                Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), options.SavapiProcessId);
                // The expected VDF date is the bin folder's last write time in UTC with the time
                // of day cut off, and the engine expiry is expected to be DateTime.MaxValue.
                Assert.Equal(System.IO.Directory.GetLastWriteTimeUtc(TestEngine.BinPath).Date, options.VdfExpirationData);
                Assert.Equal(DateTime.MaxValue, options.SavapiExpirationData);
            }
        }

        [Fact]
        public void OptionErrorsThrow()
        {
            using (var scanner = new Scanner())
            {
                // 99 names no DetectionCategory, so it fails with ArgumentException; PID is 73,
                // inside the read-only block that starts at 70, so setting it fails with
                // ReadOnlyOption.
                Assert.Throws<ArgumentException>(() => scanner.Options.EnableCategory((DetectionCategory)99, true));
                var error = Assert.Throws<SavapiException>(() => scanner.Options.SavapiSetString(Options.SAVAPI_OPTION_PID, "1"));
                Assert.Equal(Status.ReadOnlyOption, error.Status);
            }
            // A ScannerPoolOptions over an empty list of scanner options rejects a ScanTimeout
            // assignment with ArgumentException.
            Assert.Throws<ArgumentException>(() => new ScannerPoolOptions(new System.Collections.Generic.List<SavapiOptions>()).ScanTimeout = 1);
        }

        [Fact]
        public void ReloadEngineRecreatesEveryScannerAndReplaysOptions()
        {
            // This scanner is disposed before the reload, so the reload has to pass over a
            // disposed scanner while it recreates the two live ones.
            var disposed = new Scanner();
            using (var first = new Scanner())
            using (var second = new Scanner())
            {
                disposed.Dispose();
                first.Options.ScanTimeout = 77;
                IntPtr oldFirst = first.GetSavapiInstance(), oldSecond = second.GetSavapiInstance();
                var reloaded = new ManualResetEventSlim();
                // The handler is removed in finally, so it cannot fire into later tests through
                // the static event.
                EventHandler<ReloadEngineEventArgs> onReloaded = (s, e) => reloaded.Set();
                Savapi.EngineReloaded += onReloaded;
                try
                {
                    Savapi.ReloadEngine();
                    Assert.True(reloaded.Wait(TimeSpan.FromSeconds(10)));
                }
                finally
                {
                    Savapi.EngineReloaded -= onReloaded;
                }

                // The scanners hold their mutex until their new instance is ready.
                first.Lock(); first.Release();
                second.Lock(); second.Release();
                Assert.NotEqual(oldFirst, first.GetSavapiInstance());
                Assert.NotEqual(oldSecond, second.GetSavapiInstance());
                // 77 was set before the reload and is read back from the new instance, which shows
                // the options were applied again.
                Assert.Equal(77u, first.Options.ScanTimeout);
                Assert.Contains("engine reloaded", TestEngine.LogMessages);
                bool detected = false;
                first.OnReportFileStatus += (s, e) => detected = e.IsDetected;
                // A scan on the recreated instance must still detect the Eicar file.
                first.ScanFile(TestEngine.WriteFile(TestEngine.NewDirectory(), "e.com", TestEngine.Eicar));
                Assert.True(detected);
            }
        }
    }
}
