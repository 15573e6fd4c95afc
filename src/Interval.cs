using System;
using System.Collections.Generic;

namespace Analyzer
{
    /// <summary>
    /// The types shared by the analysis of one interval of collected data: the report names and
    /// search patterns, the machine's identity, and the Wi-Fi samples read from the sample files.
    /// </summary>
    public class Interval
    {
        public enum UploadOrNot
        {
            SAVE_FOR_UPLOAD,
            DONT_SAVE_FOR_UPLOAD,
        }

        public class dtConfigInfo
        {
            public string DirName;
            public string FileBaseName = "";
            public string DtreeReptFileName;
            public string UserReptFileName;
            public string SCPStatesFileName;
            public string WifiFileName;
            public string BattFileName;
            public string FgndFileName;
            public string ThermFileName;
            public string ApFileName;
            public string FindWifiFiles;
            public string FindBattFiles;
            public string FindFgndFiles;
            public string FindThermFiles;
            public DateTime VersionDate;
            public UploadOrNot SavePlistForUpload;

            /// <summary>
            /// Takes over the folder, base name, report names and search patterns chosen by
            /// DtScpWifiConfigSetup.
            /// </summary>
            public void SetFileNames(dtConfigInfo names)
            {
                DirName = names.DirName;
                FileBaseName = names.FileBaseName;
                DtreeReptFileName = names.DtreeReptFileName;
                UserReptFileName = names.UserReptFileName;
                SCPStatesFileName = names.SCPStatesFileName;
                WifiFileName = names.WifiFileName;
                BattFileName = names.BattFileName;
                FgndFileName = names.FgndFileName;
                ThermFileName = names.ThermFileName;
                ApFileName = names.ApFileName;
                FindWifiFiles = names.FindWifiFiles;
                FindBattFiles = names.FindBattFiles;
                FindFgndFiles = names.FindFgndFiles;
                FindThermFiles = names.FindThermFiles;
            }

            public string FullPathname(string name)
            {
                return DirName + "\\" + name;
            }
        }

        public class dtSysInfo
        {
            public string SerialNum;
            public string Model;
        }

        // Sample files store these as numbers, so the order must not change.
        public enum wifiSampleTypes
        {
            wifiState,
            wifiError,
            wifiConnBssid,
            wifiConnLinkSpeed,
            wifiConnLevel,
            wifiConnInterfaceGuid,
            wifiConnInterfaceCard,
            wifiConnSecurity,
            wifiConnCypher,
            wifiConnAuthentication,
            wifiConnProfile,
            wifiApBssid,
            wifiApFrequency,
            wifiApLevel,
        }

        public struct wifi_ctrSample
        {
            public wifiSampleTypes wifiType;
            public string wifiString;
            public int val;
        }

        public class Sample
        {
            // Seconds from the start of the file.
            public double timestamp;
            // Null when the sample holds no Wi-Fi values.
            public List<wifi_ctrSample> wifi_ctrvals;
        }

        public class filesamples_t
        {
            public string path;
            public bool file_is_summary;
            public DateTime starttime;
            public DateTime endtime;
            public List<Sample> samples;
        }
    }
}
