/*
 * Gives each test a fresh local UpdateServer, a clean machine and an in-memory NLog target that
 * collects what the Statistics logger writes. The constructor first removes leftovers, then makes
 * sure the Uninstall key exists, routes statistics to memory and points both the update URL and
 * the connection-check URL at the new server. The helpers build a new ManagerViewModel to pick an
 * item by name, drive an install through TouchCommand, and poll a condition for up to about 30
 * seconds. Dispose stops the server and cleans again. Tests run one at a time, as they share
 * static settings, folders and registry keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Manager.Core.Models;
using Manager.Core.ViewModels;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;
using Norbezo.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Manager.Core.Tests
{
    // What the tests of the jobs share: their own update server, the registry key that Windows always has,
    // the statistics written, and no app of the catalog installed before or after.
    public abstract class ManagerTests : IDisposable
    {
        protected const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        /// <summary>
        /// Where an app's downloaded data lands, as the install test checks and Clean removes.
        /// </summary>
        protected static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bellabex");

        protected readonly UpdateServer Server = new UpdateServer();
        /// <summary>
        /// The layout keeps only the message, so each entry reads "name;value" exactly as
        /// StatisticHelper formats it.
        /// </summary>
        protected readonly MemoryTarget Statistics = new MemoryTarget { Layout = "${message}" };

        protected ManagerTests()
        {
            Clean();
            // CreateSubKey also opens a key that already exists, so this is harmless when it is
            // there; the returned handle is released at once.
            Registry.CurrentUser.CreateSubKey(UninstallKey).Dispose();
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(Statistics, "Statistics");
            // Replacing the whole configuration drops the previous test's target, so
            // Statistics.Logs holds only this test's messages.
            LogManager.Configuration = config;
            // Both static URLs outlive a test, so each test points them at its own server before
            // any manager is built.
            ManagerViewModel.UpdateUrl = Common.InternetCheckUrl = Server.Url;
        }

        protected static SoftwareViewModel Start(string name)
        {
            // Each call builds a new manager, which rereads the catalog and resolves every item,
            // like a fresh start of the program; Single throws if the name is missing or repeated.
            return new ManagerViewModel().Softwares.Single(s => s.Name == name);
        }

        // Installs the app through its TouchCommand, then gives it as a new start of the program resolves it.
        protected static async Task<SoftwareViewModel> Install(string name)
        {
            var item = Start(name);
            item.TouchCommand.Execute(null);
            await Until(() => item.Status == EStatus.Installed);
            return await Resolved(name);
        }

        protected static async Task<SoftwareViewModel> Resolved(string name)
        {
            var item = Start(name);
            // Multi counts as unsettled too, so an app with declinations is waited on until it
            // reaches another status.
            await Until(() => item.Status != EStatus.NotInstalled && item.Status != EStatus.Multi);
            return item;
        }

        protected static async Task Until(Func<bool> condition)
        {
            // Polls every 100 ms at most 300 times, about 30 seconds, then asserts once more, so a
            // timeout fails the test instead of returning quietly.
            for (var i = 0; i < 300 && !condition(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            Server.Dispose();
            Clean();
        }

        private static void Clean()
        {
            foreach (var app in new[] { "planner", "notes", "studio" })
            {
                // DefaultDirectory ends in a separator, so plain concatenation gives the install
                // folder.
                foreach (var folder in new[] { ManagerViewModel.DefaultDirectory + app, Path.Combine(DataDirectory, app) })
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
                // The false argument makes a missing key no error, so cleaning an already clean
                // machine succeeds.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + "\\" + app, false);
            }
        }
    }
}
