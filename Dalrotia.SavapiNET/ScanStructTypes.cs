/*
 * Declares the data shapes the native scanner reports: error, file status, malware and archive
 * details. It also declares enums for categories, levels, file kinds, access modes and attributes,
 * whose numbers must match the native values.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.SavapiNET
{
    public struct ErrorData
    {
        public FileDetails FileDetails;
        public ErrorCategory Category;
        public ErrorLevel ErrorLevel;
        public Int32 Code;
        /// <summary>
        /// An opaque native pointer that this code keeps as a raw IntPtr and does not read.
        /// </summary>
        public IntPtr Options;
    }

    public struct FileDetails
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;
        public FileType Type;
        /// <summary>
        /// A 32-bit field kept at the size of the native struct.
        /// </summary>
        public UInt32 Level;
    }

    public enum ErrorCategory
    {
        Io,
        Scan,
        Unpack,
        Generic
    }

    public enum ErrorLevel
    {
        Error,
        Warning,
        Info
    }

    /// <summary>
    /// Bit flags: Archive = 1, InArchive = 2 and Regular = 4. They can be combined, so a value of 3
    /// sets both Archive and InArchive.
    /// </summary>
    [System.Flags]
    public enum FileType
    {
        Regular = 1 << 2,
        Archive = 1 << 0,
        InArchive = 1 << 1
    }

    public enum FileOpenMode
    {
        ReadOnly = 0,
        ReadWrite,
        Create
    }

    public enum FileAccessMode
    {
        Existence = 0,
        Write = (1 << 1),
        Read = (1 << 2),
        /// <summary>
        /// Combines the two bits, 2 | 4 = 6. Existence is 0 and so sets no bit.
        /// </summary>
        ReadWrite = (Write | Read)
    }

    public enum FileAttribute
    {
        /// <summary>
        /// Bit values 256 and 128, which do not overlap with FileAccessMode's bits.
        /// </summary>
        Read = (1 << 8),
        Write = (1 << 7)
    }

    /// <summary>
    /// The field order is the native layout, and MalwareInfo is embedded by value.
    /// </summary>
    public struct FileStatusData
    {
        public Flags Flags;
        public ScanStatus ScanAnswer;
        public FileDetails FileDetails;

        public MalwareInfo MalwareInfo;
        public ScanWarnings ScanWarning;
        public ScanInfo ScanInfo;
    }

    public struct MalwareInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Type;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Message;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string AppFlags;
        /// <summary>
        /// UInt32 and UInt16 keep these fields at their native sizes.
        /// </summary>
        public UInt32 Removable;
        public UInt16 Strict;
    }

    public enum HeuristicDetectionLevels
    {
        Disable = 0,
        Lazy,
        Normal,
        High
    }

    public enum DetectionCategory
    {
        /// <summary>
        /// Numbering starts at 1, so 0 has no named category.
        /// </summary>
        AdvertisingSpy = 1,                  // Advertising enabled software
        ApplicationOfDubiousOrigin = 2,      // This software is of dubious origin
        BackdoorControlSoftware = 3,         // Backdoor Control Software
        Dialer = 4,                          // Dialer Applications
        Game = 5,                            // Game-Related Applications
        HiddenExtension = 6,                 // Hidden file extension
        JokeProgram = 7,                     // Joke programs
        Compression = 8,                     // The file is packed with an unknown compressor
        Phishing = 9,                        // Phishing-enabled software
        SecurityViolation = 10,              // Spying tools and security violation software
        Adwertisement = 11,                  // Adware-supported applications
        PotentialFraudulentSoftware = 12,    // Potentially fraudulent software
        PotentialUnwantedApplication = 13,   // Potentially unwanted application enabled software
    }

    public struct OpenArchiveData
    {
        public Flags Flags;
        public FileDetails FileDetails;
    }

    public struct OnAccessFileResult
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Filename;
        public UInt32 Pid;
        /// <summary>
        /// Sid has no MarshalAs, so it uses the struct's default ANSI string marshaling, unlike the
        /// wide Filename.
        /// </summary>
        public string Sid;
        public UInt64 SidLen;
    }

    public enum Flags
    {
        /// <summary>
        /// The only named flag. Other bit values reach callers as unnamed numbers.
        /// </summary>
        LastFileNameDefault = 0x01
    }

    // Notification options
    public enum NotifyCategory
    {
        /// <summary>
        /// Numbered from 0 in order, so AlertUrl is 3.
        /// </summary>
        Repair = 0,
        Office,
        OfficeMacro,
        AlertUrl
    }
}
