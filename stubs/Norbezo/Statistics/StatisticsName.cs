// Stand-in for the maker's Norbezo library (not served): the names of the statistics the Manager writes.
namespace Norbezo.Statistics
{
    public enum StatisticsName
    {
        AppInstalled,
        AppUpdated,
        AppUninstalled,
        AppStarted,
        WebSiteRequested
    }
}
