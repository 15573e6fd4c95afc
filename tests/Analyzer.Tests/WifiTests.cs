/*
 * Checks the Wi-Fi summary end to end and its parts. One scripted file is read with smgr and
 * summarized by WifiSummary into the upload report and the access-point file AP.td5. A second run
 * then shows AP.td5 is restored unchanged. Smaller tests drive ApRegistry, ApFileLocaleSave,
 * ApFileRestore, WifiApLocale and ApData directly. Outputs name access points by their ApHash id,
 * so expectations are built with Id rather than fixed strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using W = Analyzer.Interval.wifiSampleTypes;

namespace Analyzer.Tests
{
    public class WifiTests
    {
        const string A = "aa:aa:aa:aa:aa:01", B = "bb:bb:bb:bb:bb:02", C = "cc:cc:cc:cc:cc:03";
        static readonly DateTime T0 = new DateTime(2026, 3, 2, 10, 0, 0);

        static string Id(string bssid) { return new ApHash().GetApHash(bssid); }

        // A connection to A, a scan seeing A and B, an error, a move to B, and a disconnect with a second error.
        static void WriteWifiFile(string path)
        {
            // Times are seconds from T0: the connection is to A until B takes over at 180, so A is
            // held 180 s and B 120 s until the disconnect at 300.
            new SampleFile(T0, T0.AddMinutes(6))
                .Time(0).Wifi(W.wifiState, "connected").Wifi(W.wifiConnInterfaceGuid, "G1").Wifi(W.wifiConnInterfaceCard, "Card1")
                .Wifi(W.wifiConnBssid, A).Wifi(W.wifiConnLinkSpeed, 54).Wifi(W.wifiConnLevel, 80).Wifi(W.wifiConnSecurity, 1)
                .Wifi(W.wifiConnCypher, 4).Wifi(W.wifiConnAuthentication, 7).Wifi(W.wifiConnProfile, "Home")
                .Time(60).Wifi(W.wifiState, "scanning").Wifi(W.wifiApBssid, A).Wifi(W.wifiApFrequency, 2437000).Wifi(W.wifiApLevel, 70)
                .Wifi(W.wifiApBssid, B).Wifi(W.wifiApFrequency, 5180000).Wifi(W.wifiApLevel, 60)
                .Time(120).Wifi(W.wifiError, "Timeout")
                .Time(180).Wifi(W.wifiConnBssid, B).Wifi(W.wifiConnLevel, 50)
                .Time(300).Wifi(W.wifiState, "disconnected").Wifi(W.wifiError, "NoProfile")
                .Write(path);
        }

        // Reads the Wi-Fi files and runs WifiSummary on them as the start does.
        static Interval.dtConfigInfo Summarize(string dir)
        {
            var config = new Interval.dtConfigInfo();
            new DtScpWifiConfigSetup(dir, config);
            var files = new List<Interval.filesamples_t>();
            foreach (string path in Directory.GetFiles(dir, "w*.da5"))
            {
                var m = new smgr();
                m.readfile(path);
                // Each filesamples_t takes its start and end from the file header, along with all
                // of the file's samples.
                files.Add(new Interval.filesamples_t { path = dir + "\\" + Path.GetFileName(path), starttime = DateTime.FromFileTime(m.hdr.starttime), endtime = DateTime.FromFileTime(m.hdr.endtime), samples = m.Samples });
            }
            var summary = new WifiSummary();
            // ComputeSummaries returns the last sample time, 10:05:00 for this file, which becomes
            // the report's end.
            DateTime last = summary.ComputeSummaries(files, config);
            summary.SaveSummaries(config, new Interval.dtSysInfo { SerialNum = "SN1", Model = "M1" }, files[0].starttime, last);
            return config;
        }

        [Fact]
        public void WifiSamplesGiveTheReportAndTheAccessPointFile()
        {
            string dir = SampleFile.NewFolder();
            WriteWifiFile(dir + "/w1.da5");
            Interval.dtConfigInfo config = Summarize(dir);

            string report = File.ReadAllText(dir + "/UpldReports/" + config.WifiFileName);
            Assert.False(File.Exists(dir + "/w1.da5"));
            // first is the id that sorts lower by ordinal compare; AP.td5 lists the locale's ids
            // in that order and the report lists them the other way round.
            string first = string.CompareOrdinal(Id(A), Id(B)) < 0 ? Id(A) : Id(B), second = first == Id(A) ? Id(B) : Id(A);
            string[] ap = File.ReadAllLines(dir + "/AP.td5");
            // AP.td5 holds a section of BSSID and id rows, two blank lines, then a section of
            // locale rows; the locale name is read back rather than assumed.
            Assert.Equal(new[] { "[AccessPoints]AccessPoint,ApId,...", A + "," + Id(A), B + "," + Id(B), "", "", "[Locales]LocaleName,ApId,ApId,..." }, ap.Take(6));
            string locale = ap[6].Split(',')[0];
            Assert.Equal(locale + "," + first + "," + second, ap[6]);
            // Connected time is 300 s, from 0 to the disconnect. A's 180 s and B's 120 s fall into
            // the power-of-two bins 256 and 128. The Timeout at 120 s is charged to A and
            // NoProfile at 300 s to B, the access point connected at each moment. B shows the same
            // True, RSNA-PSK and CCMP as A, though only its BSSID and level are written at 180 s.
            // Frequencies 2437000 and 5180000 give channels 6 and 36. The scan at 60 s makes the
            // one locale, seen once at 10:01.
            foreach (string line in new[] {
                "SN1,M1,Card1,03/02/2026 10:00:00,03/02/2026 10:05:00",
                "03/02/2026,2,150,  [connected,300],  [disconnected,0]",
                "03/02/2026,2,0,  [connected->disconnected,1],  [unknown->connected,1]",
                Id(A) + ",Time Connected:,1,384,  [256,1]LastRSS:,1,192,  [128,1]",
                Id(B) + ",Time Connected:,1,192,  [128,1]LastRSS:,1,96,  [64,1]",
                "03/02/2026,NoProfile,  [" + Id(B) + ",1]",
                "03/02/2026,Timeout,  [" + Id(A) + ",1]",
                "03/02/2026," + Id(A) + ",True,RSNA-PSK,CCMP",
                "03/02/2026," + Id(B) + ",True,RSNA-PSK,CCMP",
                "03/02/2026,03/02/2026,6,70,  [50,1],  [60,1],  [70,1],  [80,3]",
                "03/02/2026,03/02/2026,6,7,  [0,4],  [6,1],  [36,1]",
                locale + ",03/02/2026 10:01:00,03/02/2026 10:01:00,  [1,1]," + second + "," + first })
            {
                Assert.Contains("\n" + line + "\n", report);
            }

            // The next run restores the access points and their locale before adding its samples.
            WriteWifiFile(dir + "/w2.da5");
            // The same ids and the same locale name come out of the second run, so AP.td5 matches
            // line for line.
            Summarize(dir);
            Assert.Equal(ap, File.ReadAllLines(dir + "/AP.td5"));
        }

        [Fact]
        public void AWifiReportThatCannotBeWrittenKeepsTheSampleFiles()
        {
            string dir = SampleFile.NewFolder();
            WriteWifiFile(dir + "/w1.da5");
            // A folder with the report's name makes writing the report fail; the failure is logged
            // and the sample files are not deleted.
            Directory.CreateDirectory(dir + "/WIFI" + DateTime.Now.ToString("yyyyMMdd") + ".tdt");

            string log = SampleFile.Logged(() => Summarize(dir));

            Assert.Contains("Exception writing wifi Summary", log);
            Assert.True(File.Exists(dir + "/w1.da5"));
        }

        /// <summary>
        /// Each access point is three samples in order: BSSID, frequency 2412000 and level 50.
        /// </summary>
        static List<Interval.wifi_ctrSample> Scan(params string[] bssids)
        {
            var values = new List<Interval.wifi_ctrSample>();
            foreach (string bssid in bssids)
            {
                values.Add(new Interval.wifi_ctrSample { wifiType = W.wifiApBssid, wifiString = bssid });
                values.Add(new Interval.wifi_ctrSample { wifiType = W.wifiApFrequency, val = 2412000 });
                values.Add(new Interval.wifi_ctrSample { wifiType = W.wifiApLevel, val = 50 });
            }
            return values;
        }

        [Fact]
        public void TwoScansSharingAnAccessPointEndInOneLocaleRing()
        {
            var registry = new ApRegistry(new WindowsPlatformisms(), new ApHash(), "");
            registry.StoreScanSample(0, Scan(A, B), T0);
            // The second scan shares B with the first, so A, B and C join one locale and one row;
            // the row's order is not pinned, so both sides are sorted.
            registry.StoreScanSample(0, Scan(B, C), T0.AddMinutes(1));

            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            new ApFileLocaleSave(writer).WriteItems(registry);
            writer.Flush();
            string[] rows = System.Text.Encoding.UTF8.GetString(stream.ToArray()).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            Assert.Single(rows);
            Assert.Equal(new[] { Id(A), Id(B), Id(C) }.OrderBy(x => x), rows[0].Split(',').Skip(1).OrderBy(x => x));
        }

        [Fact]
        public void ACorruptAccessPointFileIsDeleted()
        {
            string dir = SampleFile.NewFolder();
            // The file has a locale section with no access-point section and an id of x; ReadFile
            // logs the failure and deletes the file.
            File.WriteAllText(dir + "/AP.td5", "[Locales]\nLocale0,x\n");
            var config = new Interval.dtConfigInfo { DirName = dir, ApFileName = "AP.td5" };

            string log = SampleFile.Logged(() => new ApFileRestore(new ApHash(), new ApRegistry(new Platformisms(), new ApHash(), "")).ReadFile(config));

            Assert.Contains("ApFileRestore Failed", log);
            Assert.False(File.Exists(dir + "/AP.td5"));
        }

        [Fact]
        public void StoreTimeBinsALocaleVisitInPowersOfTwo()
        {
            var visited = new WifiApLocale();
            // Stays are binned to the smallest power of two above their length: 100 s goes to 128,
            // exactly 128 s to 256, and a lone time closed by StoreFinalInterval to 1.
            visited.StoreTime(T0);
            visited.StoreTime(T0.AddSeconds(100));
            new WifiApLocale().StoreTime(T0.AddSeconds(200));
            var exact = new WifiApLocale();
            exact.StoreTime(T0);
            exact.StoreTime(T0.AddSeconds(128));
            new WifiApLocale().StoreTime(T0.AddSeconds(300));
            var brief = new WifiApLocale();
            brief.StoreTime(T0);
            brief.StoreFinalInterval();

            Assert.Equal(new Dictionary<double, int> { { 128, 1 } }, visited.localeTimeDict);
            Assert.Equal(new Dictionary<double, int> { { 256, 1 } }, exact.localeTimeDict);
            Assert.Equal(new Dictionary<double, int> { { 1, 1 } }, brief.localeTimeDict);
        }

        [Fact]
        public void RssIsBinnedDownToTensAlsoBelowZero()
        {
            var registry = new ApRegistry(new Platformisms(), new ApHash(), "");
            // RSS rounds down to tens, toward minus infinity: -57 becomes -60 and 43 becomes 40,
            // both under T0's date.
            registry.StoreApSample(A, 54, -57, 6, "G", "C", "P", 1, 7, 4, T0);
            ApData ap = registry.StoreApSample(A, 54, 43, 6, "G", "C", "P", 1, 7, 4, T0);

            Assert.Equal(new Dictionary<int, int> { { -60, 1 }, { 40, 1 } }, ap.rssDict[T0.Date]);
        }

        [Fact]
        public void WlanAuthAndCipherNumbersMapOntoTheEnums()
        {
            // The wlan numbers map 1 to Open, 7 to RSNA-PSK, 0 to None and 0x101 to WEP; others,
            // such as 99 or 3, give UNKNOWN_ALGO.
            Assert.Equal("Open", ApData.AuthAlgoStrings[(int)ApData.GetAuthAlgo(1)]);
            Assert.Equal("RSNA-PSK", ApData.AuthAlgoStrings[(int)ApData.GetAuthAlgo(7)]);
            Assert.Equal(ApData.AuthAlgoEnum.UNKNOWN_ALGO, ApData.GetAuthAlgo(99));
            Assert.Equal("None", ApData.CipherAlgoStrings[(int)ApData.GetCipherAlgo(0)]);
            Assert.Equal("WEP", ApData.CipherAlgoStrings[(int)ApData.GetCipherAlgo(0x101)]);
            Assert.Equal(ApData.CipherAlgoEnum.UNKNOWN_ALGO, ApData.GetCipherAlgo(3));
        }
    }
}
