/*
 * Presents one installable application, or one declination of it, to the WPF view and drives its
 * install, update, launch and uninstall. Declinations are child instances built from the data
 * model, each pointing back through Parent, and several methods write status, progress, icon and
 * display name onto that parent. ResolveIsInstalled derives Status from the current user's
 * Uninstall registry entries and an update check. InstallOrUpdate and OnUninstall schedule it one
 * second after they finish, so the shown state is read back from the system rather than assumed.
 * OnTouch, bound through TouchCommand, picks the action from the current Status, and error text is
 * kept as a resource key so it can be looked up again when the locale changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Norbezo.Archive;
using Norbezo.Extensions;
using Norbezo.Localization;
using Norbezo.Statistics;
using Norbezo.UiElements;
using Norbezo.Utils;
using Norbezo.ViewModels;
using Manager.Core.Helpers;
using Manager.Core.Models;
using Manager.Core.Resources;
using Microsoft.Win32;
using NLog;
using Prism.Commands;

namespace Manager.Core.ViewModels
{
    /// <summary>
    /// Shows the application name when the object is inspected in the debugger.
    /// </summary>
    [DebuggerDisplay("{_name}")]

    public class SoftwareViewModel : BaseViewModel
    {
        private string _icon;
        private string _description;
        private string _name;
        private string _installPath;
        private string _version;
        /// <summary>
        /// Current state; OnTouch chooses install, expand or launch from it, and InstallOrUpdate
        /// restores it on failure.
        /// </summary>
        private EStatus _status;
        private string _moreInfoUrl;
        private List<SoftwareViewModel> _declinations;
        private int _downloadProgress;
        private string _errorMessage;
        /// <summary>
        /// Resource key last given to ErrorMessage, kept so the text can be looked up again in a
        /// new locale.
        /// </summary>
        private string _errorType;
        private bool _toolIsExpanded;
        private bool _hasDeclinations;
        private string _displayName;
        /// <summary>
        /// Set only on declinations; null for top-level entries.
        /// </summary>
        private SoftwareViewModel _parent;
        /// <summary>
        /// Icon given to the constructor, restored whenever no declination is installed, because
        /// ResolveIsInstalled replaces Icon with the installed declination's icon.
        /// </summary>
        private string _mainIcon;

        /// <summary>
        /// Null for an entry without variants; when set, the entry acts as a parent whose Status is
        /// Multi until one declination is found installed.
        /// </summary>
        public List<SoftwareViewModel> Declinations
        {
            get { return _declinations; }
            set
            {
                _declinations = value;
                OnPropertyChanged("Declinations");
            }
        }


        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                _displayName = value;
                OnPropertyChanged("DisplayName");
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        public string Icon
        {
            get { return _icon; }
            set
            {
                _icon = value;
                OnPropertyChanged("Icon");
            }
        }

        public string InstallPath
        {
            get { return _installPath; }
            set
            {
                _installPath = value;
                OnPropertyChanged("InstallPath");
            }
        }

        public string Version
        {
            get { return _version; }
            set
            {
                _version = value;
                OnPropertyChanged("Version");
            }
        }

        public string MoreInfoUrl
        {
            get { return _moreInfoUrl; }
            set
            {
                _moreInfoUrl = value;
                OnPropertyChanged("MoreInfoUrl");
            }
        }

        public EStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                OnPropertyChanged("Status");
            }
        }

        /// <summary>
        /// Percent from 0 to 100 for the view; during an install that also fetches a data archive,
        /// the package phase fills 0–50 and the archive 50–100.
        /// </summary>
        public int DownloadProgress
        {
            get { return _downloadProgress; }
            set
            {
                _downloadProgress = value;
                OnPropertyChanged("DownloadProgress");
            }
        }

        /// <summary>
        /// Takes the name of a LocalizableStrings property, not display text, and stores the
        /// localized text found by reflection; the key must name such a property. Example:
        /// "Error_Connexion" yields that resource's text in the current language. Null clears both
        /// the text and the key.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                _errorMessage = value == null ? null : typeof(LocalizableStrings).GetProperty(value).GetValue(this, null).ToString();
                _errorType = value;
                OnPropertyChanged("ErrorMessage");
            }
        }

        public bool ToolIsExpanded
        {
            get { return _toolIsExpanded; }
            set
            {
                _toolIsExpanded = value;
                OnPropertyChanged("ToolIsExpanded");
            }
        }

        /// <summary>
        /// Toggled by OnTouch to show or hide the declination list of a Multi entry, and set false
        /// on the parent when a declination starts or finishes installing.
        /// </summary>
        public bool HasDeclinations
        {
            get { return _hasDeclinations; }
            set
            {
                _hasDeclinations = value;
                OnPropertyChanged("HasDeclinations");
            }
        }

        public ICommand TouchCommand { get; set; }
        public ICommand RequestNavigateCommand { get; set; }
        public ICommand UninstallCommand { get; set; }
        public ICommand SubscribeLicenseCommand { get; set; }
        public ICommand ToolCommand { get; set; }

        public SoftwareViewModel Parent
        {
            get { return _parent; }
            set
            {
                _parent = value;
                OnPropertyChanged("Parent");
            }
        }

        /// <summary>
        /// Builds the entry and, recursively, one child per declination, each with Parent set to
        /// this instance. DisplayName falls back to name when displayName is null.
        /// </summary>
        public SoftwareViewModel(string name, string descr, string url, string iconPath, List<SoftwareDataModel> declinations, string displayName)
        {
            Name = name;
            Description = descr;
            MoreInfoUrl = url;
            DisplayName = name;

            if (displayName != null)
            {
                DisplayName = displayName;
            }

            if (declinations != null)
            {
                // Each child goes through the SoftwareDataModel constructor, so declinations
                // nested deeper are built the same way.
                Declinations = new List<SoftwareViewModel>(declinations.Select(d => new SoftwareViewModel(d) { Parent = this }));
            }
            Icon = iconPath;
            _mainIcon = iconPath;

            TouchCommand = new DelegateCommand<string>(OnTouch);
            RequestNavigateCommand = new DelegateCommand(OnRequestNavigate);
            // Both commands ask with the same message and delete the application data.
            UninstallCommand = new DelegateCommand(() => OnUninstall(LocalizableStrings.MessageBox_Suppr));
            ToolCommand = new DelegateCommand(() => OnUninstall(LocalizableStrings.MessageBox_Suppr, true));

            // Static event subscription, so ErrorMessage is re-localized on every locale change.
            ResourceManagerService.LocaleChanged += ResourceManagerServiceOnLocaleChanged;
        }

        public SoftwareViewModel(SoftwareDataModel app)
            : this(app.Name, app.Description, app.Url, app.Icon, app.Declinations, app.DisplayName)
        {

        }

        /// <summary>
        /// Does nothing for entries that are not installed; otherwise asks for confirmation,
        /// removes the package from the parent folder of InstallPath and, when deleteData is true,
        /// deletes the app's two folders under CommonApplicationData.
        /// </summary>
        public void OnUninstall(string message, bool deleteData = true)
        {
            if (Status == EStatus.NotInstalled)
            {
                return;
            }
            if (DymMessageBox.Show(message, LocalizableStrings.MessageBox_Title, MessageBoxButton.YesNo)
                        == MessageBoxResult.Yes)
            {
                StatisticHelper.WriteStatistic(StatisticsName.AppUninstalled, Name);
                // InstallPath holds the registry InstallLocation; its parent directory is passed
                // as the root for the uninstall.
                AutoUpdaterUtils.UninstallPackage(Name, Path.GetDirectoryName(InstallPath), ManagerViewModel.UpdateUrl);
                if (deleteData)
                {
                    // Any deletion error is ignored here and for the second folder, so the status
                    // refresh below still runs.
                    if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Bellabex\\" + Name))
                    {
                        try
                        {
                            Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Bellabex\\" + Name, true);
                        }
                        catch (Exception)
                        {

                        }
                    }
                    if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Bellabex\\Launcher\\" + Name))
                    {
                        try
                        {
                            Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Bellabex\\Launcher\\" + Name, true);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                // Status is recomputed from the registry after a one-second delay on a pool thread
                // rather than set here.
                Task.Delay(1000).ContinueWith(task =>
                {
                    ResolveIsInstalled();
                });
                ToolIsExpanded = false;
            }
        }

        /// <summary>
        /// Records the visit, then opens MoreInfoUrl with the shell's default handler.
        /// </summary>
        private void OnRequestNavigate()
        {
            StatisticHelper.WriteStatistic(StatisticsName.WebSiteRequested, Name + "@" + MoreInfoUrl);
            System.Diagnostics.Process.Start(MoreInfoUrl);
        }

		/// <summary>
		/// Dispatches on Status: install or update, expand a Multi entry, or launch the installed
		/// app. Any earlier error is cleared first.
		/// </summary>
		private void OnTouch(string mainApp)
		{
			ErrorMessage = null;
			switch (Status)
			{
				case EStatus.NotInstalled:
				case EStatus.UpdateAvailable:
					// Empty mainApp means this entry is itself the package; otherwise mainApp is
					// the parent package and Name the declination. Example: mainApp "Suite" on an
					// entry named "Pro" calls InstallOrUpdate("Suite", "Pro").
					if (mainApp.IsNullOrEmpty())
					{
						InstallOrUpdate(Name, Name);
					}
					else
					{
						InstallOrUpdate(mainApp, Name);
					}
					break;
                case EStatus.Multi:
					// Declination states are refreshed only when the list is being opened, not
					// when it closes.
					if (!HasDeclinations)
					{
						foreach (var s in Declinations)
						{
							s.ResolveIsInstalled();
						}
					}
					HasDeclinations = !HasDeclinations;
					break;
				case EStatus.Installed:
					// Launches the first .lnk file found in InstallPath and minimizes the manager;
					// a launch error is ignored, and the method returns before ToolIsExpanded is
					// reset.
					if (Directory.Exists(InstallPath))
					{
						foreach (var file in Directory.GetFiles(InstallPath))
						{
							if (Path.GetExtension(file) == ".lnk")
							{
								StatisticHelper.WriteStatistic(StatisticsName.AppStarted, Name);
								try
								{
									System.Diagnostics.Process.Start(file);

									ManagerViewModel.Instance.MinimizeCommand.Execute(null);
								}
								catch (Exception)
								{
								}
								return;
							}
						}
					}
					else
					{
						// Status says Installed but the folder is gone: offer to remove the
						// registration while keeping the app data (deleteData false).
						OnUninstall(LocalizableStrings.MessageBox_BadSuppr, false);
					}
					break;
			}
			ToolIsExpanded = false;
		}

        /// <summary>
        /// Re-applies the stored key so ErrorMessage is looked up in the new language.
        /// </summary>
        private void ResourceManagerServiceOnLocaleChanged(object sender, LocaleChangedEventArgs e)
        {
            ErrorMessage = _errorType;
        }

        /// <summary>
        /// Installs or updates mainAppName, or its declinationName variant, reporting progress and
        /// status on this entry and on Parent. Offline, a fresh install becomes NotAvailable with a
        /// connection error and a pending update reverts to Installed.
        /// </summary>
        public void InstallOrUpdate(string mainAppName, string declinationName)
        {
            // The result is stored in the shared static ManagerViewModel.Connected, which
            // ResolveIsInstalled also reads.
            ManagerViewModel.Connected = Common.CheckInternetConnection(10);
            if (!ManagerViewModel.Connected)
            {
                if (Status == EStatus.NotInstalled)
                {
                    Status = EStatus.NotAvailable;
                    ErrorMessage = "Error_Connexion";
                }
                if (Status == EStatus.UpdateAvailable)
                {
                    Status = EStatus.Installed;
                }
                return;
            }

            // Both statuses are captured before anything changes, so resetStatus can restore them
            // after a failure.
            var status = Status;
            var parentStatus = Parent != null ? Parent.Status : status;
            Action resetStatus = () =>
            {
                Status = status;
                if (Parent != null)
                {
                    Parent.Status = parentStatus;
                }
            };
            try
            {
                // A data archive is fetched only on a first install, and only if data.dym exists
                // on the update server.
                var dataNeeded = false;
                if (Status == EStatus.NotInstalled)
                {
                    StatisticHelper.WriteStatistic(StatisticsName.AppInstalled, mainAppName);
                    dataNeeded = Common.FileExistOnUrl(ManagerViewModel.UpdateUrl + mainAppName + "/data.dym");
                }
                else
                {
                    StatisticHelper.WriteStatistic(StatisticsName.AppUpdated, mainAppName);
                }
                Status = EStatus.Downloading;

                // Package id forms: a plain app uses mainAppName; a declination uses "Main/Decl";
                // a parent with declinations uses its Name and the first declination marked
                // Installed.
                var packageId = mainAppName;
                if (Parent != null)
                {
                    packageId = mainAppName + "/" + declinationName;
                    Parent.Status = EStatus.Downloading;
                    Parent.HasDeclinations = false;
                }
                else if (Declinations != null)
                {

                    packageId = Name + "/" + Declinations.FirstOrDefault(d => d.Status == EStatus.Installed).Name;
                }

                // Progress callback: with an archive still to fetch, the package covers the first
                // half, so i = 80 shows 40; a declination reports on its parent's bar.
                AutoUpdaterUtils.AutoUpdateDeclinationApp(packageId, mainAppName, ManagerViewModel.DefaultDirectory, ManagerViewModel.UpdateUrl, i =>
                {
                    if (Parent != null)
                    {
                        Parent.DownloadProgress = dataNeeded ? i / 2 : i;
                    }
                    else
                    {
                        DownloadProgress = dataNeeded ? i / 2 : i;
                    }
                }, () =>
                {
                    // Completion step. For declination packages, the downloaded packages folder is
                    // moved from the main app's folder to the package id's folder, after removing
                    // any copy already there, because Directory.Move fails when the target exists.
                    if (Parent != null || Declinations != null)
                    {
                        if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Bellabex\\" + packageId + "\\packages"))
                        {
                            Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Bellabex\\" + packageId + "\\packages", true);
                        }
                        Directory.Move(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Bellabex\\" + mainAppName + "\\packages", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Bellabex\\" + packageId + "\\packages");
                    }

                    // Copies AppStarter.exe from the current working directory into the app
                    // folder, overwriting any older copy.
                    var starterPath = ManagerViewModel.DefaultDirectory + mainAppName + "\\AppStarter.exe";
                    File.Copy("AppStarter.exe", starterPath, true);
                    // When an archive follows, this value is replaced by the archive progress,
                    // which starts at 50.
                    DownloadProgress = 100;

                    if (dataNeeded)
                    {
                        using (var webClient = new System.Net.WebClient())
                        {
                            webClient.DownloadProgressChanged += (sender, args) =>
                            {
                                // Archive phase maps onto 50–100: 60% downloaded shows 80.
                                DownloadProgress = 50 + args.ProgressPercentage / 2;
                            };
                            webClient.DownloadFileCompleted += (sender, args) =>
                            {
                                // A failed or cancelled archive download restores the statuses
                                // captured before the install.
                                if (args.Error != null || args.Cancelled)
                                {
                                    resetStatus();
                                    ErrorMessage = "Error_Exception";
                                    return;
                                }
                                // Unpacks the archive from the temp folder into the common
                                // application-data folder whose per-app subfolders OnUninstall
                                // deletes.
                                GzipManager.ExtractZipFile(Path.Combine(Path.GetTempPath(), mainAppName) + "\\data.dym", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Bellabex\\", null);
                                DownloadProgress = 0;
                                Status = EStatus.Installed;
                                // After one second the registry is read again; the parent is then
                                // updated through the UI dispatcher, since this continuation runs
                                // on a pool thread.
                                Task.Delay(1000).ContinueWith(task =>
                                {
                                    ResolveIsInstalled();

                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (Parent != null)
                                        {
                                            Parent.HasDeclinations = false;
                                            Parent.ResolveIsInstalled();
                                            Parent.DownloadProgress = 0;
                                            Parent.Status = EStatus.Installed;
                                        }
                                    });
                                });
                            };
                            // Per-app temp folder that receives data.dym.
                            if (!Directory.Exists(Path.Combine(Path.GetTempPath(), mainAppName)))
                            {
                                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), mainAppName));
                            }

                            // Starts the download; completion and errors are handled by the
                            // DownloadFileCompleted handler above.
                            webClient.DownloadFileAsync(new Uri(ManagerViewModel.UpdateUrl + mainAppName + "/data.dym"), Path.Combine(Path.GetTempPath(), mainAppName) + "\\data.dym");
                        }
                    }
                    else
                    {
                        // No archive needed: finish the same way as after extraction.
                        DownloadProgress = 0;
                        Status = EStatus.Installed;
                        Task.Delay(1000).ContinueWith(task =>
                        {
                            ResolveIsInstalled();
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (Parent != null)
                                {
                                    Parent.HasDeclinations = false;
                                    Parent.ResolveIsInstalled();
                                    Parent.DownloadProgress = 0;
                                    Parent.Status = EStatus.Installed;
                                }
                            });
                        });
                    }
                }, Squirrel.ShortcutLocation.StartMenu);
            }
            catch (UnauthorizedAccessException)
            {
                // Failures raised while the update is being started restore the captured statuses;
                // permission errors get their own message.
                resetStatus();
                ErrorMessage = "Error_UnauthorizedAccess";
            }
            catch (Exception)
            {
                resetStatus();
                ErrorMessage = "Error_Exception";
            }
        }

        /// <summary>
        /// Derives Status, InstallPath, Version, Icon and DisplayName from the current user's
        /// Uninstall registry key, then asks the update server whether a newer package exists.
        /// Being async void, callers cannot await it, so every exception is caught and logged here.
        /// </summary>
        public async void ResolveIsInstalled()
        {
            try
            {
                // A download in progress is left alone so this refresh does not overwrite
                // Downloading.
                if (Status == EStatus.Downloading)
                {
                    return;
                }
                const string uninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                using (var key = Registry.CurrentUser.OpenSubKey(uninstallKey))
                {
                    if (key == null)
                    {
                        return;
                    }
                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        // Declinations share the parent's registration, so they are matched by the
                        // parent's name; a subkey matches when its name contains that name, and
                        // the first match decides.
                        var appName = Name;
                        if (Parent != null)
                        {
                            appName = Parent.Name;
                        }
                        if (subKeyName.Contains(appName))
                        {
                            using (var subkey = key.OpenSubKey(subKeyName))
                            {
                                if (Declinations != null)
                                {
                                    var isInstalled = false;
                                    foreach (var d in Declinations)
                                    {
                                        // A declination counts as installed when InstallLocation
                                        // has a subfolder whose name ends with the declination's
                                        // Name; the parent then takes its icon and shows "Name
                                        // DisplayName", e.g. "Suite Pro".
                                        if (Directory.GetDirectories(subkey.GetValue("InstallLocation").ToString()).FirstOrDefault(f => f.EndsWith(d.Name)) != null)
                                        {
                                            Status = EStatus.Installed;
                                            d.Status = EStatus.Installed;
                                            isInstalled = true;

                                            Icon = d.Icon;

                                            DisplayName = Name + " " + d.DisplayName;
                                        }
                                        else
                                        {
                                            d.Status = EStatus.NotInstalled;
                                        }

                                        if (!isInstalled)
                                        {
                                            Status = EStatus.Multi;
                                            Icon = _mainIcon;
                                        }
                                    }
                                }

                                InstallPath = subkey.GetValue("InstallLocation").ToString();
                                Version = subkey.GetValue("DisplayVersion").ToString();

                                // Offline, a registered app is shown as Installed without an
                                // update check.
                                if (ManagerViewModel.Connected)
                                {
                                    var packageId = Name;
                                    if (Parent != null)
                                    {
                                        packageId = Parent.Name + "/" + Name;
                                        Parent.InstallPath = InstallPath;
                                        Parent.Version = subkey.GetValue("DisplayVersion").ToString();
                                        Parent.Icon = Icon;

                                        Parent.DisplayName = Parent.Name + " " + DisplayName;
                                    }

                                    if (Declinations != null)
                                    {
                                        var installed = Declinations.FirstOrDefault(d => d.Status == EStatus.Installed);
                                        // A parent with no installed declination stops here,
                                        // keeping the Multi status set above.
                                        if (installed == null)
                                        {
                                            return;
                                        }
                                        packageId = Name + "/" + installed.Name;
                                        Icon = installed.Icon;
                                    }

                                    // The check uses the same package id form as InstallOrUpdate
                                    // and the parent folder of InstallPath.
                                    var isNeedUpdate = await AutoUpdaterUtils.CheckUpdate(packageId, Path.GetDirectoryName(InstallPath), ManagerViewModel.UpdateUrl);
                                    Status = isNeedUpdate ? EStatus.UpdateAvailable : EStatus.Installed;
                                }
                                else
                                {
                                    Status = EStatus.Installed;
                                }
                                return;
                            }
                        }
                    }
                    // No matching registry entry: online, plain apps become NotInstalled and
                    // parents revert to Multi with their own icon and name; offline, NotAvailable
                    // with a connection error.
                    if (ManagerViewModel.Connected)
                    {
                        if (Declinations == null)
                        {
                            Status = EStatus.NotInstalled;
                        }
                        else
                        {
                            Status = EStatus.Multi;
                            Icon = _mainIcon;
                            DisplayName = Name;
                        }
                    }
                    else
                    {
                        Status = EStatus.NotAvailable;
                        ErrorMessage = "Error_Connexion";
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // Both handlers show the generic message; InvalidOperationException is logged as a
                // warning, anything else as an error.
                ErrorMessage = "Error_Exception";
                LogManager.GetCurrentClassLogger().Warn(ex);
            }
            catch (Exception e)
            {
                ErrorMessage = "Error_Exception";
                LogManager.GetCurrentClassLogger().Error(e);
            }
        }
    }
}
