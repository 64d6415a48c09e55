// Stand-in for the maker's Norbezo library (not served): unzips through SharpZipLib.
using ICSharpCode.SharpZipLib.Zip;

namespace Norbezo.Archive
{
    public static class GzipManager
    {
        public static void ExtractZipFile(string zipPath, string folder, string password)
        {
            new FastZip { Password = password }.ExtractZip(zipPath, folder, FastZip.Overwrite.Always, null, null, null, true);
        }
    }
}
