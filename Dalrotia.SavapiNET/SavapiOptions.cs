/*
 * Reads and writes the native engine's named settings as typed properties, and every value travels
 * as text: booleans as "1" or "0", numbers as decimal digits. All reads and writes go through
 * SavapiGetString or SavapiSetString, which hold the owning scanner's lock around the native call
 * on the scanner's current instance handle. Each write is also recorded in modifiedOptions. After
 * the scanner creates a fresh instance it calls Reload, which replays those recorded values
 * without taking the lock again. The category and notification methods turn enum values into
 * engine option identifiers through three private switch maps, and each map throws
 * ArgumentException for a value it does not list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Class for Savapi General Options
    /// </summary>
    public class SavapiOptions
    {
        //Owning scanner instance
        private Scanner scanner;
        // Collection for keeping track of modified options.
        // Useful when the Savapi instance is reloaded
        private readonly Dictionary<Options, string> modifiedOptions;

        /// <summary>
        /// Yucky default constructor (to be used in testing)
        /// </summary>
        internal SavapiOptions()
        {
            // For tests: scanner stays null, so a member that reaches the native calls throws
            // NullReferenceException unless a subclass overrides the virtual
            // SavapiGetString(option, size), SavapiSetString and SavapiSetStringNoLock.
            modifiedOptions = new Dictionary<Options, string>();

        }

        /// <summary>
        /// Constructor creating an instance of savapi options bound to a scanner instance
        /// </summary>
        /// <param name="scanner"></param>
        internal SavapiOptions(Scanner scanner)
        {
            // The scanner supplies both the lock (Lock/Release) and the instance handle. The
            // handle is read again on every call, so once the scanner swaps instances during a
            // reload, these options act on the new handle with no further wiring.
            this.scanner = scanner;
            modifiedOptions = new Dictionary<Options, string>();
        }

        /// <summary>
        /// Sets all the Savapi options before the last engine reload.
        /// This function is called each time the Savapi engine is reloaded to keep a consistent state
        /// </summary>
        public void Reload()
        {
            // ToList takes a snapshot first. Each SavapiSetStringNoLock call writes the same key
            // back into modifiedOptions, and on .NET Framework a write through the dictionary
            // indexer invalidates a running enumerator even when the key already exists. The
            // NoLock variant is used because Scanner calls Reload while it already holds its
            // instance mutex. Values are replayed in dictionary enumeration order, which need not
            // match the order in which the options were first set.
            modifiedOptions.ToList().ForEach(
                              pair => SavapiSetStringNoLock(pair.Key, pair.Value)
                            );
        }

        /// <summary>
        /// Setting if engine scans inside archives and compressed files.
        /// For performance reasons Archives might not be scanned. The value is true by default.
        /// Valid values are true or false.
        /// </summary>
        public bool ScanArchive
        {
            // The getter asks the engine for its current value and does not use the recorded one.
            // "1" reads as true and any other non-empty text as false. An empty answer, which is
            // also what a failed native read gives, makes SavapiGetBool throw.
            get { return SavapiGetBool(Options.SAVAPI_OPTION_ARCHIVE_SCAN); }
            // The setter sends "1" or "0" and records it, so the choice is replayed after an
            // engine reload.
            set { SavapiSetBool(Options.SAVAPI_OPTION_ARCHIVE_SCAN, value); }
        }
        /// <summary>
        /// Setting the maximum archive size that need to been scanned.
        /// If an archive file is too big, extracting it can consume large portions of memory or resources.
        /// Usually, a clean archive file is larger that the original compressed file.Thus, a very small
        /// compressed file might unpack into a huge file to overwhelm the system.
        /// Archives exceeding this size will not be scanned (and will not report as infected).
        /// </summary>
        /// <remarks>
        /// The default value is 100MB.
        /// Archives that exceed this size will not be scanned by the engine and no detection will be reported as infected for these archives.
        /// A recursion level of ‘0’ disables scanning archives.
        /// </remarks>
        public uint ArchiveMaxSize
        {
            // The getter parses the engine's text with Convert.ToUInt32. Non-numeric text throws
            // FormatException and a value above uint.MaxValue throws OverflowException; neither
            // case falls back to a default.
            get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_SIZE); }
            // The setter sends value.ToString(), so 200 travels as the text "200" and is stored
            // for replay. No range check is made here; the native status goes to
            // Savapi.CheckResult.
            set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_SIZE, value); }
        }

        /// <summary>
        /// Setting the recursion depth to which archives have to be scanned.
        /// </summary>
        /// <remarks>
        /// If an archive file contains further archives, those are extracted as well and scanning continues.
        /// The recursion depth defines to what depth the engine scans continuously. Archives within archives of further recursion are not scanned.
        /// Archives too deep to get scanned will be skipped and not reported as infected.
        /// The ideal recursion depth is your choice and depends on what you want to scan.
        /// You may consider scanning more thoroughly on your hardware drive than on your USB sticks, for example.
        /// Thus, once USB sticks get scanned, set the recursion depth to a lower level.
        /// </remarks>
        public uint ArchiveMaxRecursion
        {
            // Zero and very large depths are passed through unchanged. Only the engine decides
            // whether a number is acceptable.
            get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_REC); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_REC, value); }
        }

        /// <summary>
        /// Setting the maximum allowed ratio of the extracted size of files to the archive size.
        /// If an archive file is too big, extracting it can consume large portions of memory or resources.
        /// </summary>
        /// <remarks>
        /// The defined value is indirectly proportional to processed number of bytes (10 means 1:10 extracted:archive ratio).
        /// Usually, a clean archive file is larger that the original compressed file.Thus, a very small compressed file might unpack into a huge file to overwhelm the system.
        /// The engine stops extracting the archive for infection determination if the compression rate of the compressed archive exceeds the defined maximum.
        /// </remarks>
       public uint ArchiveMaxRatio
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_RATIO); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_RATIO, value); }
        }

        /// <summary>
        /// Setting maximum archive files count to be scanned. If the file count is reached, the extraction from the archive will be stopped.
        /// </summary>
        /// <remarks>
        /// Extracting more than 10 000 files in an archive has no sense and affects the scanner performance. 
        /// Consider using higher values in special cases.
        /// </remarks>
        public uint ArchiveMaxCount
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_COUNT); }
            // The limit is sent as decimal text and recorded like every other option, so after a
            // reload the last value written here is restored.
            set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_COUNT, value); }
        }

        /// <summary>
        /// Enables entrusting the scanned MIME files to the user to decide what to do with the infected ones.
        /// </summary>
        /// <remarks>
        /// When the engine finds an encrypted MIME file, scanner informs the caller about the event and lets it decide what to do with the content (report or postpone).
        /// </remarks>
        public bool ReportEncryptedMime
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_REPORT_ENCRYPTED_MIME); }
            // Reads and writes "1"/"0" like the other boolean options. An empty engine answer
            // makes the getter throw instead of reporting false.
            set { SavapiSetBool(Options.SAVAPI_OPTION_REPORT_ENCRYPTED_MIME, value); }

        }

        /// <summary>
        /// Enables or disables searching for threats in emails in mailboxes (e.g. .eml, .pst or .mbox files).
        /// </summary>
        /// <remarks>
        /// In order to search for threats in these files when directly passing them for scanning and have the scanner replace infected ones with repaired emails on-demand or on-access,
        /// set this option to Enabled and activate the repair option by using SAVAPI_OPTION_REPAIR option.
        /// </remarks>
        public bool MailboxScan
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_MAILBOX_SCAN); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_MAILBOX_SCAN, value); }

        }

        /// <summary>
        /// Enables or disables macro detection heuristics.
        /// The macro detection heuristics identifies common constructs in macro scripts.
        /// </summary>
        /// <remarks>
        /// By enabling or disabling the heuristics for macro detection, you can toggle between the broader detection and faster scan results.
        /// </remarks>
        public bool HeuristicMacroDetection
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_HEUR_MACRO); }
            // Toggling this sends the text straight to the engine and records it for replay. The
            // wrapper keeps no separate copy of the flag.
            set { SavapiSetBool(Options.SAVAPI_OPTION_HEUR_MACRO, value); }

        }

        /// <summary>
        /// Sets the aggressiveness of heuristics.
        /// A  Low level provides reliable detection with a low rate of false positives,
        /// whereas a High level recognizes more suspicious behaviour or program structures, but may result in a larger amount of false positives.
        /// </summary>
        /// <remarks>
        /// High lavel is usually used at the analyst's site (to determine why an object was marked as a threat),
        /// whereas Medium level is more appropriate for end-users’ runtime protection.
        /// Depending on the customer’s structure, Low level is also available for real-time scanning conditions (on-access) in end-users PCs.
        /// </remarks>
        public HeuristicDetectionLevels HeuristicLevel
        {
            // The getter casts the parsed number straight to HeuristicDetectionLevels without
            // checking it, so a number the enum does not name still comes back as an unnamed enum
            // value. The setter sends the enum's underlying number as text.
            get { return (HeuristicDetectionLevels) SavapiGetInt(Options.SAVAPI_OPTION_HEUR_LEVEL); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_HEUR_LEVEL, (uint)value); }

        }

        /// <summary>
        /// Gets or sets the absolute path of the directory that should be used as scan temporary directory, for example /tmp/dalrotia
        /// </summary>
        public string TempDirectory
        {
            // Returns string.Empty, never null, when the native read fails, because string options
            // skip the empty-value check that the bool and uint getters apply.
            get { return SavapiGetString(Options.SAVAPI_OPTION_SCAN_TEMP); }
            // The text goes to the engine as is. The wrapper does not check that the path is
            // absolute or that the directory exists.
            set { SavapiSetString(Options.SAVAPI_OPTION_SCAN_TEMP, value); }

        }

        /// <summary>
        /// Gets or sets the scan timeout for a file, expressed in seconds. The default value is infinite timeout. 
        /// </summary>
        /// <remarks>
        /// This option allows specifying a timeout to be observed while scanning a file. 
        /// When the processing time of the scan exceeds the specified value, 
        /// an error code signals to the caller that 
        /// the scan process ended due to exceeding the specified period
        /// </remarks>
        public uint ScanTimeout
        {
            // Seconds are exchanged as decimal text. A getter call throws if the engine returns
            // nothing for this option.
            get { return SavapiGetInt(Options.SAVAPI_OPTION_SCAN_TIMEOUT); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_SCAN_TIMEOUT, value); }

        }

        /// <summary>
        /// Gets or sets whether the engine tries to repair an infected file instead of simply reporting on it.
        /// </summary>
        /// <remarks>
        /// A repair can only be attempted once, if the file is not successfully repaired then the engine reports an error for it. 
        /// If the repair process ended successfully, then the repaired file contains no trace of malicious content and the engine returns a NONE detection.
        /// </remarks>
        public bool Repair
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_REPAIR); }
            // Like every setter here, it is recorded for replay, so repair mode stays on across
            // engine reloads once it has been set.
            set { SavapiSetBool(Options.SAVAPI_OPTION_REPAIR, value); }
        }

        /// <summary>
        /// Gets or sets the scan mode that will be used for scanning objects. It is a combination of bit flags.
        /// </summary>
        /// <remarks>
        /// For the complete description of flags see ScanModes.none 
        /// </remarks>
        public string ScanMode
        {
            // Unlike the bool and uint options, the flag combination is exchanged as raw text. The
            // wrapper does no conversion, so callers pass the text form the engine reads.
            get { return SavapiGetString(Options.SAVAPI_OPTION_SCAN_MODE); }
            set { SavapiSetString(Options.SAVAPI_OPTION_SCAN_MODE, value); }
        }

        /// <summary>
        /// Gets or sets whether the engine scans inside of e-mail attachments. 
        /// </summary>
        /// <remarks>
        /// If this option is not set, then when an e-mail file is encountered the scanner automatically decodes the email and searches only for other embedded emails inside.
        /// </remarks>
        public bool MimeScan
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_MIME_SCAN); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_MIME_SCAN, value); }

        }

        /// <summary>
        /// Gets or sets whether PGP encrypted objects should be checked using the PGP key store that is set on the local machine.
        /// </summary>
        /// <remarks>
        /// When this option is set to TRUE then the key store (located on the local Linux machine) should contain the keys which were used for encrypting scanned objects
        /// </remarks>
        public bool PgpScan
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_PGP_SCAN); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_PGP_SCAN, value); }

        }

        /// <summary>
        /// Gets or sets whether the engine reports scan progress percentages
        /// </summary>
        public bool ScanProgress
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_SCAN_PROGRESS); }
            // Only switches whether the engine reports progress. The reports themselves reach
            // callers through the scanner's progress callback and its OnReportProgress event.
            set { SavapiSetBool(Options.SAVAPI_OPTION_SCAN_PROGRESS, value); }

        }

        /// <summary>
        /// Gets or sets the APC engine connection.
        /// 
        /// If not specified, APC engine operations will use a default timeout of 3s.
        /// 
        /// Only a scanner with desktop-agent license allows setting the value.
        /// </summary>
        public uint ApcScanTimeout
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_APC_CONNECTION_TIMEOUT); }
            // Set like the other uint options, so a successful write is replayed after an engine
            // reload.
            set { SavapiSetInt(Options.SAVAPI_OPTION_APC_CONNECTION_TIMEOUT, value); }

        }

        /// <summary>
        /// Gets or sets the risk rating value to be used in check operations.
        /// 
        /// If not set, APC will use the default value of 0 for check operations.
        /// 
        /// Only a scanner with desktop-agent license allows setting the value.
        /// </summary>
        public uint ApcCheckRiskRatingLevel
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_APC_CHECK_RISK_RATING_LEVEL); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_APC_CHECK_RISK_RATING_LEVEL, value); }

        }


        /// <summary>
        /// Gets or sets the risk rating value to be used in upload operations.
        /// 
        /// If not set, APC will use default value of 0 for upload operations.
        /// 
        /// Only a scanner with desktop-agent license allows setting the value.
        /// </summary>
        public uint ApcUploadRiskRatingLevel
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_APC_UPLOAD_RISK_RATING_LEVEL); }
            // Shares the check/upload split with ApcCheckRiskRatingLevel but uses its own option,
            // so each level is recorded and replayed independently.
            set { SavapiSetInt(Options.SAVAPI_OPTION_APC_UPLOAD_RISK_RATING_LEVEL, value); }

        }




        /// <summary>
        /// Gets or sets the Advanced Detection for apc engine.
        /// 
        /// By default, APC Advanced Detection mode is turned off.
        /// 
        /// Only a scanner with desktop-agent license allows setting the value.
        /// </summary>
        public bool Fpc
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_FPC); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_FPC, value); }

        }

        

        /// <summary>
        /// Gets or sets the advanced protection timeout.
        /// 
        /// This option is available only if the Advanced Protection is activated. At expiry, the status of the expired applications shall be set to To Be Confirmed. 
        /// The period has to be expressed in seconds.
        /// 
        /// Only a scanner with desktop-agent license allows setting the value.
        /// </summary>
        public uint FpcTimeout
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_FPC_TIMEOUT); }
            // Sent as decimal seconds. The wrapper does not check whether the related boolean
            // option is enabled before writing this one.
            set { SavapiSetInt(Options.SAVAPI_OPTION_FPC_TIMEOUT, value); }

        }


        /// <summary>
        /// Gets or sets the desktop-agent policy to be applied on upload operations for the file type extensions.
        /// 
        /// Only a scanner with desktop-agent license allows setting the value.
        /// </summary>
        public string ApcFileExtensionsPolicy
        {
            get { return SavapiGetString(Options.SAVAPI_OPTION_APC_FILE_EXTENSIONS_POLICY); }
            // The policy text is passed through untouched. An empty engine answer on read comes
            // back as string.Empty.
            set { SavapiSetString(Options.SAVAPI_OPTION_APC_FILE_EXTENSIONS_POLICY, value); }

        }


        /// <summary>
        /// Savapi version use
        /// </summary>
        public Version SavapiVersion
        {
            get
            {
                // A failed native read yields string.Empty here.
                string version = SavapiGetString(Options.SAVAPI_OPTION_SAVAPI);
                // Empty text maps to new Version(), which is 0.0, instead of throwing. Non-empty
                // text must have two to four dot-separated integer parts, otherwise the Version
                // constructor throws.
                return string.IsNullOrEmpty(version) ? new Version() : new Version(version);
            }
        }
        /// <summary>
        /// Antivir version use
        /// </summary>
        public Version SavapiEngineVersion => new Version(SavapiGetString(Options.SAVAPI_OPTION_AVE_VERSION));

        /// <summary>
        /// Vdf version use
        /// </summary>
        public Version VdfVersion => new Version(SavapiGetString(Options.SAVAPI_OPTION_VDF_VERSION));
        /// <summary>
        /// The SAVAPI main process ID.
        /// </summary>
        public string SavapiProcessId => SavapiGetString(Options.SAVAPI_OPTION_PID);

        /// <summary>
        /// Savapi expiration date
        /// </summary>
        public DateTime SavapiExpirationData
        {
            get
            {
                // A failed native read gives string.Empty, which the length test below sends to
                // the MaxValue branch.
                string expireDate = SavapiGetString(Options.SAVAPI_OPTION_EXPIRE);
                // Text that is null or shorter than eight characters returns DateTime.MaxValue.
                // Anything else is parsed strictly as a four-digit year, two-digit month and
                // two-digit day with the invariant culture, and ParseExact throws if the text does
                // not match that pattern exactly.
                if (expireDate != null && expireDate.Length >= 8)
                    return DateTime.ParseExact(expireDate, "yyyyMMdd", CultureInfo.InvariantCulture);

                return DateTime.MaxValue;
            }

        }

        /// <summary>
        /// Vdf expiration date
        /// </summary>
        public DateTime VdfExpirationData => DateTime.ParseExact(SavapiGetString(Options.SAVAPI_OPTION_VDF_DATE), "yyyyMMdd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Vdf number of signatures
        /// </summary>
        public uint VdfNumberOfSignatures => SavapiGetInt(Options.SAVAPI_OPTION_VDFSIGCOUNT);

        /// <summary>
        /// String briefly explaining the detection types selected for detection.
        /// </summary>
        public string SelectableDetect => SavapiGetString(Options.SAVAPI_OPTION_SELECTABLE_DETECT);

        /// <summary>
        /// Gets malware description text specific for newly supported categories.
        /// </summary>
        /// <param name="category">The threat category to get the description for</param>
        /// <returns>a string desribing the threat category</returns>
        public string GetDescription(DetectionCategory category)
        {
            // Uses the description map, which is separate from the detect map. A category added to
            // only one of the two switches is accepted by only one of these calls.
            return SavapiGetString(CategoryToSavapiDescription(category));
        }

        /// <summary>
        /// Enables or disables detection for a threat category.
        /// </summary>
        /// <remarks>
        /// By default, the SAVAPI is optimized for WS applications, and scans only for viruses, worms, adware,
        /// and generic heuristic unwanted applications.If you enable detection of unwanted programs,
        /// you may experience some performance penalty. To inform SAVAPI about extra check options
        /// use this function to check if these checks have been enabled previously or to enable new ones.
        /// </remarks>
        /// <param name="category">The threat category to be enabled or disabled</param>
        /// <param name="enable">Whether to enable or disable detection for the threat category</param>
        public void EnableCategory(DetectionCategory category, bool enable)
        {
            // Each category maps to its own detect option, so every category setting is recorded
            // and replayed independently. An enum value outside the mapped set throws
            // ArgumentException before anything reaches the engine.
            SavapiSetBool(CategoryToSavapiDetectOption(category), enable);
        }

        /// <summary>
        /// Enables all check options for the SAVAPI engine.
        /// </summary>
        /// <remarks>
        /// By default, the SAVAPI is optimized for WS applications, and scans only for viruses, worms, adware,
        /// and generic heuristic unwanted applications. If you enable detection of extra types of unwanted programs,
        /// you may experience some performance penalty. To inform SAVAPI about extra check options use this method.
        /// </remarks>
        public void EnableAllCategories()
        {
            // Writes only the single all-types switch. The per-category options and their recorded
            // values are left as they were, so IsCategoryEnabled keeps reading each category's own
            // option.
            SavapiSetBool(Options.SAVAPI_OPTION_DETECT_ALLTYPES, true);
        }


        /// <summary>
        /// Check the state of a threat category.
        /// </summary>
        /// <remarks>
        /// By default, the SAVAPI is optimized for WS applications, and scans only for viruses, worms, adware,
        /// and generic heuristic unwanted applications.If you enable detection of unwanted programs,
        /// you may experience some performance penalty. To inform SAVAPI about extra check options
        /// use this function to check if these checks have been enabled previously or to enable new ones.
        /// </remarks>
        /// <param name="category">The threat category</param>
        /// <returns>Whether the threat category is enabled</returns>
        public bool IsCategoryEnabled(DetectionCategory category)
        {
            // Reads the engine's current value for the mapped option, so the answer reflects what
            // the engine holds after a reload and replay.
            return SavapiGetBool(CategoryToSavapiDetectOption(category));
        }

        /// <summary>
        /// Enables or disables notifying interested parties.
        /// </summary>
        /// <remarks>
        /// By default, the SAVAPI engine sends on-access notifications for detections of infected objects and files.
        /// However, special types of objects require special notifications:objects that have been repaired, office macros in infected objects.
        /// You can use this option from the caller to monitor objects that have been repaired and desktop clients
        /// who are performing on-access scanning to be notified of detection of office macros for infected objects.
        /// </remarks>
        /// <param name="category">Category of notification</param>
        /// <param name="enable">Whether to enable or disable notification</param>
        public void EnableNotify(NotifyCategory category, bool enable)
        {
            // The notification setting is recorded under its mapped option, so it is restored by
            // Reload like the other settings.
            SavapiSetBool(CategoryToSavapiNotifyCategory(category), enable);
        }



        /// <summary>
        /// Checks the state of a notification category.
        /// </summary>
        /// <remarks>
        /// This always shows the value of the specified option that applies to the scanner,
        /// even if the attribute of the option has been set locally in the object.
        /// </remarks>
        /// <param name="category">Category of notification</param>
        /// <returns>Whether the notification category is enabled</returns>
        public bool IsNotifyEnabled(NotifyCategory category)
        {
            // An unmapped notification category throws ArgumentException before the engine is
            // queried.
            return SavapiGetBool(CategoryToSavapiNotifyCategory(category));
        }


        /// <summary>
        /// The default branch throws for any value not listed, including undefined numbers cast
        /// into DetectionCategory.
        /// </summary>
        private static Options CategoryToSavapiDescription(DetectionCategory category)
        {
            switch (category)
            {
                case DetectionCategory.AdvertisingSpy:
                    return Options.SAVAPI_OPTION_DESCR_ADSPY;
                case DetectionCategory.ApplicationOfDubiousOrigin:
                    return Options.SAVAPI_OPTION_DESCR_APPL;
                case DetectionCategory.BackdoorControlSoftware:
                    return Options.SAVAPI_OPTION_DESCR_BDC;
                case DetectionCategory.Dialer:
                    return Options.SAVAPI_OPTION_DESCR_DIAL;
                case DetectionCategory.Game:
                    return Options.SAVAPI_OPTION_DESCR_GAME;
                case DetectionCategory.HiddenExtension:
                    return Options.SAVAPI_OPTION_DESCR_HIDDENEXT;
                case DetectionCategory.JokeProgram:
                    return Options.SAVAPI_OPTION_DESCR_JOKE;
                case DetectionCategory.Compression:
                    return Options.SAVAPI_OPTION_DESCR_PCK;
                case DetectionCategory.Phishing:
                    return Options.SAVAPI_OPTION_DESCR_PHISH;
                case DetectionCategory.SecurityViolation:
                    return Options.SAVAPI_OPTION_DESCR_SPR;
                case DetectionCategory.Adwertisement:
                    return Options.SAVAPI_OPTION_DESCR_ADWARE;
                case DetectionCategory.PotentialFraudulentSoftware:
                    return Options.SAVAPI_OPTION_DESCR_PFS;
                case DetectionCategory.PotentialUnwantedApplication:
                    return Options.SAVAPI_OPTION_DESCR_PUA;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Must list the same categories as CategoryToSavapiDescription for EnableCategory,
        /// IsCategoryEnabled and GetDescription to accept the same inputs.
        /// </summary>
        private static Options CategoryToSavapiDetectOption(DetectionCategory category)
        {
            switch (category)
            {
                case DetectionCategory.AdvertisingSpy:
                    return Options.SAVAPI_OPTION_DETECT_ADSPY;
                case DetectionCategory.ApplicationOfDubiousOrigin:
                    return Options.SAVAPI_OPTION_DETECT_APPL;
                case DetectionCategory.BackdoorControlSoftware:
                    return Options.SAVAPI_OPTION_DETECT_BDC;
                case DetectionCategory.Dialer:
                    return Options.SAVAPI_OPTION_DETECT_DIAL;
                case DetectionCategory.Game:
                    return Options.SAVAPI_OPTION_DETECT_GAME;
                case DetectionCategory.HiddenExtension:
                    return Options.SAVAPI_OPTION_DETECT_HIDDENEXT;
                case DetectionCategory.JokeProgram:
                    return Options.SAVAPI_OPTION_DETECT_JOKE;
                case DetectionCategory.Compression:
                    return Options.SAVAPI_OPTION_DETECT_PCK;
                case DetectionCategory.Phishing:
                    return Options.SAVAPI_OPTION_DETECT_PHISH;
                case DetectionCategory.SecurityViolation:
                    return Options.SAVAPI_OPTION_DETECT_SPR;
                case DetectionCategory.Adwertisement:
                    return Options.SAVAPI_OPTION_DETECT_ADWARE;
                case DetectionCategory.PotentialFraudulentSoftware:
                    return Options.SAVAPI_OPTION_DETECT_PFS;
                case DetectionCategory.PotentialUnwantedApplication:
                    return Options.SAVAPI_OPTION_DETECT_PUA;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Maps the four listed notification categories. Any other value throws ArgumentException.
        /// </summary>
        private static Options CategoryToSavapiNotifyCategory(NotifyCategory category)
        {
            switch (category)
            {
                case NotifyCategory.Repair:
                    return Options.SAVAPI_OPTION_NOTIFY_REPAIR;
                case NotifyCategory.Office:
                    return Options.SAVAPI_OPTION_NOTIFY_OFFICE;
                case NotifyCategory.OfficeMacro:
                    return Options.SAVAPI_OPTION_NOTIFY_OFFICE_MACRO;
                case NotifyCategory.AlertUrl:
                    return Options.SAVAPI_OPTION_NOTIFY_ALERTURL;
                default:
                    throw new ArgumentException();
            }
        }


        internal string SavapiGetString(Options option)
        {
            // 32 characters is only the first guess. A longer value is fetched by the retry in the
            // overload.
            return SavapiGetString(option, 32);
        }

        /// <summary>
        /// Virtual, so a test subclass can supply values without a scanner or native instance.
        /// </summary>
        internal virtual string SavapiGetString(Options option, uint initialBufferSize)
        {
            uint capacity = initialBufferSize;
            StringBuilder stringBuilder = new StringBuilder((int)initialBufferSize);
            Status returnValue;

            try
            {
                // Lock does nothing for on-access scanners. For other scanners it takes the same
                // mutex that ScanFile and the reload methods take, so option access never overlaps
                // a scan or an instance swap.
                scanner.Lock();
                // capacity goes in as the buffer size. On BufferTooSmall the native call writes
                // back the size it needs. For example, a 50-character value with the initial 32
                // causes exactly one retry after the builder grows to the reported size.
                returnValue = NativeMethods.SAVAPI_get(scanner.GetSavapiInstance(), option, stringBuilder, ref capacity);

                if (returnValue == Status.BufferTooSmall)
                {
                    // The builder must grow before the second call so the native side has room.
                    // There is only one retry; if that call also fails, the method returns
                    // string.Empty.
                    stringBuilder.Capacity = (int)capacity;
                    returnValue = NativeMethods.SAVAPI_get(scanner.GetSavapiInstance(), option, stringBuilder, ref capacity);
                }
            }
            finally
            {
                // Released in finally so that an exception from the native call or the handle
                // lookup cannot leave the mutex held and block other threads' scans and option
                // calls.
                scanner.Release();
            }

            // Every status other than Ok becomes string.Empty, so callers cannot tell a failed
            // read from an empty value. The bool and uint getters turn that empty value into an
            // exception.
            if (returnValue != Status.Ok)
                return string.Empty;

            return stringBuilder.ToString();

        }

     
        private bool SavapiGetBool(Options option)
        {
            string value = SavapiGetString(option);

            if (string.IsNullOrEmpty(value))
            {
                throw new Exception();
            }
            // The comparison is exact: "1" is true, while "0", "true" or " 1" all give false.
            return value == "1";
        }

  
        private uint SavapiGetInt(Options option)
        {
            string value = SavapiGetString(option);

            if (string.IsNullOrEmpty(value))
            {
                throw new Exception();
            }

            // Uses the current culture. A leading minus sign, such as "-1", gives
            // OverflowException because the target is unsigned.
            return Convert.ToUInt32(value);
        }

        /// <summary>
        /// Order matters: the native set runs under the lock, its status is handed to
        /// Savapi.CheckResult, and only after that is the value recorded for replay.
        /// </summary>
        internal virtual void SavapiSetString(Options option, string value)
        {
            Status result;

            try
            {
                scanner.Lock();
                result = NativeMethods.SAVAPI_set(scanner.GetSavapiInstance(), option, value);
            }
            finally
            {
                scanner.Release();
            }

            Savapi.CheckResult(result);
            SaveAsModifiedOption(option, value);
        }

        /// <summary>
        /// Same as SavapiSetString without Lock/Release. It is meant only for callers that already
        /// hold the scanner's mutex, such as Reload during reinitialization. Recording the value
        /// again leaves modifiedOptions with the same contents.
        /// </summary>
        internal virtual void SavapiSetStringNoLock(Options option, string value)
        {
            Status result = NativeMethods.SAVAPI_set(scanner.GetSavapiInstance(), option, value);
            Savapi.CheckResult(result);
            SaveAsModifiedOption(option, value);
        }

        private void SaveAsModifiedOption(Options option, string value)
        {
            // Indexer assignment keeps one entry per option and the last write wins: setting
            // ScanTimeout to 30 and then 60 replays only 60.
            modifiedOptions[option] = value;
        }

        private void SavapiSetBool(Options option, bool value)
        {
            // Booleans are always sent as "1" or "0", which matches the exact "1" test in
            // SavapiGetBool.
            SavapiSetString(option, value ? "1" : "0");
        }

        private void SavapiSetInt(Options option, uint value)
        {
            // uint.ToString() produces plain digits with no separators, which SavapiGetInt can
            // parse back unchanged.
            SavapiSetString(option, value.ToString());
        }
    }
}
