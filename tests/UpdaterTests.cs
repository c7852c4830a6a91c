/*
 * Drives Updater.UpdateEngine against a local folder used as the update server, reached through a
 * file URI in a cProxyObject. NewServer lays out an idx/master.idx index listing two signature
 * files under vdf. The tests check the UpdateProgress, UpdateFinished and Savapi.EngineReloaded
 * events, and whether the first listed file was copied into the engine's folder. A download from a
 * missing folder must finish with DownloadError, and a tool that fails its signature check must
 * neither finish nor copy anything; that test restores the shared engine in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrotia.EndpointProtection;
using Dalrotia.SavapiNET;
using Xunit;

namespace Dalrotia.Tests
{
    public class UpdaterTests
    {
        public UpdaterTests() { TestEngine.Ensure(); }

        private static string NewServer()
        {
            string server = TestEngine.NewDirectory();
            Directory.CreateDirectory(Path.Combine(server, "idx"));
            Directory.CreateDirectory(Path.Combine(server, "vdf"));
            // A GUID in the first signature file means the final comparison in the first test can
            // only match a copy from this server.
            TestEngine.WriteFile(Path.Combine(server, "vdf"), "update-test.vdf", "signatures " + Guid.NewGuid());
            TestEngine.WriteFile(Path.Combine(server, "vdf"), "update-test2.vdf", "more");
            // The index lists paths relative to the server root, one per line.
            TestEngine.WriteFile(Path.Combine(server, "idx"), "master.idx", "vdf/update-test.vdf\nvdf/update-test2.vdf\n");
            return server;
        }

        [Fact]
        public void UpdateEngineRunsTheSignedToolAndReloadsTheEngine()
        {
            string server = NewServer();
            var updater = new Updater();
            var progress = new List<int>();
            UpdateResult? result = null;
            var reloaded = new ManualResetEventSlim();
            EventHandler<ReloadEngineEventArgs> onReloaded = (s, e) => reloaded.Set();
            updater.UpdateProgress += (s, p) => progress.Add(p);
            // result is checked right after UpdateEngine returns, so UpdateFinished has fired by
            // then.
            updater.UpdateFinished += (s, e) => result = e.UpdateResult;
            // EngineReloaded is static, so the handler is removed in finally to keep it from
            // firing into later tests.
            Savapi.EngineReloaded += onReloaded;
            try
            {
                var proxy = new cProxyObject { IsUseOurServer = true, CdnInstallUrl = new Uri(server).AbsoluteUri };
                updater.UpdateEngine(proxy);
                Assert.Equal(UpdateResult.Success, result);
                // The reload is awaited with a timeout because it may complete after UpdateEngine
                // returns.
                Assert.True(reloaded.Wait(TimeSpan.FromSeconds(10)));
                // The two index entries give the progress sequence 50 then 100.
                Assert.Equal(new[] { 50, 100 }, progress);

                // The tool writes a line to standard error for each file; a long list must not block it.
                File.WriteAllText(Path.Combine(server, "idx", "master.idx"), string.Concat(Enumerable.Repeat("vdf/update-test2.vdf\n", 2000)));
                // Clearing the result and the reload signal makes the assertions below see only
                // the second run.
                result = null;
                reloaded.Reset();
                // Running on a task with a 60-second wait turns a blocked tool into a test failure
                // rather than a hung test run.
                var run = Task.Run(() => updater.UpdateEngine(proxy));
                Assert.True(run.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal(UpdateResult.Success, result);
                Assert.True(reloaded.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                Savapi.EngineReloaded -= onReloaded;
            }
            // The first listed file ends up in the engine folder with this server's content.
            Assert.Equal(File.ReadAllText(Path.Combine(server, "vdf", "update-test.vdf")), File.ReadAllText(Path.Combine(TestEngine.BinPath, "update-test.vdf")));
        }

        [Fact]
        public void UpdateEngineReportsDownloadErrorWithoutReload()
        {
            var updater = new Updater();
            UpdateResult? result = null;
            updater.UpdateFinished += (s, e) => result = e.UpdateResult;
            // The file URI points at a folder that was never created.
            updater.UpdateEngine(new cProxyObject { IsUseOurServer = true, CdnInstallUrl = new Uri(Path.Combine(TestEngine.NewDirectory(), "none")).AbsoluteUri });
            Assert.Equal(UpdateResult.DownloadError, result);
        }

        [Fact]
        public void UpdateEngineRefusesAnUnsignedTool()
        {
            string bin = TestEngine.NewDirectory();
            // The unsigned tool is copied as avupdate.exe into a fresh folder, which then becomes
            // the engine folder.
            File.Copy(Path.Combine(TestEngine.BinPath, "..", "..", "..", "..", "stubs", "avupdate", "avupdate.unsigned.exe"), Path.Combine(bin, "avupdate.exe"));
            var updater = new Updater();
            bool finished = false;
            updater.UpdateFinished += (s, e) => finished = true;
            Savapi.Uninitialize();
            try
            {
                Savapi.Initialize(bin, null);
                updater.UpdateEngine(new cProxyObject { IsUseOurServer = true, CdnInstallUrl = new Uri(NewServer()).AbsoluteUri });
            }
            finally
            {
                // Restores the shared engine for the other tests whether or not the update throws.
                Savapi.Uninitialize();
                Savapi.Initialize(TestEngine.BinPath, null);
            }
            // Neither UpdateFinished nor the copy happened: the refused tool was stopped before
            // any result was reported.
            Assert.False(finished);
            Assert.False(File.Exists(Path.Combine(bin, "update-test.vdf")));

            // The refused run leaves the updater free for the next one.
            updater.UpdateEngine(new cProxyObject { IsUseOurServer = true, CdnInstallUrl = new Uri(Path.Combine(TestEngine.NewDirectory(), "none")).AbsoluteUri });
            Assert.True(finished);
        }
    }
}
