/*
 * Serves a temporary folder over HTTP on a free loopback port, so the manager's downloads, release
 * checks and HEAD requests hit local files. Publish lays out each release the way AutoUpdaterUtils
 * reads it: a zipped package named <id>-<version>-full.nupkg, plus a RELEASES line holding a fixed
 * first field, that file name and its size. The listener loop runs on a background task from
 * construction until Dispose closes the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;

namespace Manager.Core.Tests
{
    // The update server of the tests: a releases folder served on 127.0.0.1.
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Folder { get; } = NewFolder();
        public string Url { get; }

        public UpdateServer()
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so
            // HttpListener can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // An HttpListener prefix must end in a slash, and the slash also lets callers append
            // paths such as planner/RELEASES.
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public static string NewFolder()
        {
            // GetRandomFileName gives a new name on each call, so every folder starts empty.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        public static void Zip(string folder, string zipPath)
        {
            // Recursive, so subfolders are kept, as the data test needs for planner/settings.txt.
            new FastZip().CreateZip(zipPath, folder, true, null);
        }

        // Puts a release of packageId on the server, as the newest one: a package holding the program <id>.exe,
        // a copy of the given program, or a file that is none.
        public void Publish(string packageId, string version, string program = null)
        {
            var packageFolder = NewFolder();
            // Only the last part of packageId names the exe and package, so studio/pro gives
            // pro.exe stored under studio/pro.
            var exe = Path.Combine(packageFolder, Path.GetFileName(packageId) + ".exe");
            if (program == null)
            {
                File.WriteAllText(exe, "program");
            }
            else
            {
                File.Copy(program, exe);
            }
            var folder = Directory.CreateDirectory(Path.Combine(Folder, packageId)).FullName;
            var package = Path.GetFileName(packageId) + "-" + version + "-full.nupkg";
            Zip(packageFolder, Path.Combine(folder, package));
            // Appending keeps earlier releases, so the last line is always the newest published
            // one; the size lets the downloader turn bytes read into a percentage.
            File.AppendAllText(Path.Combine(folder, "RELEASES"), "0123456789 " + package + " " + new FileInfo(Path.Combine(folder, package)).Length + "\n");
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Close makes the pending GetContextAsync throw, which ends the loop quietly.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // The unescaped URL path maps under Folder, so /planner/RELEASES reads
                // Folder/planner/RELEASES and the root maps to Folder itself.
                var path = Path.Combine(Folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(path))
                {
                    var content = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = content.Length;
                    // HEAD gets the length and a 200 with no body, which is enough for the
                    // connection and existence checks.
                    if (context.Request.HttpMethod != "HEAD")
                    {
                        context.Response.OutputStream.Write(content, 0, content.Length);
                    }
                }
                else if (!Directory.Exists(path))
                {
                    // An existing folder, such as the root the connection check asks for, falls
                    // through with an empty 200; any other missing path gets 404.
                    context.Response.StatusCode = 404;
                }
                // Every request is closed here, whichever branch it took, so no client is left
                // waiting on an open response.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
