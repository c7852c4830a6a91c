/*
 * Declares interface contracts and enum value sets only, with no member bodies, so behaviour lives
 * in whatever implements and carries them. Most areas come as a pair: one interface runs a feature
 * and raises events about it, and a configurator holds its settings and lists. Calls that change
 * settings or turn protection off carry a SecurityAttribute level, while reads and starts mostly
 * carry none. Several enums start at 1, so their default value names no member.
 */
using System;
using System.Collections.Generic;
using MessageRpc.Net;
using Newtonsoft.Json;

namespace Dalrotia.EndpointProtection
{
    /// <summary>
    /// Payload of the StatusChanged events on both the real-time and sentry contracts; Inactive is
    /// 0, so default(ProtectionStatus) reads as Inactive.
    /// </summary>
    public enum ProtectionStatus
    {
        Inactive = 0,
        Active = 1,
    }
    
    /// <summary>
    /// Runs real-time protection and pushes findings to subscribers as events. StopProtection
    /// carries the Restricted level while StartProtection, IsActive and the counter calls carry
    /// none, so stopping is gated separately from starting.
    /// </summary>
    public interface IRealTimeProtection
    {
        void StartProtection();

        [SecurityAttribute(SecurityLevel.Restricted)]
        void StopProtection();

        bool IsActive();

        RtpScanCounters GetScanCounters();

        void ResetScanCounters();

        /// <summary>
        /// Both this call and SetIgnoreAlwaysForBehaviorDetection key a detection by the
        /// behaviorDetectionId string; only the ignore-always call is Restricted.
        /// </summary>
        void SetActionForBehaviorDetection(string behaviorDetectionId, ActionOnDetection action);

        [SecurityAttribute(SecurityLevel.Restricted)]
        void SetIgnoreAlwaysForBehaviorDetection(string behaviorDetectionId);

        event System.EventHandler<ProtectionStatus> StatusChanged;

        event System.EventHandler<RtpScanItem> OnMalwareDetected;

        [EppDocumentation(Documentation = "(Interface available since EPP version 1.0.2305.777 from May 2023)")]
        event System.EventHandler<RtpFileAccessItem> OnFileAccessBlocked;

        event System.EventHandler<RemediationItem> RemediationFinished;

        event System.EventHandler RebootNeeded;

        event System.EventHandler<BehaviorDetection> OnBehaviorDetection;

        event System.EventHandler QuickScanNeeded;
    }
    
    /// <summary>
    /// Holds the real-time protection settings. Each bool property pairs a plain getter with a
    /// setter carrying its own SecurityAttribute, so reading a setting and changing it are gated
    /// separately; ConfigurationChanged is the change event declared here.
    /// </summary>
    public interface IRealTimeProtectionConfigurator
    {
        bool IsHostsFileProtectionEnabled 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        bool IsQuarantineEnabled 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        bool IsScanNetworkDrivesEnabled 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        bool IsProcessProtectionEnabled 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        bool IsFileProtectionEnabled 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        bool IsBehaviorDetectionsEnabled 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        bool IsProtectionCloudScanEnabled 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        bool IsUrlCloudScanEnabled 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        bool IsNamedPipeProtectionEnabled 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        ArchivesSettings ArchiveSettings 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        /// <summary>
        /// The only setter in this interface marked Private rather than Restricted.
        /// </summary>
        bool IsFileAccessBlockedNotificationEnabled 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Private)]
            set; 
        }

        /// <summary>
        /// Takes the whole extension list at once; the list from GetDefaultFilteredFileExtensions
        /// has the same type and can be passed straight back here.
        /// </summary>
        [SecurityAttribute(SecurityLevel.Restricted)]
        void SetFilteredFileExtensions(List<string> extensions);

        List<string> GetFilteredFileExtensions();

        List<string> GetDefaultFilteredFileExtensions();

        /// <summary>
        /// Persistent protected processes, trusted processes and protected pipes share one pattern:
        /// Add and Remove are Restricted and take one string, Get returns the whole list, and
        /// IsPersistentProtectedProcess is the only single-item lookup among them.
        /// </summary>
        [SecurityAttribute(SecurityLevel.Restricted)]
        void AddPersistentProtectedProcess(string path);

        [SecurityAttribute(SecurityLevel.Restricted)]
        void RemovePersistentProtectedProcess(string path);

        bool IsPersistentProtectedProcess(string path);

        List<string> GetPersistentProtectedProcesses();

        [SecurityAttribute(SecurityLevel.Restricted)]
        void AddTrustedProcess(string path);

        [SecurityAttribute(SecurityLevel.Restricted)]
        void RemoveTrustedProcess(string path);

        List<string> GetTrustedProcesses();

        [SecurityAttribute(SecurityLevel.Restricted)]
        void AddProtectedPipe(string pipe);

        [SecurityAttribute(SecurityLevel.Restricted)]
        void RemoveProtectedPipe(string pipe);

        List<string> GetProtectedPipes();

        /// <summary>
        /// Expects a full file path, as its documentation example shows; the registry methods below
        /// likewise expect a full key path starting from the hive name.
        /// </summary>
        [SecurityAttribute(SecurityLevel.Restricted)]
        [EppDocumentation(Documentation = "(Full file path is expected, for example \\\\ \\textHighlight{C:\\textbackslash Windows\\textbackslash System32\\textbackslash Drivers\\textbackslash myDriver.sys})")]
        void ProtectPathFromModification(string path);

        [EppDocumentation(Documentation = "(Full file path is expected, for example \\\\ \\textHighlight{C:\\textbackslash Windows\\textbackslash System32\\textbackslash Drivers\\textbackslash myDriver.sys})")]
        [SecurityAttribute(SecurityLevel.Restricted)]
        void UnprotectPathFromModification(string path);

        List<string> GetPathsProtectedFromModification();

        [SecurityAttribute(SecurityLevel.Restricted)]
        [EppDocumentation(Documentation = "(Full registry path is expected, for example \\\\ \\textHighlight{HKEY_LOCAL_MACHINE\\textbackslash SYSTEM\\textbackslash CurrentControlSet\\textbackslash Services\\textbackslash myDriver})")]
        void ProtectRegistryKeyFromModification(string path);

        [SecurityAttribute(SecurityLevel.Restricted)]
        [EppDocumentation(Documentation = "(Full registry path is expected, for example \\\\ \\textHighlight{HKEY_LOCAL_MACHINE\\textbackslash SYSTEM\\textbackslash CurrentControlSet\\textbackslash Services\\textbackslash myDriver})")]
        void UnprotectRegistryKeyFromModification(string path);

        List<string> GetRegistryKeysProtectedFromModification();

        /// <summary>
        /// The item is named by an exclusionInfo string, while GetBehaviorExclusionList returns
        /// BehaviorExclusionItem objects; unlike every other Remove method in this interface, this
        /// one carries no security level.
        /// </summary>
        void RemoveFromBehaviorExclusionList(string exclusionInfo);

        List<BehaviorExclusionItem> GetBehaviorExclusionList();

        event System.EventHandler ConfigurationChanged;

        event System.EventHandler BehaviorExclusionListChanged;

        /// <summary>
        /// The obsolete members from here on keep older callers compiling, each call site getting a
        /// compiler warning whose message names the successor where there is one. The old add
        /// methods take an AccessControlList, while their successors take only the path.
        /// </summary>
        [Obsolete("This method is obsolete and EOL 2024-12-31. Successor \\\\ ProtectPathFromModification")]
        [SecurityAttribute(SecurityLevel.Restricted)]
        void AddPathToProtectionList
        (
            string path
            , AccessControlList rights
        )
        ;

        [Obsolete("This method is obsolete and EOL 2024-12-31. Successor \\\\ UnprotectPathFromModification")]
        [SecurityAttribute(SecurityLevel.Restricted)]
        void RemovePathFromProtectionList(string path);

        [Obsolete("This method is obsolete and EOL 2024-12-31. Successor \\\\ GetPathsProtectedFromModification")]
        List<ProtectedItem> GetProtectedPaths();

        [Obsolete("This method is obsolete and EOL 2024-12-31. Successor \\\\ ProtectRegistryKeyFromModification")]
        [SecurityAttribute(SecurityLevel.Restricted)]
        void AddRegistryKeyToProtectionList
        (
            string fullKeyPath
            , AccessControlList rights
        )
        ;

        [Obsolete("This method is obsolete and EOL 2024-12-31. Successor \\\\ UnprotectRegistryKeyFromModification")]
        [SecurityAttribute(SecurityLevel.Restricted)]
        void RemoveRegistryKeyFromProtectionList(string fullKeyPath);

        [Obsolete("This method is obsolete and EOL 2024-12-31. Successor \\\\ GetRegistryKeysProtectedFromModification")]
        List<ProtectedItem> GetProtectedRegistryKeys();

        [Obsolete("This option is obsolete and EOL 2024-12-31. Successor \\\\ IsHostsFileProtectionEnabled")]
        bool HostsFileProtection 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        [Obsolete("This option is obsolete and EOL 2024-12-31. Successor \\\\ IsNamedPipeProtectionEnabled")]
        bool NamedPipeProtection 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        [Obsolete("This option is obsolete and EOL 2024-12-31. Successor IsQuarantineEnabled")]
        bool QuarantineActive 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        /// <summary>
        /// This and RansomwareProtection below are the obsolete members whose message names no
        /// successor.
        /// </summary>
        [Obsolete("This option is obsolete and EOL 2024-12-31")]
        bool IsRansomwareProtectionEnabled 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        [Obsolete("This option is obsolete and EOL 2024-12-31")]
        bool RansomwareProtection 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        [Obsolete("This option is obsolete and EOL 2024-12-31. Successor IsScanNetworkDrivesEnabled")]
        bool ScanNetworkDrives 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        [Obsolete("This option is obsolete and EOL 2024-12-31. Successor IsProcessProtectionEnabled")]
        bool ProcessProtection 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        [Obsolete("This option is obsolete and EOL 2024-12-31. Successor IsFileProtectionEnabled")]
        bool FileProtection 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        [Obsolete("This option is obsolete and EOL 2024-12-31. Successor IsBehaviorDetectionsEnabled")]
        bool BehaviorDetections 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }

        [Obsolete("This option is obsolete and EOL 2024-12-31. Successor IsProtectionCloudScanEnabled")]
        bool ProtectionCloud 
        { 
            get; 
            [SecurityAttribute(SecurityLevel.Restricted)]
            set; 
        }
    }
    
    /// <summary>
    /// Same Start, Stop and IsActive shape as real-time protection, with only Stop Restricted; its
    /// alerts arrive as SentryProtectionAlert through OnSentryAlert.
    /// </summary>
    public interface ISentryProtection
    {
        void Start();

        [SecurityAttribute(SecurityLevel.Restricted)]
        void Stop();

        bool IsActive();

        event System.EventHandler<ProtectionStatus> StatusChanged;

        event System.EventHandler<SentryProtectionAlert> OnSentryAlert;
    }
    
    /// <summary>
    /// UsbNotifierActive is the only setter in the file with no SecurityAttribute.
    /// </summary>
    public interface ISystemEvents
    {
        bool UsbNotifierActive 
        { 
            get; 
            set; 
        }

        event System.EventHandler<UsbDeviceItem> DeviceArrival;
    }

    public enum QuaType
    {
        File = 0,
        Email = 1,
        Url = 2,
    }
    
    /// <summary>
    /// Clean is 0, so a default RtpScanResult reads as Clean rather than Error.
    /// </summary>
    public enum RtpScanResult
    {
        Clean = 0,
        Malware = 1,
        Error = 2,
    }
    
    /// <summary>
    /// The only contract marked SupportMultipleInstancesAttribute. Start takes predefined scan
    /// kinds plus explicit paths; StartCustomized also takes a ScanConfiguration, and
    /// DefaultConfiguration supplies one to adjust before passing it in. Every event here is marked
    /// EventsOrder.Back.
    /// </summary>
    [SupportMultipleInstancesAttribute()]
    public interface IScanner
    {
        void Start(List<PredefinedScans> predefinedScans, List<string> paths);

        void StartCustomized(List<PredefinedScans> predefinedScans, List<string> paths, ScanConfiguration scanConfiguration);

        void Stop();

        ScanConfiguration DefaultConfiguration { get; }

        [EventsAttribute(EventsOrder.Back)]
        event System.EventHandler<ScanStatus> StatusChanged;

        /// <summary>
        /// Carries the file count as UInt64, so totals beyond the int range still fit.
        /// </summary>
        [EventsAttribute(EventsOrder.Back)]
        event System.EventHandler<System.UInt64> TotalAmountOfFilesToBeScannedCalculated;

        [EventsAttribute(EventsOrder.Back)]
        event System.EventHandler<string> CurrentScannedFileChanged;

        [EventsAttribute(EventsOrder.Back)]
        event System.EventHandler<FileItem> FileScanFinished;

        [EventsAttribute(EventsOrder.Back)]
        event System.EventHandler<MalwareItem> MalwareFound;

        [EventsAttribute(EventsOrder.Back)]
        event System.EventHandler<RemediationItem> RemediationFinished;

        [EventsAttribute(EventsOrder.Back)]
        event System.EventHandler<ScanStatistic> ScanSessionFinished;
    }
    
    /// <summary>
    /// Processes are identified by UInt32 pid; only UntrustProcess carries a security level,
    /// Private with its own tag string. LaunchTrustedProcess returns an int and takes the token and
    /// the pid owning it as ints.
    /// </summary>
    public interface ITrustedProcessLauncher
    {
        bool IsTrustedProcess(System.UInt32 pid);

        [SecurityAttribute(SecurityLevel.Private, "sdk.untrustprocess")]
        void UntrustProcess(System.UInt32 pid);

        int LaunchTrustedProcess(string path, string parameters, int token, int tokenOwnerPid);
    }

    /// <summary>
    /// Scan exclusions kept as two string lists, paths and processes; adds and removes are
    /// Restricted, reads are not, and ConfigurationChanged is the change event.
    /// </summary>
    public interface IScannerConfigurator
    {
        List<string> GetExcludedPaths();

        [SecurityAttribute(SecurityLevel.Restricted)]
        void AddExcludedPath(string path);

        [SecurityAttribute(SecurityLevel.Restricted)]
        void RemoveExcludedPath(string path);

        List<string> GetExcludedProcesses();

        [SecurityAttribute(SecurityLevel.Restricted)]
        void AddExcludedProcess(string process);

        [SecurityAttribute(SecurityLevel.Restricted)]
        void RemoveExcludedProcess(string process);

        event System.EventHandler ConfigurationChanged;
    }
    
    /// <summary>
    /// Information and Default share the value 1, so (LogLevel)1 equals both and ToString returns
    /// only one of the two names. Off is 10, above Error at 3, so a threshold test such as level
    /// &gt;= Warning is true for Off.
    /// </summary>
    public enum LogLevel
    {
        Debug = 0,
        Information = 1,
        Default = 1,
        Warning = 2,
        Error = 3,
        Off = 10,
    }
    
    /// <summary>
    /// Numbering starts at 1, so default(PredefinedScans) is 0, which names no member.
    /// </summary>
    public enum PredefinedScans
    {
        ActiveProcess = 1,
        QuickSystem = 2,
        Registry = 3,
        WindowsTask = 4,
        FullSystem = 5,
        LocalDrives = 6,
    }
    
    /// <summary>
    /// Running is 0, so an unset ScanStatus reads as Running.
    /// </summary>
    public enum ScanStatus
    {
        Running = 0,
        Stopped = 1,
        Finished = 2,
        Error = 3,
    }
    
    /// <summary>
    /// Both calls return an int code and carry Restricted with a tag string; InvokeUninstall is the
    /// only member in the file with its own ResponseTimeoutAttribute.
    /// </summary>
    public interface IUninstaller
    {
        [SecurityAttribute(SecurityLevel.Restricted, "sdk.secureuninstall")]
        [ResponseTimeoutAttribute(600000)]
        int InvokeUninstall();

        [SecurityAttribute(SecurityLevel.Restricted, "sdk.makeDump")]
        int SaveDump();
    }
    
    /// <summary>
    /// Two values mean success, so a check against Success alone misses SuccessReloadNeeded at 1;
    /// values 2 to 9 each name a distinct failure.
    /// </summary>
    public enum UpdateResult
    {
        Success = 0,
        SuccessReloadNeeded = 1,
        DownloadError = 2,
        UpdateAlreadyRunning = 3,
        EndpointProtectionServiceBusy = 4,
        InternalError = 5,
        NoSpaceOnDevice = 6,
        EngineVdfDownloadError = 7,
        EngineVdfInternalError = 8,
        UpdateBackupError = 9,
    }
    
    /// <summary>
    /// StartUpdate returns only a bool, while the detailed UpdateResult travels through
    /// UpdateFinished. Both StatusChanged and UpdateFinished are marked EventsOrder.Front, unlike
    /// the scanner's Back, and RebootNeeded has no order attribute.
    /// </summary>
    public interface IUpdater
    {
        bool IsUpdateRunning();

        bool StartUpdate(string downloadServer, bool forceUpdate);

        System.DateTime LastSuccessfulUpdate();

        [EventsAttribute(EventsOrder.Front)]
        event System.EventHandler<UpdateStatus> StatusChanged;

        [EventsAttribute(EventsOrder.Front)]
        event System.EventHandler<UpdateResult> UpdateFinished;

        event System.EventHandler RebootNeeded;

        /// <summary>
        /// Superseded by LastSuccessfulUpdate, which returns a DateTime instead of a string.
        /// </summary>
        [Obsolete("This method is obsolete and EOL 2024-12-31. Successor LastSuccessfulUpdate")]
        string LastSuccessfulUpdateTime();
    }

    /// <summary>
    /// PortScan is the only incident kind, at 0.
    /// </summary>
    public enum IdsIncidentType
    {
        PortScan = 0,
    }
    
    /// <summary>
    /// Allow is 0, so a default IdsRuleAction is Allow; AllowTemp and BlockTemp follow at 2 and 3.
    /// </summary>
    public enum IdsRuleAction
    {
        Allow = 0,
        Block = 1,
        AllowTemp = 2,
        BlockTemp = 3,
    }

    /// <summary>
    /// Starts at 1, unlike IdsRuleAction, so the same decision has different numbers in the two
    /// enums: Block is 1 there and 2 here, and default(RuleAction) names no member.
    /// </summary>
    public enum RuleAction
    {
        Permit = 1,
        Block = 2,
        PermiteOnce = 3,
        BlockOnce = 4,
    }
    
    /// <summary>
    /// Starts at 1, so a default value of 0 names no member; the same holds for RuleSource and
    /// RuleType below.
    /// </summary>
    public enum RuleApplicationCategory
    {
        SystemCategory = 1,
        UserCategory = 2,
    }
    
    public enum RuleSource
    {
        User = 1,
        Firewall = 2,
    }
    
    /// <summary>
    /// UndefinedType sits at 100, well apart from AppType at 1.
    /// </summary>
    public enum RuleType
    {
        AppType = 1,
        UndefinedType = 100,
    }
}
