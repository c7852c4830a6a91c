/*
 * Owns or adopts one native scanning instance and turns the engine's native callbacks into .NET
 * events, passing each handler's decision back to the engine. Scans run under a per-instance mutex
 * that option access (through Lock/Release) and the reload methods also take, so only one of them
 * uses the handle at a time. On a reload notification a scanner unregisters its callbacks,
 * releases its instance, recreates it, replays saved options and registers again. In the barrier
 * variant every participating scanner releases first, the barrier's post-phase action reloads the
 * engine once, and then each scanner recreates its instance. Scanners built around an adopted
 * instance skip the Lock/Release guard, reload subscription and instance release.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// A scanner facility
    /// </summary>
    public class Scanner : IScanner, IDisposable
    {
        private const int MaxRetryIfApcRequestFailed = 1;

        private IntPtr savapiInstance;
        private readonly FileSystemEnumerator fileSystemEnumerator = null;
        /// <summary>
        /// The callback delegates are kept in fields for the scanner's lifetime so the garbage
        /// collector does not collect them while the native engine holds their function pointers.
        /// Unregistering also needs the very delegate instances that were registered.
        /// </summary>
        private Callback reportFileStatusCallback = null;
        private Callback reportErrorCallback = null;
        private Callback preScanCallback = null;
        private Callback archiveOpenCallback = null;
        private Callback reportProgressCallback = null;
        private Callback reportContentCallback = null;
        private Callback reportScanDetailsCallback = null;
        private Callback onAccessFileResultCallback = null;
        private Callback apcScanCallback = null;
        private bool isScanning;
        public bool isOnAccessScanner = false;

        public string FilePath { set; get; }
        public int TotalFilesScanned { set; get; } = 0;
        public int ScanProcessType { get; set; } = 0;
        /// <summary>
        /// These are fields rather than properties because the error and file-status callbacks pass
        /// them by ref into the event-args constructors. ScanFile resets both before each scan.
        /// </summary>
        public int ErrorCode;
        public bool IsDetected;
        /// <summary>
        /// Static, so every scanner starts its APC events from the same default answer. A handler
        /// can still change the answer for a single event.
        /// </summary>
        public static ApcScanResult ApcScanAction = ApcScanResult.Continue;
        /// <summary>
        /// Created with zero participants by CreateSyncStrctures; each owning scanner joins it in
        /// ScannerCtorHelper and leaves it in Dispose. Its post-phase action reloads the engine
        /// once every registered participant has signalled.
        /// </summary>
        static Barrier scannersBarrier = null;

        public static Mutex globalMutex = null;
        /// <summary>
        /// Per-instance lock. Mutex is thread-affine and re-entrant, so the thread that owns it can
        /// take it again, and it must be released on the thread that acquired it.
        /// </summary>
        Mutex instanceMutex = null;

        public event EventHandler<FileStatusEventArgs> OnReportFileStatus;
        public event EventHandler<ErrorEventArgs> OnReportError;
        public event EventHandler<PreScanEventArgs> OnPreScan;
        public event EventHandler<OpenArchiveEventArgs> OnArchiveOpen;
        public event EventHandler<ReportProgressEventArgs> OnReportProgress;
        public event EventHandler<ReportContentEventArgs> OnReportContent;
        public event EventHandler<ReportScanDetailsEventArgs> OnReportScanDetails;
        public event EventHandler<OnAccessFileResultEventArgs> OnAccessFileResult;
        public event EventHandler<ApcScanEventArgs> OnApcScan;
        public ScannerUserData userData = new ScannerUserData();

        /// <summary>
        /// Gets the savapi options so that the options related to a scanner instance can be interrogated
        /// </summary>
        public SavapiOptions Options { get; set; }

        private void ScannerCtorHelper()
        {
            // Options must exist before any reload, because both reload paths call Options.Reload.
            // The delegates are created before RegisterCallbacks so that no null callback gets
            // registered.
            Options = new SavapiOptions(this);
            InitializeCallbackFunctions();
            RegisterCallbacks();

            // Only scanners that own their instance react to reload events. An adopted on-access
            // instance is never released or recreated here.
            if (!isOnAccessScanner && Savapi.EngineReloadHandling == EngineReloadHandling.Automatic)
            {
                // Subscribes to the static EngineReload delegate, so one invocation reaches every
                // subscribed scanner. ReloadRequired makes each scanner recreate its instance on
                // its own, while ReleaseScannerForEngineReload makes each one join the barrier.
                scannersBarrier.AddParticipant();
                engineReloadHandler = (sender, args) =>
                {
                    if (args.ReloadEvent == ReloadEvent.ReloadRequired)
                    {
                        ReinitializeScanner();
                    }
                    else if (args.ReloadEvent == ReloadEvent.ReleaseScannerForEngineReload)
                    {
                        ReleaseScannerForEngineReload();
                    }
                };
                EngineReload += engineReloadHandler;

            }
        }

        public Scanner()
        {
            try
            {
                // The native instance is created first because RegisterCallbacks, reached through
                // ScannerCtorHelper, registers against this handle.
                CreateSavapiInstance();
                fileSystemEnumerator = new FileSystemEnumerator();
                instanceMutex = new Mutex();
                isOnAccessScanner = false;
                ScannerCtorHelper();
            }
            catch (Exception)
            {
                // The caller gets the error instead of a scanner without a handle, and the
                // finalizer does not run Dispose on the half-built object.
                GC.SuppressFinalize(this);
                throw;
            }
        }

        /// <summary>
        /// Constructor with savapi instance
        /// </summary>
        /// <param name="savapiInstance"></param>
        internal Scanner(ref IntPtr savapiInstance)
        {
            // Adopts the caller's handle, which Dispose does not release for this kind of scanner.
            this.savapiInstance = savapiInstance;
            fileSystemEnumerator = new FileSystemEnumerator();
            isOnAccessScanner = true;
            ScannerCtorHelper();
        }

        /// <summary>
        /// Scans a file for threats.
        /// </summary>
        /// <remarks>
        /// This is a synchronous function.Original file will be returned as scanned
        /// Returns immediately after the scan process finished. 
        /// The only information available as a result of the return value of the function itself.
        /// </remarks>
        /// <param name="filePath">the absolute path of the file to be scanned</param>
        /// <returns>Scan result, power by bitwise operators</returns>
        public Status ScanFile(string filePath)
        {
            Status result;
            try
            {
                // Blocks while an option call, another scan or a reload holds the mutex, so the
                // handle cannot be swapped in the middle of a scan.
                instanceMutex.WaitOne();
                isScanning = true;
                IsDetected = false;
                // A null filePath throws here, before the engine is called, and the finally block
                // still releases the mutex. FilePath gets a trimmed lower-case copy while the
                // engine receives the path unchanged.
                FilePath = filePath.Trim().ToLower();
                ++TotalFilesScanned;
                // Resetting ErrorCode and IsDetected before the call gives the callbacks, which
                // write them by ref during the scan, a clean starting state.
                ErrorCode = 0;

                // Synchronous: the registered callbacks fire while the mutex is held, and the
                // native status is returned as is.
                result = NativeMethods.SAVAPI_scan(savapiInstance, filePath);
                IsDetected = false;
                FilePath = "";
            }

            finally
            {
                isScanning = false;
                instanceMutex.ReleaseMutex();
            }

            return result;
        }

        /// <summary>
        /// Scans a directory recursively for threats
        /// </summary>
        /// <param name="directoryPath">the absolute path of the directory to be scanned</param>
        public void ScanDirectory(string directoryPath)
        {
            // Exceptions that escape Enumerate, including any from ScanFile that the enumerator
            // passes on, are reported through OnReportError instead of being rethrown to the
            // caller.
            try
            {
                // Scan directory
                fileSystemEnumerator.Enumerate(directoryPath,
                            path =>
                            {

                                ScanFile(path);
                            },
                    TriggerReportError);
            }
            catch (Exception exception)
            {
                TriggerReportError(exception);
            }
        }

        /// <summary>
        /// Signals the Savapi core engine to stop scanning a file.
        /// </summary>
        public void AbortScan()
        {
            // Does not take the instance mutex, so another thread can call it while ScanFile holds
            // the mutex. The engine abort goes out first, then the enumerator is told to stop.
            SAVAPI_signal_data data = new SAVAPI_signal_data();
            Savapi.CheckResult(NativeMethods.SAVAPI_send_signal(savapiInstance, NativeSavapiSignalType.AbortScan, ref data));
            fileSystemEnumerator.AbortEnumerating();
        }

        /// <summary>
        /// Convenience function to keep calls to trigger the OnReportError clean and short
        /// </summary>
        /// <param name="exception"></param>
        private void TriggerReportError(Exception exception)
        {
            OnReportError.SafeInvoke(this, new ErrorEventArgs(new ErrorData() { Category = ErrorCategory.Generic, ErrorLevel = ErrorLevel.Error }, exception));
        }

        /// <summary>
        /// Creates the synchronization objects
        /// </summary>
        public static void CreateSyncStrctures()
        {
            // Each reload round completes when every registered participant has called
            // SignalAndWait. The post-phase action then runs once, on the last thread to arrive
            // and before any waiter is released, so the engine reloads only after all
            // participating instances have been released. An exception thrown here reaches every
            // waiting participant as a BarrierPostPhaseException.
            scannersBarrier = new Barrier(0, (b) =>
            {
                Status result = NativeMethods.SAVAPI_reload_engine(); // this means no further operations on the savapi
                if (result != Status.Ok)
                {
                    // This should not happen. This should be a FATAL error.
                    throw new SavapiException(result);
                }

                // Raised only after a successful reload, with a null sender.
                Savapi.EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.SignalReloadDone));
            }
            );

            globalMutex = new Mutex();
        }


        /// <summary>
        /// Disposers the synchronization objects
        /// </summary>
        public static void DisposeSyncStructures()
        {
            globalMutex.Dispose();
        }

        /// <summary>
        /// Release the savapi instance for reinitialization (async version)
        /// </summary>
        public async void ReleaseScannerForEngineReload()
        {
            // Runs on a thread-pool thread so whoever invokes EngineReload is not held up by the
            // barrier wait. The mutex is acquired and released inside the same lambda, which
            // respects the mutex's thread affinity.
            await Task.Run(() =>
            {
                try
                {
                    // Waits for any running scan or option access to finish, then keeps the mutex
                    // through the barrier wait so nothing on this scanner uses the handle while
                    // the engine reloads.
                    instanceMutex.WaitOne();
                    UnregisterCallbacks();
                    ReleaseSavapiInstance();
                    // Returns only after all participants have arrived and the post-phase reload
                    // has finished, so the new instance is created against the reloaded engine.
                    scannersBarrier.SignalAndWait();

                    // Options.Reload must follow instance creation so the replayed values reach
                    // the fresh handle. Callbacks are registered last, against that same new
                    // handle.
                    CreateSavapiInstance();
                    Options.Reload();
                    RegisterCallbacks();
                }
                finally
                {
                    instanceMutex.ReleaseMutex();
                }
            });

        }


        /// <summary>
        /// Reinitialize the savapi instance for reinitialization
        /// </summary>
        public void ReinitializeScanner()
        {
            try
            {
                // Same sequence as the barrier version but with no coordination: this scanner
                // alone swaps its instance while holding its mutex.
                instanceMutex.WaitOne();
                UnregisterCallbacks();
                ReleaseSavapiInstance();

                CreateSavapiInstance();
                Options.Reload();
                RegisterCallbacks();
            }
            finally
            {
                instanceMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Creates the savapi instance
        /// </summary>
        private void CreateSavapiInstance()
        {
            // A default-initialized init struct is passed, and the native call writes the new
            // handle into savapiInstance by ref.
            SAVAPI_instance_init instance_init = new SAVAPI_instance_init();

            Savapi.CheckResult(NativeMethods.SAVAPI_create_instance(ref instance_init, ref savapiInstance));
        }

        /// <summary>
        /// Releases the savapi instance
        /// </summary>
        private void ReleaseSavapiInstance()
        {
            // Takes the field by ref so the native side can update the stored handle.
            NativeMethods.SAVAPI_release_instance(ref savapiInstance);
        }

        // The engine reload functionality below needs to manage a barrier-like sync scenario, threads that are currently scanning will finish, then be released, those that are waiting will be released

        /// <summary>
        /// Registers all event handlers
        /// </summary>
        private void RegisterCallbacks()
        {
            // Each registration uses the current savapiInstance, so this must run after every
            // CreateSavapiInstance.
            RegisterCallback(CallbackTypes.FileStatusReport, reportFileStatusCallback);
            RegisterCallback(CallbackTypes.ErrorReport, reportErrorCallback);
            RegisterCallback(CallbackTypes.PreScan, preScanCallback);
            RegisterCallback(CallbackTypes.ArchiveOpen, archiveOpenCallback);
            RegisterCallback(CallbackTypes.ProgressReport, reportProgressCallback);
            RegisterCallback(CallbackTypes.ContentReport, reportContentCallback);
            RegisterCallback(CallbackTypes.ScanDetailsReport, reportScanDetailsCallback);
            RegisterCallback(CallbackTypes.OnAccessFileResult, onAccessFileResultCallback);
            RegisterCallback(CallbackTypes.ApcScan, apcScanCallback);
        }

        /// <summary>
        /// Unregisters all event handlers
        /// </summary>
        private void UnregisterCallbacks()
        {
            // Must run while the old handle is still valid, that is, before ReleaseSavapiInstance.
            UnregisterCallback(CallbackTypes.FileStatusReport, reportFileStatusCallback);
            UnregisterCallback(CallbackTypes.ErrorReport, reportErrorCallback);
            UnregisterCallback(CallbackTypes.PreScan, preScanCallback);
            UnregisterCallback(CallbackTypes.ArchiveOpen, archiveOpenCallback);
            UnregisterCallback(CallbackTypes.ProgressReport, reportProgressCallback);
            UnregisterCallback(CallbackTypes.ContentReport, reportContentCallback);
            UnregisterCallback(CallbackTypes.ScanDetailsReport, reportScanDetailsCallback);
            UnregisterCallback(CallbackTypes.OnAccessFileResult, onAccessFileResultCallback);
            UnregisterCallback(CallbackTypes.ApcScan, apcScanCallback);
        }

        /// <summary>
        /// Creates the callback objects
        /// </summary>
        private void InitializeCallbackFunctions()
        {
            // The method-group conversions create the delegate objects once. The same objects are
            // reused for every register and unregister across reloads.
            reportFileStatusCallback = ReportFileStatusCallback;
            reportErrorCallback = ReportErrorCallback;
            preScanCallback = PreScanCallback;
            archiveOpenCallback = ArchiveOpenCallback;
            reportProgressCallback = ReportProgressCallback;
            reportContentCallback = ReportContentCallback;
            reportScanDetailsCallback = ReportScanDetailsCallback;
            onAccessFileResultCallback = OnAccessFileResultCallback;
            apcScanCallback = ApcScanCallback;
        }

        /// <summary>
        /// Registers an event handler
        /// </summary>
        /// <param name="callbackName">the event type</param>
        /// <param name="callback">the handler</param>
        private void RegisterCallback(CallbackTypes callbackName, Callback callback)
        {
            Savapi.CheckResult(NativeMethods.SAVAPI_register_callback(savapiInstance, callbackName, callback));
        }

        /// <summary>
        /// Unregisteres an event handler
        /// </summary>
        /// <param name="callbackName">the event type</param>
        /// <param name="callback">the event handler</param>
        private void UnregisterCallback(CallbackTypes callbackName, Callback callback)
        {
            Savapi.CheckResult(NativeMethods.SAVAPI_unregister_callback(savapiInstance, callbackName, callback));

        }

        /// <summary>
        /// The Event handler for the Report File Status event
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private int ReportFileStatusCallback(ref CallbackData data)
        {
            // The handler gets IsDetected by ref through the args constructor. The engine gets
            // Status.Ok back whatever the handler does.
            OnReportFileStatus.SafeInvoke(this, new FileStatusEventArgs(data, ref IsDetected));

            return (int)Status.Ok;
        }

        /// <summary>
        /// The event handler for the Report Error event
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private int ReportErrorCallback(ref CallbackData data)
        {
            // ErrorCode is passed by ref the same way, and the engine again gets Status.Ok back.
            OnReportError.SafeInvoke(this, new ErrorEventArgs(data, ref ErrorCode));

            return (int)Status.Ok;
        }

        /// <summary>
        /// The event handler for the Pre Scaning event
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private int PreScanCallback(ref CallbackData data)
        {
            // Cancel starts false. If a handler sets it to true the engine receives 1, otherwise
            // 0.
            PreScanEventArgs args = new PreScanEventArgs(data) { Cancel = false };
            OnPreScan.SafeInvoke(this, args);

            return Convert.ToInt32(args.Cancel);
        }

        /// <summary>
        /// The Event handler for the Archive Oppening event 
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private int ArchiveOpenCallback(ref CallbackData data)
        {
            // Same convention as PreScanCallback: 1 when a handler cancels opening the archive, 0
            // to continue.
            OpenArchiveEventArgs args = new OpenArchiveEventArgs(data) { Cancel = false };
            OnArchiveOpen.SafeInvoke(this, args);

            return Convert.ToInt32(args.Cancel);
        }

        /// <summary>
        /// The Event handler for the Report Progress event
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private int ReportProgressCallback(ref CallbackData data)
        {
            // Progress reports never influence the scan; the engine always gets Status.Ok back.
            OnReportProgress.SafeInvoke(this, new ReportProgressEventArgs(data));

            return (int)Status.Ok;
        }

        /// <summary>
        /// The Event handler for the Report Scan Details event
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private int ReportScanDetailsCallback(ref CallbackData data)
        {
            OnReportScanDetails.SafeInvoke(this, new ReportScanDetailsEventArgs(data));
            return (int)Status.Ok;
        }

        /// <summary>
        /// The Event handler for the Report Content event
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private int ReportContentCallback(ref CallbackData data)
        {
            OnReportContent.SafeInvoke(this, new ReportContentEventArgs(data));

            return (int)Status.Ok;
        }

        /// <summary>
        /// The Event handler for the On Access Scan event 
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private int OnAccessFileResultCallback(ref CallbackData data)
        {
            // Allow is the answer when no handler changes it. The chosen action goes back to the
            // engine as its numeric value.
            OnAccessFileResultEventArgs args = new OnAccessFileResultEventArgs(data) { OnAccessScanAction = OnAccessScanAction.Allow };
            OnAccessFileResult.SafeInvoke(this, args);
            return Convert.ToInt32(args.OnAccessScanAction);
        }

        /// <summary>
        /// The Event Handler for the APC Scan Event
        /// </summary> 
        /// <param name="data"></param>
        /// <returns></returns>
        private int ApcScanCallback(ref CallbackData data)
        {
            // Starts from the static ApcScanAction, shared by all scanners, before any handler
            // changes it.
            ApcScanEventArgs args = new ApcScanEventArgs(data) { ApcScanResult = ApcScanAction };
            OnApcScan.SafeInvoke(this, args);

            return Convert.ToInt32(args.ApcScanResult);
        }

        /// <summary>
        /// Is scanning ?
        /// </summary>
        /// <returns></returns>
        public bool IsScanning()
        {
            // Reads the flag that ScanFile sets and clears, without locking, so the result is only
            // a snapshot.
            return isScanning;
        }

        /// <summary>
        /// Gets a stream over the file this scanner is scanning; meant for use inside a scan
        /// callback.
        /// </summary>
        public ScannedFileStream GetScannedFileStream()
        {
            return new ScannedFileStream(savapiInstance);
        }

        public IntPtr GetSavapiInstance()
        {
            // After a reload this returns a different handle, so callers should read it again
            // rather than keep an old copy.
            return savapiInstance;
        }
        /// <summary>
        /// Locks the instance no more scanning under a shared instance (desktop)
        /// </summary>
        public void Lock()
        {
            // On-access scanners return without locking, and Release returns early for them too,
            // which keeps lock and release balanced.
            if (isOnAccessScanner == true) return;
            instanceMutex.WaitOne();
        }

        /// <summary>
        /// Releases the instance no more scanning under a shared instance (desktop)
        /// </summary>
        public void Release()
        {
            if (isOnAccessScanner == true) return;
            instanceMutex.ReleaseMutex();
        }

        /// <summary>
        /// IDispose Intf
        /// </summary>
        public void Dispose()
        {
            // Callbacks are unregistered first so the engine stops calling into this object before
            // its instance and mutex go away.
            UnregisterCallbacks();

            if (!isOnAccessScanner)
            {
                // Only owned instances are released; an adopted on-access handle is left
                // untouched.
                ReleaseSavapiInstance();

                if (engineReloadHandler != null)
                {
                    EngineReload -= engineReloadHandler;
                    scannersBarrier.RemoveParticipant();
                    engineReloadHandler = null;
                }
                if (instanceMutex != null)
                {
                    instanceMutex.Dispose();
                }
            }


            GC.SuppressFinalize(this);
        }

        ~Scanner()
        {
            Dispose();
        }

        /// <summary>
        /// Static and shared by all scanners. ScannerCtorHelper adds one handler for each owning
        /// scanner.
        /// </summary>
        public static EventHandler<ReloadEngineEventArgs> EngineReload;
        private EventHandler<ReloadEngineEventArgs> engineReloadHandler;

    }


}
