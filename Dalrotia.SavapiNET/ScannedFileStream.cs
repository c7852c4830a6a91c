/*
 * Exposes a file object owned by the native engine through stream-like read, seek, position and
 * write members. Each member forwards to a FileOperations wrapper built from the engine instance
 * handle, and optionally from an existing handle and context. Native calls report success as 0,
 * and CheckResult turns any other result into an IOException, but ReadByte returns Getc's raw
 * value.
 */
using System;
using System.IO;
using System.Linq;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// A Stream object that encapsulates a Savapi Object
    /// </summary>
    public class ScannedFileStream
    {
        private FileOperations fops;


        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="savapiInstance">a Savapi instance</param>
        internal ScannedFileStream(IntPtr savapiInstance)
        {
            fops = new FileOperations(savapiInstance);
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="savapiInstance">a Savapi instance</param>
        /// <param name="fopsHandle">an associated handle</param>
        /// <param name="fopsContext">the file context</param>
        internal ScannedFileStream(IntPtr savapiInstance, IntPtr fopsHandle, IntPtr fopsContext)
        {
            fops = new FileOperations(savapiInstance, fopsHandle, fopsContext);
        }

        /// <summary>
        /// Zero is the only success value. Any other code, negative or positive, throws an
        /// IOException that carries no message or code.
        /// </summary>
        internal static void CheckResult(int result)
        {
            if (result != 0)
            {
                throw new IOException();
            }
        }

        /// <summary>
        /// The current position of the stream
        /// </summary>
        public long Position
        {
            get { return Tell(); }
            // Setting Position seeks from the start, so assigning 100 moves to byte 100 whatever
            // the current position is.
            set { Seek(value, SeekOrigin.Begin); }
        }

        /// <summary>
        /// the size of the stream
        /// </summary>
        public long Size
        {
            get
            {
                long size = 0;
                CheckResult(fops.GetFileSize(ref size));
                return size;
            }
        }

        /// <summary>
        /// Reads bytes from the stream
        /// </summary>
        /// <param name="buffer">the buffer to be written to</param>
        /// <param name="count">the maximum number of bytes to read</param>
        /// <returns>the number of bytes read, it could be 0 if the EOF has been reached.</returns>
        public ulong Read(byte[] buffer, ulong count)
        {
            ulong read = 0;
            // read is filled with the number of bytes actually copied, which may be less than
            // count; 0 means end of file. The buffer length is not checked against count here.
            CheckResult(fops.Read(buffer, count, ref read));
            return read;
        }

        /// <summary>
        /// Gets the curent position in the stream 
        /// </summary>
        /// <returns>the position</returns>
        public long Tell()
        {
            long position = 0;
            CheckResult(fops.Tell(ref position));
            return position;
        }

        /// <summary>
        /// Seeks a new position in the stream
        /// </summary>
        /// <param name="offset">the offset to move</param>
        /// <param name="origin">the origin to calculate the new position</param>
        public long Seek(long offset, SeekOrigin origin)
        {
            // SeekOrigin is passed as its numeric value (Begin 0, Current 1, End 2). After the
            // seek succeeds, a separate Tell call supplies the new absolute position.
            CheckResult(fops.Seek(offset, Convert.ToInt32(origin)));
            return Tell();
        }

        /// <summary>
        /// Reads a character from the stream
        /// </summary>
        /// <returns>an int value of the character read; -1 if EOF has been reached</returns>
        public int ReadByte()
        {
            // Getc's value passes through unchanged, including -1 at end of file, and no
            // IOException is raised.
            return fops.Getc();
        }

        /// <summary>
        /// Writes a character to the stream. This functionality will not really work because the stream is basically read-only
        /// </summary>
        /// <param name="character">the character to write</param>
        public void WriteByte(int character)
        {
            // Only -1 from Putc counts as failure here, unlike the zero-means-success rule in
            // CheckResult.
            if (fops.Putc(character) == -1)
            {
                throw new IOException();
            }
        }

        /// <summary>
        /// Flushes the stream. It always returns success to allow some logging tools to do their work smoothly
        /// </summary>
        public void Flush()
        {
            CheckResult(fops.Flush());
        }
    }
}
