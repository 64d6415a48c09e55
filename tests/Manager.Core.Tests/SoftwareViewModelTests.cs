/*
 * Drives SoftwareViewModel through its commands against the local UpdateServer, then checks
 * folders, registry values, statuses, error messages and the statistics written. Installs,
 * updates, declination installs, starts and navigation are awaited with Until. Failures with the
 * server down are asserted right after Execute with no wait. Tests publish releases before calling
 * Start when an item must find them, because each start resolves every item.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Manager.Core.Models;
using Manager.Core.Resources;
using Manager.Core.ViewModels;
using Microsoft.CSharp;
using Microsoft.Win32;
using Norbezo.Localization;
using Xunit;

namespace Manager.Core.Tests
{
    public class SoftwareViewModelTests : ManagerTests
    {
        [Fact]
        public async Task TouchOnANotInstalledItemInstallsItsPackageAndData()
        {
            Server.Publish("planner", "1.2.0");
            var data = UpdateServer.NewFolder();
            Directory.CreateDirectory(Path.Combine(data, "planner"));
            File.WriteAllText(Path.Combine(data, "planner", "settings.txt"), "data");
            // The zip holds a planner folder, so extracting it into DataDirectory yields
            // DataDirectory/planner/settings.txt.
            UpdateServer.Zip(data, Path.Combine(Server.Folder, "planner", "data.dym"));
            var planner = Start("planner");

            planner.TouchCommand.Execute(null);

            // Both conditions are awaited together, so whichever of package and data arrives later
            // decides when the checks begin.
            await Until(() => planner.Status == EStatus.Installed && File.Exists(Path.Combine(DataDirectory, "planner", "settings.txt")));
            var folder = ManagerViewModel.DefaultDirectory + "planner";
            Assert.True(File.Exists(Path.Combine(folder, "app-1.2.0", "planner.exe")));
            // The starter and the shortcut sit in the app folder, beside the versioned app-1.2.0
            // folder.
            Assert.True(File.Exists(Path.Combine(folder, "AppStarter.exe")));
            Assert.True(File.Exists(Path.Combine(folder, "planner.lnk")));
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey + "\\planner"))
            {
                Assert.Equal(folder, key.GetValue("InstallLocation"));
                Assert.Equal("1.2.0", key.GetValue("DisplayVersion"));
            }
            // Logs hold whole messages, so the exact "name;value" text is matched.
            Assert.Contains("AppInstalled;planner", Statistics.Logs);
        }

        [Fact]
        public async Task FailedDataDownloadLeavesTheItemNotInstalled()
        {
            Server.Publish("planner", "1.2.0");
            var data = Path.Combine(Server.Folder, "planner", "data.dym");
            // The data file exists when the touch starts and is not a zip, so the install gets
            // past the package and can only fail on the data.
            File.WriteAllText(data, "data");
            var planner = Start("planner");
            // The data file is gone from the server once the package is in.
            planner.PropertyChanged += (sender, args) =>
            {
                // PropertyChanged fires for every property, so the handler checks the progress
                // itself; at 100 the package is fully downloaded and the data is then removed.
                if (planner.DownloadProgress == 100)
                {
                    File.Delete(data);
                }
            };

            planner.TouchCommand.Execute(null);

            await Until(() => planner.ErrorMessage != null);
            Assert.Equal(EStatus.NotInstalled, planner.Status);
            // Compared with the resource string, so the check holds in any UI culture.
            Assert.Equal(LocalizableStrings.Error_Exception, planner.ErrorMessage);
        }

        [Fact]
        public void InstallWithTheServerDownIsNotAvailable()
        {
            var planner = Start("planner");
            // The server goes down after the item was built, so only the requests made by the
            // touch meet a closed port.
            Server.Dispose();

            planner.TouchCommand.Execute(null);

            // No wait: the unavailable status and connection error are expected as soon as Execute
            // returns.
            Assert.Equal(EStatus.NotAvailable, planner.Status);
            Assert.Equal(LocalizableStrings.Error_Connexion, planner.ErrorMessage);
        }

        // Installs planner 1.0.0, then puts 1.1.0 on the server, and starts the program again.
        private async Task<SoftwareViewModel> UpdateAvailable()
        {
            Server.Publish("planner", "1.0.0");
            // Install resolves a new start, so Installed here means the installed release matched
            // the newest on the server.
            Assert.Equal(EStatus.Installed, (await Install("planner")).Status);
            // Publish appends, so the server's RELEASES now ends with 1.1.0 while the installed
            // packages/RELEASES still names 1.0.0.
            Server.Publish("planner", "1.1.0");
            return await Resolved("planner");
        }

        [Fact]
        public async Task ResolveComparesTheInstalledReleaseWithTheNewest()
        {
            Assert.Equal(EStatus.UpdateAvailable, (await UpdateAvailable()).Status);
        }

        [Fact]
        public async Task TouchOnAnUpdateAvailableItemInstallsTheNewest()
        {
            var planner = await UpdateAvailable();

            planner.TouchCommand.Execute(null);

            await Until(() => planner.Status == EStatus.Installed);
            // The new version gets its own app-1.1.0 folder next to the old one.
            Assert.True(Directory.Exists(ManagerViewModel.DefaultDirectory + "planner/app-1.1.0"));
            // A new start must now find the installed release equal to the newest.
            Assert.Equal(EStatus.Installed, (await Resolved("planner")).Status);
            Assert.Contains("AppUpdated;planner", Statistics.Logs);
        }

        [Fact]
        public async Task UpdateWithTheServerDownStaysInstalled()
        {
            var planner = await UpdateAvailable();
            // With the server gone the touch cannot fetch 1.1.0, and the item must stay Installed
            // rather than turn NotAvailable.
            Server.Dispose();

            planner.TouchCommand.Execute(null);

            Assert.Equal(EStatus.Installed, planner.Status);
        }

        [Fact]
        public async Task TouchOnAMultiItemTogglesItsResolvedDeclinations()
        {
            var studio = Start("studio");
            // A declination is marked unavailable first, so reaching NotInstalled shows that
            // opening the list resolves its declinations again.
            studio.Declinations[0].Status = EStatus.NotAvailable;

            studio.TouchCommand.Execute(null);

            Assert.True(studio.HasDeclinations);
            await Until(() => studio.Declinations.All(d => d.Status == EStatus.NotInstalled));
            // A second touch closes the list again.
            studio.TouchCommand.Execute(null);
            Assert.False(studio.HasDeclinations);
        }

        [Fact]
        public async Task DeclinationInstallsUnderItsMainApp()
        {
            // Publish keeps only the last path part for file names, so the server gets folder
            // studio/pro holding pro-2.0.0-full.nupkg.
            Server.Publish("studio/pro", "2.0.0");
            var studio = Start("studio");
            studio.TouchCommand.Execute(null);
            var pro = studio.Declinations.Single(d => d.Name == "pro");

            // The parameter names the main app, which decides the folder the declination installs
            // under.
            pro.TouchCommand.Execute("studio");

            await Until(() => pro.Status == EStatus.Installed);
            var folder = ManagerViewModel.DefaultDirectory + "studio/pro/";
            Assert.True(File.Exists(folder + "app-2.0.0/pro.exe"));
            Assert.True(File.Exists(folder + "packages/RELEASES"));
            // The main app gets no packages folder of its own; the release record lives under
            // studio/pro.
            Assert.False(Directory.Exists(ManagerViewModel.DefaultDirectory + "studio/packages"));

            // Each resolve of the main app names it after its installed declination, once.
            studio = await Resolved("studio");
            studio.ResolveIsInstalled();
            Assert.Equal(EStatus.Installed, studio.Status);
            // The name joins the main app's name with the declination's name capitalised, here
            // studio and pro.
            Assert.Equal("studio Pro", studio.DisplayName);
            Assert.Equal(studio.Declinations.Single(d => d.Name == "pro").Icon, studio.Icon);
        }

        [Fact]
        public async Task TouchOnAnInstalledItemStartsItsProgram()
        {
            var started = Path.Combine(Server.Folder, "started");
            var program = Path.Combine(UpdateServer.NewFolder(), "Program.exe");
            // Compiles a tiny executable that only creates the started file, so the test can see
            // that the installed program really ran.
            new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = program },
                "static class Program { static void Main() { System.IO.File.WriteAllText(@\"" + started + "\", \"\"); } }");
            // The compiled program is packed as planner.exe, so starting the installed app runs
            // it.
            Server.Publish("planner", "1.0.0", program);
            var planner = await Install("planner");

            planner.TouchCommand.Execute(null);

            // The file sits in the server's folder, a path known to both the test and the compiled
            // program.
            await Until(() => File.Exists(started));
            Assert.Contains("AppStarted;planner", Statistics.Logs);
        }

        [Fact]
        public async Task RequestNavigateHandsTheUrlToTheSystem()
        {
            // Mono hands a URL to no browser here: a local program stands for the web page, and records that it was opened.
            var opened = Path.Combine(Server.Folder, "opened");
            var page = Path.Combine(UpdateServer.NewFolder(), "page");
            // The script only touches the opened file, so its path serves as the address the item
            // hands to the system.
            File.WriteAllText(page, "#!/bin/sh\ntouch " + opened + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + page).WaitForExit();
            var planner = Start("planner");
            planner.MoreInfoUrl = page;

            planner.RequestNavigateCommand.Execute(null);

            await Until(() => File.Exists(opened));
            // The statistic value joins the item name and the URL with @.
            Assert.Contains("WebSiteRequested;planner@" + page, Statistics.Logs);
        }

        [Fact]
        public void ErrorFollowsTheLocale()
        {
            var planner = Start("planner");
            // No release of planner is published here, so the touch fails with the generic error,
            // first read in English.
            ResourceManagerService.ChangeLocale("en");
            planner.TouchCommand.Execute(null);
            Assert.Equal("An error occurred. Please try again.", planner.ErrorMessage);
            Assert.Equal(EStatus.NotInstalled, planner.Status);

            try
            {
                ResourceManagerService.ChangeLocale("fr");
                // ErrorMessage is read again after the change, so it must follow the current
                // locale rather than keep the text it had when set.
                Assert.Equal("Une erreur est survenue. Veuillez réessayer.", planner.ErrorMessage);
            }
            finally
            {
                // English is restored even if the French check fails, since the culture set here
                // outlasts the test.
                ResourceManagerService.ChangeLocale("en");
            }
        }

        [Fact]
        public async Task RetryAfterAFailedInstallClearsTheError()
        {
            var planner = Start("planner");
            Server.Dispose();
            planner.TouchCommand.Execute(null);
            using (var server = new UpdateServer())
            {
                server.Publish("planner", "1.0.0");
                // The static URLs are redirected to the new server, and Connected is set and the
                // item re-resolved by hand, because no new manager is built for the retry.
                ManagerViewModel.UpdateUrl = Norbezo.Utils.Common.InternetCheckUrl = server.Url;
                ManagerViewModel.Connected = true;
                planner.ResolveIsInstalled();

                planner.TouchCommand.Execute(null);

                await Until(() => planner.Status == EStatus.Installed);
            }
            // A successful retry must also clear the connection error left by the first touch.
            Assert.Null(planner.ErrorMessage);
        }
    }
}
