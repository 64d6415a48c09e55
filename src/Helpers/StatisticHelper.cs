/*
 * Writes one statistic as a "name;value" message at Info level through the NLog logger named
 * Statistics.
 */
using NLog;
using Norbezo.Statistics;

namespace Manager.Core.Helpers
{
    public static class StatisticHelper
    {
        private static readonly Logger StatisticsLogger = LogManager.GetLogger("Statistics");

        public static void WriteStatistic(StatisticsName name, string value)
        {
            StatisticsLogger.Info("{0};{1}", name, value);
        }
    }
}
