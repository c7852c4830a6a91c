/*
 * Declares the on-access scan enums and the interop types passed to the native library. These are
 * a sequential init struct, a pairing of native instance handle and managed scanner, and a Cdecl
 * callback that receives that handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Action to be taken over the onaccess infected file.
    /// </summary>
    public enum OnAccessScanAction
    {
        Allow = 0,
        Deny = 1,
        Delete = 2,
        Rename = 3,
        Wipe = 4
    }

    public enum OnAccessScan
    {
        Disabled = 0,
        Enabled = 1
    }

    /// <summary>
    /// Sequential layout with two 32-bit fields in this order, matching the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OnAccessInitData
    {
        public UInt32 threadsNumber;
        public UInt32 scmPendingTime;
    }

    internal struct OnAccessPtrScanners
    {
        public IntPtr savapi_fd;
        /// <summary>
        /// Holds a managed Scanner reference next to the native handle.
        /// </summary>
        public Scanner scanner;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int OnAccessInstanceCallback(IntPtr savapi_fd);
}
