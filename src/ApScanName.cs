/*
 * Builds short sortable names for groups of scanned access points, and picks the earlier or later
 * of two times when widening an interval.
 */
using System;

namespace Analyzer
{
    public class IntervalExtender
    {
        public DateTime TryLater(DateTime intervalEnd, DateTime tryLater)
        {
            return (intervalEnd < tryLater) ? tryLater : intervalEnd;
        }

        public DateTime TryEarlier(DateTime intervalStart, DateTime tryEarlier)
        {
            return (intervalStart > tryEarlier) ? tryEarlier : intervalStart;
        }
    }

    public class ApScanName : IComparable<ApScanName>
    {
        public string name;

        private static int uid = 0;
        private int lengOfBaseOfName;
        private int lengPrefix = 8;

        public ApScanName()
        {
            name = "Ap" + uid;
            uid++;
            lengOfBaseOfName = name.Length;
        }

        public ApScanName AddBssid(string bssid)
        {
            // Appends at most three eight-character prefixes: for "Ap0" the cap is 3 + 3 * 9 = 30
            // characters. A prefix already in the name is not repeated, and a BSSID shorter than
            // eight characters makes Substring throw.
            if (name.Length >= lengOfBaseOfName + 3 * (lengPrefix + 1))
                return this;

            if (name.Contains(bssid.Substring(0, lengPrefix)))
                return this;

            name = name + "|" + bssid.Substring(0, lengPrefix);
            return this;
        }

        public int CompareTo(ApScanName other)
        {
            return name.CompareTo(other.name);
        }
    }
}
