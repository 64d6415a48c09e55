// Stand-in for the maker's Norbezo library (not served): changes the UI language and tells who listens.
using System;
using System.Globalization;
using System.Threading;

namespace Norbezo.Localization
{
    public class LocaleChangedEventArgs : EventArgs
    {
    }

    public static class ResourceManagerService
    {
        public static event EventHandler<LocaleChangedEventArgs> LocaleChanged;

        public static void ChangeLocale(string culture)
        {
            CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            LocaleChanged?.Invoke(null, new LocaleChangedEventArgs());
        }
    }
}
