using System;
using System.IO;
using System.Threading.Tasks;
using Manager.Core.Models;
using Manager.Core.Resources;
using Manager.Core.ViewModels;
using Microsoft.Win32;
using Xunit;

namespace Manager.Core.Tests
{
    public class SoftwareViewModelTests : ManagerTests
    {
        [Fact]
        public async Task TouchOnANotInstalledItemInstallsItsPackageAndData()
        {
            var package = UpdateServer.NewFolder();
            File.WriteAllText(Path.Combine(package, "Planner.exe"), "program");
            Server.Publish("Planner", "1.2.0", package);
            var data = UpdateServer.NewFolder();
            Directory.CreateDirectory(Path.Combine(data, "Planner"));
            File.WriteAllText(Path.Combine(data, "Planner", "settings.txt"), "data");
            UpdateServer.Zip(data, Path.Combine(Server.Folder, "Planner", "data.dym"));
            var planner = Start("Planner");

            planner.TouchCommand.Execute(null);

            await Until(() => planner.Status == EStatus.Installed && File.Exists(Path.Combine(DataDirectory, "Planner", "settings.txt")));
            var folder = ManagerViewModel.DefaultDirectory + "Planner";
            Assert.True(File.Exists(Path.Combine(folder, "app-1.2.0", "Planner.exe")));
            Assert.True(File.Exists(Path.Combine(folder, "AppStarter.exe")));
            Assert.True(File.Exists(Path.Combine(folder, "Planner.lnk")));
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey + "\\Planner"))
            {
                Assert.Equal(folder, key.GetValue("InstallLocation"));
                Assert.Equal("1.2.0", key.GetValue("DisplayVersion"));
            }
            Assert.Contains("AppInstalled;Planner", Statistics.Logs);
        }

        [Fact]
        public void InstallWithTheServerDownIsNotAvailable()
        {
            var planner = Start("Planner");
            Server.Dispose();

            planner.TouchCommand.Execute(null);

            Assert.Equal(EStatus.NotAvailable, planner.Status);
            Assert.Equal(LocalizableStrings.Error_Connexion, planner.ErrorMessage);
        }
    }
}
