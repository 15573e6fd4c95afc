/*
 * Keeps one ApData record per hashed BSSID in apDict and feeds it three kinds of input:
 * connected-link samples, scan results, and entries read back from a saved access-point file. Each
 * input first maps the BSSID through ApHash and then finds or creates the record, so one BSSID
 * always lands on one sorted-dictionary entry. The scan and restore paths also chain records into
 * locale rings through anotherApInLocale. They carry a running "current" record from one call to
 * the next, so access points seen together share a locale. Signal and channel readings are binned
 * per timestamp into the record's rssDict and chanDict.
 */
namespace Analyzer
{
    using System;
    using System.Collections.Generic;

    public class ApRegistry : WifiTable
    {
        /// <summary>
        /// Supplies the platform conversions of raw signal and channel values before they are
        /// binned.
        /// </summary>
        private Platformisms platform;

        // Scan OSInfo
        private bool matchSecurityEnabled;
        private string matchProfile;
        private ApData.AuthAlgoEnum matchAuthAlgo;
        private ApData.CipherAlgoEnum matchCipherAlgo;

        /// <summary>
        /// Maps each BSSID to the apDict key; every method here hashes before any lookup.
        /// </summary>
        private ApHash apHash;

        /// <summary>
        /// Sorted by hashed key, so savers that iterate it, such as ApFileLocaleSave, see entries
        /// in key order.
        /// </summary>
        public SortedDictionary<string, ApData> apDict = new SortedDictionary<string, ApData>();

        public ApRegistry(Platformisms _platform, ApHash _apHash, string _dumpPathname)
        {
            platform = _platform;
            apHash = _apHash;
        }

        public ApData StoreApSample(
            string bssid, int linkSpeed,        // RADIO params
            int rss, int channel, string interfaceGuid, string interfaceCard,   // wifi_Poll values
            string profile, int securityEnabled, int authAlgo, int cipherAlgo, // OS params
            DateTime timeStamp)                               // Time of Packet
        {
            string key = apHash.GetApHash(bssid);
            ApData currAp;
            if (apDict.ContainsKey(key))
            {
                currAp = apDict[key];
            }
            else
            {
                currAp = new ApData();
                currAp.apId = key;
                apDict.Add(key, currAp);
                // connectStart is set only when the record is created, while connectEnd below
                // moves forward on every sample.
                currAp.connectStart = timeStamp;
            }

            // The decoded values live in these fields only for this call. The record is updated
            // below, and unknown profile or algorithm values are skipped so an earlier known value
            // is kept.
            matchSecurityEnabled = ApData.GetSecurity(securityEnabled);
            matchProfile = profile;
            matchAuthAlgo = ApData.GetAuthAlgo(authAlgo);
            matchCipherAlgo = ApData.GetCipherAlgo(cipherAlgo);

            currAp.connectEnd = timeStamp;
            currAp.apId = key;
            currAp.securityEnabled = matchSecurityEnabled; // overwrites --- should remain constant

            if (matchProfile != "UnknownProfile") currAp.profileType = matchProfile;

            if (matchAuthAlgo != ApData.AuthAlgoEnum.UNKNOWN_ALGO) currAp.authAlgo = matchAuthAlgo;

            if (matchCipherAlgo != ApData.CipherAlgoEnum.UNKNOWN_ALGO) currAp.cipherAlgo = matchCipherAlgo; // overwrites

            // Translate values to match Xperf
            rss = platform.TranslateRss(rss);

            // Buckets the translated signal into steps of ten, rounding down: -67 gives
            // floor(-6.7) = -7, so -70, and 43 gives 40.
            int currRss = (int)Math.Floor((double)rss / 10) * 10;
            currAp.UpdateDictOfDate_Bin_Count(currAp.rssDict, timeStamp, currRss);

            // The channel is translated by the platform and recorded without binning.
            int currChannel = platform.TranslateChannel(channel);
            currAp.UpdateDictOfDate_Bin_Count(currAp.chanDict, timeStamp, currChannel);

            return currAp;
        }

        /// <summary>
        /// Rebuilds a record from one saved locale line. currAp is the record returned by the
        /// previous call for the same line, or null for its first entry, and the returned record
        /// must be passed to the next call.
        /// </summary>
        public ApData RestoreAp(string bssid, ApData currAp, string localeName)
        {
            string key = apHash.GetApHash(bssid);
            ApData newAp;
            if (apDict.ContainsKey(key))
            {
                newAp = apDict[key];
            }
            else
            {
                newAp = new ApData();
                apDict.Add(key, newAp);
                // A newly created record starts as a one-member ring pointing at itself.
                newAp.anotherApInLocale = newAp;
            }

            newAp.apId = key;
            // The first entry of a line gets a fresh WifiApLocale renamed to the saved name, so
            // the locale keeps the name it was written under instead of a new counter-based one.
            if (currAp == null)
            {
                // Create a New Locale to tag with the bssid, then return it.
                WifiApLocale locale = new WifiApLocale();
                locale.name = localeName;
                newAp.locale = locale;
                newAp.anotherApInLocale = newAp;
                currAp = newAp;
            }
            else
            {
                // Setup linked list
                newAp.locale = currAp.locale;
                // Later entries take the shared locale and join the ring through
                // LinkTogetherLocales, whose result becomes the anchor returned to the caller.
                currAp = newAp.LinkTogetherLocales(currAp);
            }

            return currAp;
        }

        /// <summary>
        /// Scan values come in triples of bssid, frequency and level, starting at
        /// cidx_ScanningSample; a triple that the list cuts short is not read. Access points found
        /// in one scan are chained together, so they all end up in the same locale.
        /// </summary>
        public void StoreScanSample(int cidx_ScanningSample, List<Interval.wifi_ctrSample> wifi_ctrvals, DateTime time) {
            ApData newCurrAp = null;
            // The bound scanIndex + 2 < Count keeps each triple whole. With cidx_ScanningSample 1
            // and 8 values, triples start at 1 and 4, and index 7 is not read because 9 < 8 fails.
            // A null list reads nothing.
            for (int scanIndex = cidx_ScanningSample; wifi_ctrvals != null && scanIndex + 2 < wifi_ctrvals.Count; scanIndex += 3)
            {
                // Each slot is accepted only if its sample type matches its position; a mismatch
                // becomes "" or -1, which the check below rejects.
                string bssid = (wifi_ctrvals[scanIndex].wifiType == Interval.wifiSampleTypes.wifiApBssid) ? wifi_ctrvals[scanIndex].wifiString : "";
                int frequency = (wifi_ctrvals[scanIndex + 1].wifiType == Interval.wifiSampleTypes.wifiApFrequency) ? wifi_ctrvals[scanIndex + 1].val : -1;
                int rss = (wifi_ctrvals[scanIndex + 2].wifiType == Interval.wifiSampleTypes.wifiApLevel) ? wifi_ctrvals[scanIndex + 2].val : -1;
                if (bssid != "" && frequency != -1 && rss != -1)
                {
                    newCurrAp = StoreScanApSample(bssid, frequency, rss, newCurrAp, time);
                }
                else
                {
                    // A rejected triple is logged and skipped while newCurrAp is kept, so the
                    // following valid triples still join the same locale.
                    globalData.addmsg("Warning: Invalid Wifi Scan. Alledged bssid:'" + bssid + "'");
                }
            }
        }

        public ApData StoreScanApSample(
            string bssid, int frequency, int rss,       // RADIO params
            ApData currLocaleAp,       // Continue the Linked List
            DateTime timeStamp)        // Time of Packet
        {
            ApData currAp;

            string key = apHash.GetApHash(bssid);
            if (!apDict.ContainsKey(key))
            {
                currAp = new ApData();
                apDict.Add(key, currAp);
                currAp.apId = key;
                currAp.locale = new WifiApLocale();
                // A BSSID seen for the first time gets its own locale and a one-member ring.
                currAp.anotherApInLocale = currAp;  // Single
            }
            else
            {
                currAp = apDict[key];

                // At this point we are working with the Current Ap
                if (currAp.anotherApInLocale == null)
                {
                    currAp.locale = new WifiApLocale();
                    currAp.anotherApInLocale = currAp;  // Single
                }
            }
            // There are three cases. The first access point of a scan starts the chain. One
            // already in the chain's locale becomes the new anchor. One from another locale has
            // its locale merged into the chain's, is moved over with ChangeLocaleTo and is linked
            // in.
            if (currLocaleAp == null)
            {
                currLocaleAp = currAp;  // This will link all aps at the same locale together
            }
            else if (currLocaleAp.locale == currAp.locale)
            {
                currLocaleAp = currAp;
            }
            else
            {
                currLocaleAp.locale.MergeLocale(currAp.locale);
                currAp.ChangeLocaleTo(currLocaleAp);
                currLocaleAp = currAp.LinkTogetherLocales(currLocaleAp);
            }
            // Time, signal and channel are recorded on the anchor chosen above; in the first two
            // cases that is this BSSID's own record.
            currLocaleAp.locale.StoreTime(timeStamp);

            // Uses the same step-of-ten binning as StoreApSample, but the scan signal is binned
            // without platform translation.
            int currRss = (int)Math.Floor((double)rss / 10) * 10;
            currLocaleAp.UpdateDictOfDate_Bin_Count(currLocaleAp.rssDict, timeStamp, currRss);

            // Translate values to match Xperf
            int channel = platform.TranslateChannel(frequency);
            currLocaleAp.UpdateDictOfDate_Bin_Count(currLocaleAp.chanDict, timeStamp, channel);

            return currLocaleAp;
        }
    }
}
