/*
 * Runs the signature update tool from the engine's bin directory as a hidden child process and
 * reports how it went. UpdateEngine builds the tool's command line from a cProxyObject, which
 * selects the update server, the proxy and a forced update. It uses an interlocked flag so that
 * only one update runs at a time, and it checks the tool's signer certificate before starting it.
 * UpdateEngineWithProgess blocks until the tool exits and turns output lines that begin with "NN%"
 * into UpdateProgress events. HandleUpdateFinished counts attempts in a static counter and
 * re-runs the update with changed server flags on exit code -1. Otherwise it raises
 * UpdateFinished, and after a successful exit it can queue an engine reload.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Dalrotia.EndpointProtection;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Carries the update tool's exit code, cast to UpdateResult, to UpdateFinished subscribers.
    /// </summary>
    public class UpdateFinishedEventArgs : EventArgs
    {
        public UpdateResult UpdateResult;

        public UpdateFinishedEventArgs(UpdateResult updateResult)
        {
            UpdateResult = updateResult;
        }
    }

    public class Updater
    {
        private int currentUpdateProcessId = 0;
        /// <summary>
        /// Holds 0 when idle and 1 while an update runs. UpdateEngine sets it with CompareExchange,
        /// so a call made while it is 1 returns at once. The finish handler and the engine-reload
        /// handler set it back to 0.
        /// </summary>
        private int updateOnProgress = 0;

        public const int MAX_RETRY_COUNT = 3;
        /// <summary>
        /// Static, so every Updater instance shares the same count. Each finished process adds one,
        /// and HandleUpdateFinished compares the total with MAX_RETRY_COUNT to pick a fallback.
        /// It goes back to 0 once a run and its retries have been handled.
        /// </summary>
        public static int RETRY_COUNT = 0;

        /// <summary>
        /// Retries in HandleUpdateFinished read and change this object, not the one passed to
        /// UpdateEngine. Unless a caller assigns that same object here, a retry uses the settings
        /// held in this field.
        /// </summary>
        public cProxyObject oProxyUpdateObject;

        public Updater()
        {
            this.oProxyUpdateObject = new cProxyObject();
            this.currentUpdateProcessId = 0;
            this.updateOnProgress = 0;
            // Clears the in-progress flag once the engine has reloaded, which is what allows the
            // next update after a successful run.
            Savapi.EngineReloaded += (sender, args) => { Interlocked.Exchange(ref updateOnProgress, 0); };
        }

        public event EventHandler<UpdateFinishedEventArgs> UpdateFinished;
        /// <summary>
        /// The handler is called with the percentage parsed from the tool's output, on the thread
        /// that delivers redirected output.
        /// </summary>
        public event EventHandler<int> UpdateProgress;

        public void UpdateEngine(cProxyObject oProxyData)
        {
            // Check if there is already a updating process in progress.
            if (Interlocked.CompareExchange(ref updateOnProgress, 1, 0) != 0)
                return;

            // This directory is also the tool's working directory, so the relative --temp-dir and
            // --install-dir paths resolve inside it.
            string programPath = Path.Combine(Savapi.SavapiSdkBinPath, "avupdate.exe");

            //check for valid dalrotia file // avoid DLL Search Order Hijacking)
            // A refused or missing tool clears the flag again, so a later call can still update.
            if (!IsDalrotiaSignedFile(programPath))
            {
                Interlocked.Exchange(ref updateOnProgress, 0);
                return;
            }

            // Server precedence is as follows. IsDBFromInternet uses the default server. Otherwise
            // the B2B URL is used when that server is enabled, has a URL and is not marked failed.
            // Anything else falls back to the default server.
            string parameters = "";
            if (oProxyData != null && oProxyData.IsDBFromInternet)
            {
                parameters = "--no-config --internet-srvs=https://update-server.example/update --master-file=/idx/master.idx --product-file=/idx/savapi4lib-win32-en.info.gz --temp-dir=.\\tmp --install-dir=.\\ --update-modules-list=VDF,AVE2 --check-product --show-progress";
            }
            else if (oProxyData != null && oProxyData.IsUseB2BServer && (!oProxyData.IsB2BDBFailed) && (!String.IsNullOrEmpty(oProxyData.B2BDBServerUrl)))
            {
                parameters = string.Format("--no-config --internet-srvs={0} --master-file=/idx/master.idx --product-file=/idx/savapi4lib-win32-en.info.gz --temp-dir=.\\tmp --install-dir=.\\ --update-modules-list=VDF,AVE2 --check-product --show-progress", QuoteArgument(oProxyData.B2BDBServerUrl));
            }
            else
            {
                parameters = "--no-config --internet-srvs=https://update-server.example/update --master-file=/idx/master.idx --product-file=/idx/savapi4lib-win32-en.info.gz --temp-dir=.\\tmp --install-dir=.\\ --update-modules-list=VDF,AVE2 --check-product --show-progress";
            }

            // This step replaces the whole string, so the CDN URL wins over any server chosen
            // above. For example, with IsDBFromInternet and IsUseOurServer both true and
            // CdnInstallUrl set, the CDN URL is used.
            if (oProxyData != null && oProxyData.IsUseOurServer && (!String.IsNullOrEmpty(oProxyData.CdnInstallUrl)))
            {
                parameters = string.Format("--no-config --internet-srvs={0} --master-file=/idx/master.idx --product-file=/idx/savapi4lib-win32-en.info.gz --temp-dir=.\\tmp --install-dir=.\\ --update-modules-list=VDF,AVE2 --check-product --show-progress", QuoteArgument(oProxyData.CdnInstallUrl));
            }

            // The flag is appended after server selection so that the override above cannot drop
            // it.
            if (oProxyData != null && oProxyData.IsForceUpdate)
                parameters = string.Format("{0} --force-update", parameters);

            if (oProxyData != null && oProxyData.IsProxyEnable)
            {
                parameters = string.Format("{0} --system-proxy --proxy-host={1} --proxy-port={2}", parameters, QuoteArgument(oProxyData.ProxyHost), QuoteArgument(oProxyData.ProxyPort));
                // Credentials are added only when both the user name and the password are
                // non-empty. A user name alone sends no credentials.
                if (!String.IsNullOrEmpty(oProxyData.ProxyUser) && (!String.IsNullOrEmpty(oProxyData.ProxyPassword)))
                {
                    parameters = string.Format("{0} --proxy-username={1} --proxy-password={2}", parameters, QuoteArgument(oProxyData.ProxyUser), QuoteArgument(oProxyData.ProxyPassword));
                }
            }
            // This call blocks the caller until the tool exits and its completion has been
            // handled.
            UpdateEngineWithProgess(programPath, parameters);
        }

        /// <summary>
        /// Returns the value unchanged when it is null, empty or free of spaces, tabs and quotes.
        /// Otherwise it wraps the value in double quotes, escaped so that the process's
        /// command-line parser reads it back as one argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (String.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return value;

            // Each quote is escaped and any backslashes before it are doubled. For example, my
            // pass" becomes my pass\" before it is wrapped.
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so that the closing quote is not escaped. For
            // example, C:\dir name\ becomes "C:\dir name\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        public void UpdateEngineWithProgess(string programPath, string parameters)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.FileName = programPath;
            processInfo.Arguments = parameters;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.WorkingDirectory = Savapi.SavapiSdkBinPath;
            processInfo.CreateNoWindow = true;
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardInput = false;
            processInfo.RedirectStandardError = true;
            // Redirecting output requires UseShellExecute to be false.
            processInfo.UseShellExecute = false;
            using (Process updateProcess = Process.Start(processInfo))
            {
                DataReceivedEventHandler handler = (sender, received) =>
                {
                    // Only trimmed lines that start with digits followed by '%' raise progress.
                    // For example, "42% done" gives 42, while "Loading 42%" gives nothing because
                    // the pattern is anchored at the start.
                    if (received != null && ((received.Data) != null) && (!String.IsNullOrEmpty(received.Data.Trim())))
                    {
                        var matchString = Regex.Match(received.Data.Trim(), @"(^(?<percent>\d+)\%)");

                        var percentageString = matchString.Groups["percent"].Value;

                        if (!String.IsNullOrEmpty(percentageString))
                        {
                            var percentage = Convert.ToInt32(percentageString);
                            // The delegate is copied to a local so that an unsubscribe between the
                            // null check and the call cannot make the call hit null.
                            var progressHandler = UpdateProgress;
                            if (progressHandler != null)
                                progressHandler(this, percentage);
                        }
                    }
                };
                // The handler is attached before BeginOutputReadLine starts reading, so no early
                // lines are missed.
                updateProcess.OutputDataReceived += handler;
                updateProcess.BeginOutputReadLine();
                // Standard error is read too and its lines dropped, so a tool that writes much
                // there cannot fill the pipe and block before it exits.
                updateProcess.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for redirected output to finish, so
                // every progress event is raised before the finish handling runs.
                updateProcess.WaitForExit();

                if (updateProcess.HasExited)
                {
                    HandleUpdateFinished(updateProcess);
                }
            }
        }

        /// <summary>
        /// Starts the tool without redirecting output and returns without waiting. Completion is
        /// handled from the Exited event instead. The arguments are prefixed with a space.
        /// </summary>
        public void UpdateEngine(string programPath, string parameters)
        {
            Process updateProcess = Process.Start(new ProcessStartInfo
                                                      {
                                                          FileName = programPath,
                                                          Arguments = " " + parameters,
                                                          WindowStyle = ProcessWindowStyle.Hidden,
                                                          WorkingDirectory = Savapi.SavapiSdkBinPath,
                                                          CreateNoWindow = true
                                                      });

            // Process.Start returns null when no new process was started. That case is raised as
            // an exception naming the path and the arguments.
            if (updateProcess == null)
            {
                throw new Exception(string.Format("Could not start {0} {1}.", programPath, parameters));
            }

            // A tool that exits before the HasExited check below can reach both places, so only
            // the first one handles it and then disposes the process.
            int handled = 0;
            Action finishOnce = () =>
            {
                if (Interlocked.Exchange(ref handled, 1) == 0)
                {
                    HandleUpdateFinished(updateProcess);
                    updateProcess.Dispose();
                }
            };

            // Exited is raised only when EnableRaisingEvents is true.
            updateProcess.EnableRaisingEvents = true;
            updateProcess.Exited += (sender, args) =>
                                        {
                                            finishOnce();
                                        };

            if (updateProcess.HasExited)
            {
                finishOnce();
            }
        }

        /// <summary>
        /// Retries and fallbacks run only when UpdateFinished has a subscriber, and only for exit
        /// code -1. Each retry calls UpdateEngine again on this same thread. Starting from a count
        /// of 0, the sequence is: attempt 1 fails (count 1, retry), attempt 2 fails (count 2,
        /// retry), attempt 3 fails (count 3, fallback), attempt 4 fails (count 4, UpdateFinished
        /// reports -1). That makes at most four runs.
        /// </summary>
        private void HandleUpdateFinished(Process updateProcess)
        {
            RETRY_COUNT++;
            if (UpdateFinished != null)
            {
                // Any exit code other than -1 is reported to subscribers at once, without a retry.
                if (updateProcess.ExitCode == -1)
                {
                    if (RETRY_COUNT > Updater.MAX_RETRY_COUNT)
                    {
                        UpdateFinished(this, new UpdateFinishedEventArgs((UpdateResult)updateProcess.ExitCode));
                    }
                    else if (RETRY_COUNT == Updater.MAX_RETRY_COUNT)
                    {
                        if (oProxyUpdateObject != null)
                        {
                            // Both fields are cleared first, because otherwise the CompareExchange
                            // guard in UpdateEngine would make the retry return immediately.
                            currentUpdateProcessId = 0;
                            updateOnProgress = 0;

                            // When B2B is configured, it is marked failed so that the next run
                            // uses the default server. Otherwise IsUseOurServer is set, so a
                            // non-empty CdnInstallUrl overrides the server.
                            if (oProxyUpdateObject.IsUseB2BServer && (!String.IsNullOrEmpty(oProxyUpdateObject.B2BDBServerUrl)))
                            {
                                oProxyUpdateObject.IsUseOurServer = false;
                                oProxyUpdateObject.IsB2BDBFailed = true;
                            }
                            else
                            {
                                oProxyUpdateObject.IsUseOurServer = true;
                                oProxyUpdateObject.IsB2BDBFailed = true;
                            }
                            UpdateEngine(oProxyUpdateObject);
                        }
                        else
                        {
                            UpdateFinished(this, new UpdateFinishedEventArgs((UpdateResult)updateProcess.ExitCode));
                        }
                    }
                    else
                    {
                        if (oProxyUpdateObject != null)
                        {
                            currentUpdateProcessId = 0;
                            updateOnProgress = 0;
                            // Retries below the limit restore the normal choice: the B2B server if
                            // it is configured, and no CDN override.
                            oProxyUpdateObject.IsUseOurServer = false;
                            oProxyUpdateObject.IsB2BDBFailed = false;
                            UpdateEngine(oProxyUpdateObject);
                        }
                        else
                        {
                            UpdateFinished(this, new UpdateFinishedEventArgs((UpdateResult)updateProcess.ExitCode));
                        }
                    }
                }
                else
                {
                    UpdateFinished(this, new UpdateFinishedEventArgs((UpdateResult)updateProcess.ExitCode));
                }

                // This runs after the event has been raised or a nested retry has returned.
                currentUpdateProcessId = 0;
                updateOnProgress = 0;
            }
            // The run and its retries are over here, so the next run counts from 0 again.
            RETRY_COUNT = 0;

            // For -1, the reload step is skipped, since any retry has already run its own finish
            // handling.
            if (updateProcess.ExitCode == -1)
            {
                return;
            }

            // The automatic reload happens only on exit code 0, and it runs on a thread-pool
            // thread rather than the calling thread. If the engine is not initialized, no reload
            // happens and the flag is cleared directly.
            if (updateProcess.ExitCode == 0 && Savapi.EngineReloadHandling == EngineReloadHandling.Automatic)
            {
                ThreadPool.QueueUserWorkItem(o =>
                {
                    if (Savapi.IsInitialized)
                    {
                        Savapi.ReloadEngine();
                    }
                    else
                    {
                        Interlocked.Exchange(ref updateOnProgress, 0);
                    }
                        
                    // Reset to zero, so that the next update can be done in case the engine was not restarted.
                    Interlocked.Exchange(ref currentUpdateProcessId, 0);
                });
            }

            if (updateProcess.ExitCode != 0)
            {
                Interlocked.Exchange(ref updateOnProgress, 0);
            }

            currentUpdateProcessId = 0;
            updateOnProgress = 0;
        }

        /// <summary>
        /// avoid DLL Search Order Hijacking
        /// </summary>
        static bool IsDalrotiaSignedFile(string filePath)
        {
            // Returns true only when the file exists, its signer certificate can be read, and the
            // certificate's subject contains the expected name. Any exception, such as the one
            // raised for an unsigned file, gives false.
            try
            {
                if (!File.Exists(filePath))
                {
                    return false;
                }
                X509Certificate cert = X509Certificate.CreateFromSignedFile(filePath);
                return cert.Subject.Contains("Dalrotia");
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A mutable settings bag. UpdateEngine reads it to build the command line, and
    /// HandleUpdateFinished rewrites IsUseOurServer and IsB2BDBFailed to steer retries.
    /// </summary>
    public class cProxyObject
    {
        public bool IsProxyEnable { get; set; }
        public bool IsUseOurServer { get; set; }
        public string ProxyHost { get; set; }
        /// <summary>
        /// Kept as a string and passed to --proxy-port after quoting, with no numeric check here.
        /// </summary>
        public string ProxyPort { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }
        public string CdnInstallUrl { get; set; }
        public string B2BDBServerUrl { get; set; }
        public bool IsUseB2BServer { get; set; }
        public bool IsB2BDBFailed { get; set; }
        public bool IsDBFromInternet { get; set; }

        public bool IsForceUpdate { get; set; }
    }
}
