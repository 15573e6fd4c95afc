/*
 * Keeps what is known of one access point: its security settings, per-day histograms of RSS and
 * channel bins, and a link to the next access point of its locale. UpdateDictOfDate_Bin_Count adds
 * one observation to a date, bin and count table keyed by calendar day. LinkTogetherLocales joins
 * two rings into one, and ChangeLocaleTo then walks the ring so every member points at the same
 * locale object. The static helpers turn raw integers from the WLAN API into the enum values.
 */
using System;
using System.Collections.Generic;

namespace Analyzer
{
    /// <summary>
    /// What is known of one access point. The access points of one locale form a ring through
    /// anotherApInLocale.
    /// </summary>
    public class ApData
    {
        // The numbers of DOT11_AUTH_ALGORITHM, which the Windows WLAN API reports.
        public enum AuthAlgoEnum
        {
            UNKNOWN_ALGO,
            OPEN,
            SHARED_KEY,
            WPA,
            WPA_PSK,
            WPA_NONE,
            RSNA,
            RSNA_PSK,
        }

        public enum CipherAlgoEnum
        {
            UNKNOWN_ALGO,
            NONE,
            WEP40,
            TKIP,
            CCMP,
            WEP104,
            USE_GROUP,
            WEP,
        }

        /// <summary>
        /// Both arrays are indexed by the enum's number, so their order must follow the enums; for
        /// example, CipherAlgoEnum.CCMP is 4 and CipherAlgoStrings[4] is "CCMP".
        /// </summary>
        public static string[] AuthAlgoStrings = { "Unknown", "Open", "SharedKey", "WPA", "WPA-PSK", "WPA-None", "RSNA", "RSNA-PSK" };
        public static string[] CipherAlgoStrings = { "Unknown", "None", "WEP40", "TKIP", "CCMP", "WEP104", "UseGroup", "WEP" };

        public string apId;
        public DateTime connectStart;
        public DateTime connectEnd;
        public bool securityEnabled;
        public string profileType;
        public AuthAlgoEnum authAlgo = AuthAlgoEnum.UNKNOWN_ALGO;
        public CipherAlgoEnum cipherAlgo = CipherAlgoEnum.UNKNOWN_ALGO;
        // date -> bin -> count
        public SortedDictionary<DateTime, SortedDictionary<int, int>> rssDict = new SortedDictionary<DateTime, SortedDictionary<int, int>>();
        public SortedDictionary<DateTime, SortedDictionary<int, int>> chanDict = new SortedDictionary<DateTime, SortedDictionary<int, int>>();
        public WifiApLocale locale;
        public ApData anotherApInLocale;

        /// <summary>
        /// All samples of one day share one inner table because the key is time.Date. A bin that
        /// has not been seen starts at 0 and is then incremented, so its first sighting counts 1.
        /// </summary>
        public void UpdateDictOfDate_Bin_Count(SortedDictionary<DateTime, SortedDictionary<int, int>> dict, DateTime time, int bin)
        {
            if (!dict.ContainsKey(time.Date))
            {
                dict.Add(time.Date, new SortedDictionary<int, int>());
            }
            if (!dict[time.Date].ContainsKey(bin))
            {
                dict[time.Date].Add(bin, 0);
            }
            dict[time.Date][bin]++;
        }

        /// <summary>
        /// Joins this access point's ring and the other's into one ring; returns this access point.
        /// </summary>
        public ApData LinkTogetherLocales(ApData other)
        {
            // The walk starts after this access point and stops on returning to it. If other is
            // already in the ring, swapping the links below would split the ring in two, so the
            // ring is left unchanged.
            for (ApData ap = anotherApInLocale; ap != this; ap = ap.anotherApInLocale)
            {
                if (ap == other)
                {
                    return this;
                }
            }
            // Swapping the two next links merges two separate rings into one. For example, rings
            // A→B→A and C→D→C become A→D→C→B→A after A.LinkTogetherLocales(C).
            ApData next = anotherApInLocale;
            anotherApInLocale = other.anotherApInLocale;
            other.anotherApInLocale = next;
            return this;
        }

        /// <summary>
        /// Visits each member once, starting and stopping at this one, so the ring must be closed.
        /// Every member receives the same locale reference as ap.
        /// </summary>
        public void ChangeLocaleTo(ApData ap)
        {
            ApData member = this;
            do
            {
                member.locale = ap.locale;
                member = member.anotherApInLocale;
            }
            while (member != this);
        }

        public static bool GetSecurity(int security)
        {
            return security != 0;
        }

        public static AuthAlgoEnum GetAuthAlgo(int algo)
        {
            // AuthAlgoEnum numbers OPEN as 1 through RSNA_PSK as 7, so 1 to 7 cast directly to the
            // enum. Any other value, including 0, gives UNKNOWN_ALGO.
            return (algo >= 1 && algo <= 7) ? (AuthAlgoEnum)algo : AuthAlgoEnum.UNKNOWN_ALGO;
        }

        // DOT11_CIPHER_ALGORITHM numbers.
        public static CipherAlgoEnum GetCipherAlgo(int algo)
        {
            // The cipher codes do not follow the enum's numbers, so each code is mapped case by
            // case. For example, 0x00 gives NONE, which is 1 in the enum, and 0x100 gives
            // USE_GROUP, which is 6.
            switch (algo)
            {
                case 0x00: return CipherAlgoEnum.NONE;
                case 0x01: return CipherAlgoEnum.WEP40;
                case 0x02: return CipherAlgoEnum.TKIP;
                case 0x04: return CipherAlgoEnum.CCMP;
                case 0x05: return CipherAlgoEnum.WEP104;
                case 0x100: return CipherAlgoEnum.USE_GROUP;
                case 0x101: return CipherAlgoEnum.WEP;
                default: return CipherAlgoEnum.UNKNOWN_ALGO;
            }
        }
    }
}
