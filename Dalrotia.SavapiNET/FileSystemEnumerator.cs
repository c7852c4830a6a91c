/*
 * Walks a directory tree and hands each file path to a callback. An error on one folder goes to
 * the error callback and the walk goes on with the rest. AbortEnumerating stops the walk that is
 * running; the next Enumerate starts afresh.
 */
using System;
using System.IO;

namespace Dalrotia.SavapiNET
{
    public class FileSystemEnumerator
    {
        private volatile bool abort;

        public void Enumerate(string path, Action<string> onFile, Action<Exception> onError)
        {
            abort = false;
            EnumerateDirectory(path, onFile, onError);
        }

        private void EnumerateDirectory(string path, Action<string> onFile, Action<Exception> onError)
        {
            string[] files, directories;
            try
            {
                files = Directory.GetFiles(path);
                directories = Directory.GetDirectories(path);
            }
            catch (Exception exception)
            {
                onError(exception);
                return;
            }

            foreach (string file in files)
            {
                if (abort) return;
                onFile(file);
            }

            foreach (string directory in directories)
            {
                if (abort) return;
                EnumerateDirectory(directory, onFile, onError);
            }
        }

        public void AbortEnumerating()
        {
            abort = true;
        }
    }
}
