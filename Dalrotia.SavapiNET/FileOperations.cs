/*
 * Wraps the engine's file calls for one engine-owned file. Without a handle the calls act on the
 * file the instance is scanning at the moment, so a stream is meant to be used from a scan
 * callback. Each call returns the engine's int result: 0 for success, except Getc and Putc, which
 * return the character or -1.
 */
using System;

namespace Dalrotia.SavapiNET
{
    internal class FileOperations
    {
        private readonly IntPtr savapiInstance;
        private readonly IntPtr handle;
        private readonly IntPtr context;

        internal FileOperations(IntPtr savapiInstance)
            : this(savapiInstance, IntPtr.Zero, IntPtr.Zero)
        {
        }

        internal FileOperations(IntPtr savapiInstance, IntPtr handle, IntPtr context)
        {
            this.savapiInstance = savapiInstance;
            this.handle = handle;
            this.context = context;
        }

        internal int GetFileSize(ref long size) => NativeMethods.SAVAPI_fops_get_file_size(savapiInstance, handle, context, ref size);

        internal int Read(byte[] buffer, ulong count, ref ulong read) => NativeMethods.SAVAPI_fops_read(savapiInstance, handle, context, buffer, count, ref read);

        internal int Tell(ref long position) => NativeMethods.SAVAPI_fops_tell(savapiInstance, handle, context, ref position);

        internal int Seek(long offset, int origin) => NativeMethods.SAVAPI_fops_seek(savapiInstance, handle, context, offset, origin);

        internal int Getc() => NativeMethods.SAVAPI_fops_getc(savapiInstance, handle, context);

        internal int Putc(int character) => NativeMethods.SAVAPI_fops_putc(savapiInstance, handle, context, character);

        internal int Flush() => NativeMethods.SAVAPI_fops_flush(savapiInstance, handle, context);
    }
}
