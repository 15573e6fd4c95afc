/*
 * Runs Program.Main over a folder of made-up inputs, then checks the reports that land in
 * UpldReports and which inputs are left behind. It also reads foreground data under a
 * comma-decimal culture and checks how report names are numbered. Report names carry today's date,
 * so the tests build the expected names with DateTime.Now as well.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Analyzer.Tests
{
    public class ProgramTests
    {
        static readonly DateTime Day1 = new DateTime(2026, 3, 2, 10, 0, 0);

        static SampleFile AppFile(DateTime start)
        {
            return new SampleFile(start, start.AddHours(1))
                .Module("app.exe", "", 0, 0)
                .Proc(0, start.AddMinutes(5), false, "S-1-5-18", 10000000);
        }

        /// <summary>
        /// A connected sample at 0 s and, a minute in, a scan that sees the same BSSID again.
        /// </summary>
        static SampleFile WifiFile(DateTime start)
        {
            return new SampleFile(start, start.AddMinutes(10))
                .Time(0).Wifi(Interval.wifiSampleTypes.wifiState, "connected")
                .Wifi(Interval.wifiSampleTypes.wifiConnBssid, "aa:aa:aa:aa:aa:01").Wifi(Interval.wifiSampleTypes.wifiConnLevel, 80)
                .Time(60).Wifi(Interval.wifiSampleTypes.wifiState, "scanning").Wifi(Interval.wifiSampleTypes.wifiApBssid, "aa:aa:aa:aa:aa:01")
                .Wifi(Interval.wifiSampleTypes.wifiApFrequency, 2412000).Wifi(Interval.wifiSampleTypes.wifiApLevel, 70);
        }

        [Fact]
        public void TheStartTurnsADataFolderIntoUploadedReports()
        {
            string dir = SampleFile.NewFolder();
            AppFile(Day1).Write(dir + "/s1.da5");
            AppFile(Day1.AddDays(1)).Write(dir + "/s2.da5");
            WifiFile(Day1).Write(dir + "/w1.da5");
            WifiFile(Day1.AddMinutes(10)).Write(dir + "/w2.da5");
            File.WriteAllText(dir + "/batt-screen1.td5", "battery row\n");
            File.WriteAllText(dir + "/therm1.td5", "thermal row\n");
            Directory.CreateDirectory(dir + "/userlogs");
            // The foreground file has a window-size section and a time section, each with one row
            // for App.exe on 03/02/2026.
            File.WriteAllText(dir + "/userlogs/fgnd1.td5", "[FgndExeWinSize]\n03/02/2026,App.exe,10,0.5,1,2,3,4,5\n[FgndExeTime]\n03/02/2026,App.exe,12.5\n");

            SampleFile.Logged(() => Program.Main(new[] { dir }));

            string upload = dir + "/UpldReports/";
            string today = DateTime.Now.ToString("yyyyMMdd");
            string plist = File.ReadAllText(Directory.GetFiles(upload, "*.plist").Single());
            // Only the 03/02 row gains the Fgnd annotation: 12.50 from the time section and the
            // last five window-size fields with two decimals. The 03/03 row, which has no
            // foreground data, has nothing after the SID.
            Assert.Contains("\napp.exe,0.0.0.0,S-1-5-18 Fgnd:12.50:1.00 2.00 3.00 4.00 5.00,03/02/2026 10:05:00,", plist);
            Assert.Contains("\napp.exe,0.0.0.0,S-1-5-18 ,03/03/2026 10:05:00,", plist);
            Assert.Contains("[WifiStates]", File.ReadAllText(upload + "WIFI" + today + ".tdt"));
            Assert.EndsWith("Battery,03/02/2026 10:00:00,03/02/2026 10:11:00\nbattery row\n", File.ReadAllText(upload + "BATT" + today + ".tdt"));
            Assert.EndsWith("thermal row\n", File.ReadAllText(upload + "THERM" + today + ".tdt"));
            Assert.EndsWith("03/02/2026,App.exe,12.5\n", File.ReadAllText(upload + "FGND" + today + ".tdt"));
            // AP.td5 stays for the next run, while the Wi-Fi sample files, the other td5 inputs
            // and the userlogs files are gone once their reports are written.
            Assert.True(File.Exists(dir + "/AP.td5"));
            Assert.Empty(Directory.GetFiles(dir, "w*").Concat(Directory.GetFiles(dir, "*.td5").Where(f => !f.EndsWith("AP.td5"))));
            Assert.Empty(Directory.GetFiles(dir + "/userlogs"));
        }

        [Fact]
        public void ForegroundNumbersReadTheSameUnderACommaDecimalCulture()
        {
            string dir = SampleFile.NewFolder();
            Directory.CreateDirectory(dir + "/userlogs");
            File.WriteAllText(dir + "/userlogs/fgnd1.td5", "[FgndExeWinSize]\n03/02/2026,App.exe,10,0.5,1,2,3,4,5.5\n[FgndExeTime]\n03/02/2026,App.exe,12.5\n");
            var config = new Interval.dtConfigInfo { DirName = dir, FindFgndFiles = DtScpWifiConfigSetup.FIND_FGND_FILES };
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE the comma is the decimal separator, yet 12.5 and 5.5 must read as the
            // invariant culture reads them; the culture is per thread and is put back in finally.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                FgndTimeTdtReader.FgndReports reports = new FgndTimeTdtReader().ReadFile(config);

                // Entries are keyed by date and by the lowercased name, app.exe for App.exe.
                Assert.Equal(12.5, reports.times.date_exe_timeDict[Day1.Date]["app.exe"]._TotSec);
                // _Samples takes the last five fields of the window-size row, 1 through 5.5.
                Assert.Equal(new[] { 1, 2, 3, 4, 5.5 }, reports.windows.date_exe_sizeDict[Day1.Date]["app.exe"]._Samples);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void WithoutWifiOrForegroundFilesTheStartStillGivesThePlist()
        {
            string dir = SampleFile.NewFolder();
            AppFile(Day1).Write(dir + "/s1.da5");
            Directory.CreateDirectory(dir + "/userlogs");

            SampleFile.Logged(() => Program.Main(new[] { dir }));

            Assert.Contains("\napp.exe,0.0.0.0,S-1-5-18 ,03/02/2026 10:05:00,", File.ReadAllText(Directory.GetFiles(dir + "/UpldReports", "*.plist").Single()));
        }

        [Fact]
        public void ReportNamesTakeTheFirstFreeNumberAndRunOutAfter99()
        {
            string dir = SampleFile.NewFolder();
            string today = DateTime.Now.ToString("yyyyMMdd");
            File.WriteAllText(dir + "/WIFI" + today + ".tdt", "");
            var config = new Interval.dtConfigInfo();

            // The constructor fills config, picks the first base name no existing report uses, and
            // creates the three report folders.
            new DtScpWifiConfigSetup(dir, config);

            // WIFI with today's date already exists, so the plain date is taken and -1 comes next;
            // the thermal name shares that base.
            Assert.Equal(today + "-1", config.FileBaseName);
            Assert.Equal("THERM" + today + "-1.tdt", config.ThermFileName);
            Assert.True(Directory.Exists(dir + "/PrevReports") && Directory.Exists(dir + "/PeerReports") && Directory.Exists(dir + "/UpldReports"));
            // Filling -1 to -99 with DT xml files leaves no number, and Assert.Throws accepts
            // exactly Exception, not a subclass.
            for (int i = 1; i < 100; i++) File.WriteAllText(dir + "/DT" + today + "-" + i + ".xml", "");
            Assert.Throws<Exception>(() => new DtScpWifiConfigSetup(dir, new Interval.dtConfigInfo()));
        }
    }
}
