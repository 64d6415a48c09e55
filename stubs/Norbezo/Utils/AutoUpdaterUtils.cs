// Stand-in for the maker's Norbezo library (not served): installs, checks and removes apps from a
// Squirrel-style releases folder served over HTTP. <updateUrl><packageId>/RELEASES lists the packages,
// a line "SHA1 <id>-<version>-full.nupkg size" each, the last one the newest; a .nupkg is a zip.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using Norbezo.Archive;
using Squirrel;

namespace Norbezo.Utils
{
    public static class AutoUpdaterUtils
    {
        private const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        public static void AutoUpdateDeclinationApp(string packageId, string appName, string root, string updateUrl, Action<int> progress, Action completed, ShortcutLocation shortcutLocation)
        {
            var appFolder = Path.Combine(root, appName);
            var packages = Directory.CreateDirectory(Path.Combine(appFolder, "packages")).FullName;
            string release;
            string package;
            using (var client = new WebClient())
            {
                release = LastLine(client.DownloadString(updateUrl + packageId + "/RELEASES"));
                var fields = release.Split(' ');
                var size = long.Parse(fields[2]);
                package = Path.Combine(packages, fields[1]);
                using (var source = client.OpenRead(updateUrl + packageId + "/" + fields[1]))
                using (var target = File.Create(package))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, read);
                        progress((int)(target.Length * 100 / size));
                    }
                }
            }
            File.WriteAllText(Path.Combine(packages, "RELEASES"), release);

            var version = VersionOf(release);
            GzipManager.ExtractZipFile(package, Path.Combine(root, packageId, "app-" + version), null);

            // The shortcut: a script that runs the starter of the app folder.
            var shortcut = Path.Combine(appFolder, appName + ".lnk");
            File.WriteAllText(shortcut, "#!/bin/sh\nexec mono \"$(dirname \"$0\")/AppStarter.exe\"\n");
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Process.Start("chmod", "+x \"" + Path.GetFullPath(shortcut) + "\"").WaitForExit();
            }

            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey + appName))
            {
                key.SetValue("InstallLocation", appFolder);
                key.SetValue("DisplayVersion", version.ToString());
            }
            completed();
        }

        public static async Task<bool> CheckUpdate(string packageId, string root, string updateUrl)
        {
            string newest;
            using (var client = new WebClient())
            {
                newest = LastLine(await client.DownloadStringTaskAsync(updateUrl + packageId + "/RELEASES"));
            }
            var installed = Path.Combine(root, packageId, "packages", "RELEASES");
            return !File.Exists(installed) || VersionOf(newest) > VersionOf(LastLine(File.ReadAllText(installed)));
        }

        public static void UninstallPackage(string name, string root, string updateUrl)
        {
            if (Directory.Exists(Path.Combine(root, name)))
            {
                Directory.Delete(Path.Combine(root, name), true);
            }
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + name, false);
        }

        private static string LastLine(string releases)
        {
            return releases.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Last();
        }

        private static Version VersionOf(string release)
        {
            var fileName = release.Split(' ')[1];
            var name = fileName.Substring(0, fileName.Length - "-full.nupkg".Length);
            return new Version(name.Substring(name.LastIndexOf('-') + 1));
        }
    }
}
