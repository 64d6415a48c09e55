/*
 * Builds the manager's list of apps. Construction registers the new object as the shared Instance
 * and sets Connected from Common.CheckInternetConnection(10). It then reads the Softwares.xml
 * catalog from the program's folder and wraps each entry, declinations included, in a
 * SoftwareViewModel. Only after the whole list exists does it ask each item to resolve whether it
 * is installed. UpdateUrl, DefaultDirectory and Connected are static and settable, so they are
 * shared by every instance and can be redirected before one is built.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using Norbezo.Utils;
using Norbezo.ViewModels;
using Manager.Core.Models;
using Prism.Commands;

namespace Manager.Core.ViewModels
{
    public class ManagerViewModel : BaseViewModel
    {
        public static string UpdateUrl { get; set; } = ConfigurationManager.AppSettings["UpdateUrl"];
        /// <summary>
        /// Ends in a backslash, so callers append an app name directly, as in DefaultDirectory +
        /// "planner".
        /// </summary>
        public static string DefaultDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Bellabex\\";
        public static bool Connected { get; set; }
        public static ManagerViewModel Instance { get; set; }

        public List<SoftwareViewModel> Softwares { get; set; }

        public ICommand MinimizeCommand { get; set; }

        public ManagerViewModel()
        {
            Instance = this;
            Connected = Common.CheckInternetConnection(10);
            MinimizeCommand = new DelegateCommand(() => Application.Current.MainWindow.WindowState = WindowState.Minimized);

            // The catalog is read from the program's own folder, not the working directory; a
            // missing file makes File.OpenRead, and so the constructor, throw.
            using (var stream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Softwares.xml")))
            {
                var catalog = (List<SoftwareDataModel>)new XmlSerializer(typeof(List<SoftwareDataModel>)).Deserialize(stream);
                Softwares = catalog.Select(s => new SoftwareViewModel(WithoutEmptyDeclinations(s))).ToList();
            }
            foreach (var software in Softwares)
            {
                software.ResolveIsInstalled();
            }
        }

        // XmlSerializer gives an entry without declinations an empty list, where SoftwareViewModel expects none.
        private static SoftwareDataModel WithoutEmptyDeclinations(SoftwareDataModel entry)
        {
            // Recurses into each declination, so empty lists become null at every depth; the entry
            // is changed in place and returned so the method can serve Select.
            entry.Declinations = entry.Declinations.Count == 0 ? null : entry.Declinations.Select(WithoutEmptyDeclinations).ToList();
            return entry;
        }
    }
}
