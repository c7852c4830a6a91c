/*
 * Stand-in for the signature update tool avupdate.exe, which cannot be had here. It reads the
 * arguments that Updater builds, fetches every file listed in the server's master file
 * (--internet-srvs plus --master-file, through the proxy when one is given) into --install-dir,
 * prints its progress as "NN%" lines, writes a diagnostic line for each fetched file to standard
 * error and exits with an UpdateResult code: 0 (Success), 2 (DownloadError) when a download
 * failed, 5 (InternalError) on missing arguments. Without
 * --force-update a file that is already the same is not written again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

static class AvUpdate
{
    static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        // Mono's process start reads the backslash of a Windows path such as ".\ --next" as an
        // escape and joins the two arguments, so they are split again at "--".
        foreach (string arg in args.SelectMany(a => a.Replace("--", "\n--").Split('\n')).Where(a => a.StartsWith("--")))
        {
            int equals = arg.IndexOf('=');
            options[equals < 0 ? arg.Substring(2) : arg.Substring(2, equals - 2)] = equals < 0 ? "" : arg.Substring(equals + 1);
        }
        string server, master, installDir;
        if (!options.TryGetValue("internet-srvs", out server) || !options.TryGetValue("master-file", out master) || !options.TryGetValue("install-dir", out installDir))
        {
            Console.Error.WriteLine("missing --internet-srvs, --master-file or --install-dir");
            return 5;
        }
        installDir = installDir.Replace('\\', '/');
        bool force = options.ContainsKey("force-update");
        using (var client = new WebClient())
        {
            string host;
            if (options.TryGetValue("proxy-host", out host))
                client.Proxy = new WebProxy(host, int.Parse(options["proxy-port"]));
            try
            {
                string[] files = client.DownloadString(server.TrimEnd('/') + master).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < files.Length; i++)
                {
                    string url = server.TrimEnd('/') + "/" + files[i];
                    byte[] data = client.DownloadData(url);
                    string target = Path.Combine(installDir, Path.GetFileName(files[i]));
                    if (force || !File.Exists(target) || !File.ReadAllBytes(target).SequenceEqual(data))
                        File.WriteAllBytes(target, data);
                    Console.Error.WriteLine("fetched {0} ({1} bytes) into {2}", url, data.Length, target);
                    Console.WriteLine("{0}% {1}", (i + 1) * 100 / files.Length, files[i]);
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 2;
            }
        }
        return 0;
    }
}
