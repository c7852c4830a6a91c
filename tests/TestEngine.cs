// Initializes the engine stand-in once for all tests and makes scratch files.
using System;
using System.Collections.Generic;
using System.IO;
using Dalrotia.SavapiNET;

namespace Dalrotia.Tests
{
    /// <summary>
    /// Static holder of the process-wide engine setup and scratch-file helpers shared by all test
    /// classes.
    /// </summary>
    internal static class TestEngine
    {
        /// <summary>
        /// Tests expect the engine to report this content as Eicar-Test-Signature.
        /// </summary>
        internal const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        /// <summary>
        /// The engine binaries are looked up in the folder that holds the test assembly.
        /// </summary>
        internal static readonly string BinPath = Path.GetDirectoryName(typeof(TestEngine).Assembly.Location);
        internal static readonly List<string> LogMessages = new List<string>();

        static TestEngine()
        {
            // The lock serializes appends in case log events arrive from more than one thread.
            Savapi.Log += (sender, args) => { lock (LogMessages) LogMessages.Add(args.Message); };
            Savapi.Initialize(BinPath, null);
        }

        /// <summary>
        /// Its only effect is to make the runtime run the static constructor if it has not run yet.
        /// </summary>
        internal static void Ensure() { }

        internal static string NewDirectory()
        {
            // The N format gives 32 hex digits without hyphens, so each call yields a new folder;
            // nothing here deletes it.
            string path = Path.Combine(Path.GetTempPath(), "savapi-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static string WriteFile(string directory, string name, string content)
        {
            string path = Path.Combine(directory, name);
            // WriteAllText overwrites any existing file; the full path is returned so callers can
            // pass it straight to a scan.
            File.WriteAllText(path, content);
            return path;
        }
    }
}
