// Stand-in for the maker's starter: started from an app's folder, it starts the newest installed
// version of the app, the first .exe of the highest app-<version> folder below it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AppStarter
{
    public static class Program
    {
        public static void Main()
        {
            var newest = Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory, "app-*", SearchOption.AllDirectories)
                .OrderByDescending(d => new Version(Path.GetFileName(d).Substring("app-".Length)))
                .First();
            Process.Start(Directory.GetFiles(newest, "*.exe", SearchOption.AllDirectories).First());
        }
    }
}
