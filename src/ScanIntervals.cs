/*
 * Tracks the time span of each access-point locale. Whenever scanning moves from one locale to
 * another, it records the departed locale's span in a power-of-two histogram. The static
 * currLocale connects successive StoreTime calls across all locales, and StoreFinalInterval
 * records the last one.
 */
using System;
using System.Collections.Generic;

namespace Analyzer
{
    public class WifiApLocale {
        public string name;
        private static int lastInstance = 0;
        public static WifiApLocale currLocale;

        /// <summary>
        /// Starting at the extremes lets the first StoreTime set both ends.
        /// </summary>
        public DateTime intervalStart = DateTime.MaxValue;
        public DateTime intervalEnd = DateTime.MinValue;
        public string visit;
        public SortedDictionary<double, int> localeTimeDict = new SortedDictionary<double, int>();

        public WifiApLocale()
        {
            name = "Locale" + lastInstance;
            lastInstance++;
        }

        public void MergeLocale(WifiApLocale otherLocale)
        {
            // Widens this interval to cover the other locale's interval and adds that locale's
            // span counts into this histogram.
            if (intervalStart.CompareTo(otherLocale.intervalStart) >= 0)
                intervalStart = otherLocale.intervalStart;
            if (intervalEnd.CompareTo(otherLocale.intervalEnd) <= 0)
                intervalEnd = otherLocale.intervalEnd;

            foreach (KeyValuePair<double, int> kvp in otherLocale.localeTimeDict)
            {
                if (!localeTimeDict.ContainsKey(kvp.Key))
                    localeTimeDict.Add(kvp.Key, kvp.Value);
                else
                    localeTimeDict[kvp.Key] += kvp.Value;
            }
        }

        public void StoreTime(DateTime time)
        {
            if (time < intervalStart) intervalStart = time;
            if (time > intervalEnd)   intervalEnd = time;

            // Only a change of locale records anything; repeated times for the same locale just
            // widen its interval. The recorded span runs from the locale's first time to its
            // latest, not only over the latest visit.
            if ((currLocale != null) && (this != currLocale))
            {
                WifiApLocale l = currLocale;
                TimeSpan span = l.intervalEnd - l.intervalStart;
                double total = span.TotalSeconds;
                double binBase = 0;
                // Picks the first power of two above the span: 5 seconds tries 1, 2 and 4, then
                // stops at 8, and a zero span gives 1. The loop caps the bin at 2^38.
                for (int iBin = 1; iBin < 40; iBin++)
                {
                    binBase = (binBase < 1) ? 1 : (binBase + binBase);
                    if (total < binBase) break;
                }

                if (!l.localeTimeDict.ContainsKey(binBase))
                {
                    l.localeTimeDict.Add(binBase, 0);
                }
                l.localeTimeDict[binBase]++;
            }
            currLocale = this;
        }

        public void StoreFinalInterval()
        {
            // Records the current locale once more and leaves currLocale set.
            if (currLocale != null)
            {
                WifiApLocale l = currLocale;
                TimeSpan span = l.intervalEnd - l.intervalStart;
                double total = span.TotalSeconds;
                double binBase = 0;
                for (int iBin = 1; iBin < 40; iBin++)
                {
                    binBase = (binBase < 1) ? 1 : (binBase + binBase);
                    if (total < binBase) break;
                }

                if (!l.localeTimeDict.ContainsKey(binBase))
                {
                    l.localeTimeDict.Add(binBase, 0);
                }
                l.localeTimeDict[binBase]++;
            }
        }
    }
    public class WifiApLocaleTable : WifiTable
    {
        /// <summary>
        /// The ApScanName keys order the table by name.
        /// </summary>
        public SortedDictionary<ApScanName, WifiApLocale> apLocales = new SortedDictionary<ApScanName, WifiApLocale>();
        private ApScanName newApScanName = new ApScanName();
        private IntervalExtender extr = new IntervalExtender();
        public WifiApLocaleTable() { }
    }
}
