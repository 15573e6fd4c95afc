using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Analyzer
{
    /// <summary>
    /// Maps each bssid to an ApId, a hex digest of the bssid, so the reports never hold the bssid
    /// itself. The pairs are saved to and restored from the access point file.
    /// </summary>
    public class ApHash
    {
        public SortedDictionary<string, string> apHashDict = new SortedDictionary<string, string>();

        public string GetApHash(string bssid)
        {
            if (!apHashDict.ContainsKey(bssid))
            {
                using (MD5 md5 = MD5.Create())
                {
                    byte[] digest = md5.ComputeHash(Encoding.UTF8.GetBytes(bssid));
                    apHashDict.Add(bssid, BitConverter.ToString(digest).Replace("-", ""));
                }
            }
            return apHashDict[bssid];
        }

        public void RestoreApHash(string bssid, string apId)
        {
            apHashDict[bssid] = apId;
        }

        public string GetBssid(string apId)
        {
            foreach (KeyValuePair<string, string> kvp in apHashDict)
            {
                if (kvp.Value == apId)
                {
                    return kvp.Key;
                }
            }
            return "";
        }
    }
}
