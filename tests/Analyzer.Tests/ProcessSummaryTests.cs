/*
 * Builds sample files with SampleFile and checks the process summary. Each file is read on its own
 * and folded into ProcessSmryMgr, which saves a plist with one block per day, headed by that day's
 * span and sampled time. Also pins the CSV quoting helper, the name-and-version key and the error
 * on a truncated file.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Analyzer.Tests
{
    public class ProcessSummaryTests
    {
        static readonly DateTime Day1 = new DateTime(2026, 3, 2, 10, 0, 0);

        static SampleFile AppFile(DateTime start, ulong kernel)
        {
            return new SampleFile(start, start.AddHours(1))
                .Module("App.exe", "C:\\apps\\app.exe", (1 << 16) | 2, (3 << 16) | 4)
                .Proc(0, start.AddMinutes(5), false, "S-1-5-18", kernel, 10000000, 100, 200, 300, 7)
                .Proc(0, start, true, "")
                .Proc(5, start, false, "S-1-5-18", 1)
                .Counter().Time(1);
        }

        // Runs the files through samplefiles, readfile and incorporateASampleFile as the start does;
        // returns the plist text and the log.
        static string[] Summarize(params SampleFile[] files)
        {
            string dir = SampleFile.NewFolder();
            // Files are named s0, s1 in argument order, so a later-dated file can come first on
            // disk.
            for (int i = 0; i < files.Length; i++) files[i].Write(dir + "/s" + i + ".da5");
            var mgr = new ProcessSmryMgr();
            string log = SampleFile.Logged(() =>
            {
                foreach (smgr.summary_t f in new smgr().samplefiles(dir))
                {
                    var m = new smgr();
                    m.readfile(f.path);
                    mgr.incorporateASampleFile(m);
                }
                mgr.saveProcessSummary(dir, "SN1", "01/01/2020 00:00:00", new FgndTimeTdtReader.FgndReports(), null);
            });
            return new[] { File.ReadAllText(Directory.GetFiles(dir, "*.plist").Single()), log };
        }

        [Fact]
        public void TwoDaysOfSampleFilesGiveOnePlistBlockADay()
        {
            // Day 2 is written first, yet its block comes second. Kernel time 25000000 ticks gives
            // 2.5 seconds and 5000000 gives 0.5, and 00:55:00 runs from the 10:05 start to the
            // 11:00 file end. The text before the first <pList: makes the third split part, and
            // each file logs one bad main_module.
            string[] result = Summarize(AppFile(Day1.AddDays(1), 5000000), AppFile(Day1, 25000000));
            string plist = result[0];

            Assert.Contains("serialNum=SN1\n", plist);
            string[] blocks = plist.Split(new[] { "<pList:" }, StringSplitOptions.None);
            Assert.Equal(3, blocks.Length);
            Assert.StartsWith("03/02/2026 10:00:00,03/02/2026 23:59:59,01:00:00>\n" +
                "app.exe,1.2.3.4,S-1-5-18 ,03/02/2026 10:05:00,00:55:00,1,2.5,1,100,200,300,7,,\n</pList>", blocks[1]);
            Assert.StartsWith("03/03/2026 10:00:00,03/03/2026 23:59:59,01:00:00>\n" +
                "app.exe,1.2.3.4,S-1-5-18 ,03/03/2026 10:05:00,00:55:00,1,0.5,1,100,200,300,7,,\n</pList>", blocks[2]);
            Assert.Equal(2, result[1].Split(new[] { "Bad main_module: 5" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void FilesOfTheSameDaySumIntoOneBlock()
        {
            // Two same-day files add field by field: 01:00:00 twice gives 02:00:00, 00:55:00 twice
            // gives 01:50:00, kernel 2.5 + 0.5 gives 3, and the I/O and fault counts double.
            string plist = Summarize(AppFile(Day1, 25000000), AppFile(Day1.AddHours(2), 5000000))[0];

            Assert.Single(plist.Split(new[] { "<pList:" }, StringSplitOptions.None).Skip(1));
            Assert.Contains("03/02/2026 10:00:00,03/02/2026 23:59:59,02:00:00>\n" +
                "app.exe,1.2.3.4,S-1-5-18 ,03/02/2026 10:05:00,01:50:00,2,3,2,200,400,600,14,,\n", plist);
        }

        [Fact]
        public void EachWwahostInstanceIsKeyedByItsStartTime()
        {
            var file = new SampleFile(Day1, Day1.AddHours(1))
                .Module("WWAHost.exe", "", 0, 0)
                .Proc(0, Day1.AddSeconds(5), false, "BPS_u3_0_493_76B5_C8F3")
                .Proc(0, Day1.AddSeconds(65), false, "BPS_u3_0_493_76B5_C8F3");
            string plist = Summarize(file)[0];

            // Each instance's name gains its start as seconds of the day, so 10:00:05 is 10*3600 +
            // 5 = 36005 and 10:01:05 is 36065, which keeps the two apart under one module.
            Assert.Contains("\nwwahost.exe 36005,0.0.0.0,u ,", plist);
            Assert.Contains("\nwwahost.exe 36065,0.0.0.0,u ,", plist);
        }

        [Fact]
        public void InProperCSVQuotesOnlyFieldsWithDelimitersOrLineBreaks()
        {
            // Embedded quotes are doubled; the field is wrapped in quotes when it holds a comma or
            // line break but not for a quote alone, and empty stays empty.
            Assert.Equal("a\"\"b", ProcessSmryMgr.inProperCSV("a\"b"));
            Assert.Equal("\"a,\"\"b\"", ProcessSmryMgr.inProperCSV("a,\"b"));
            Assert.Equal("\"a\nb\"", ProcessSmryMgr.inProperCSV("a\nb"));
            Assert.Equal("", ProcessSmryMgr.inProperCSV(""));
        }

        [Fact]
        public void ProcessNameNVerComparesNameAndVersion()
        {
            var key = new ProcessSmryMgr.ProcessNameNVer("app.exe", "1.0");
            Assert.Equal(key, new ProcessSmryMgr.ProcessNameNVer("app.exe", "1.0"));
            Assert.Equal(key.GetHashCode(), new ProcessSmryMgr.ProcessNameNVer("app.exe", "1.0").GetHashCode());
            Assert.NotEqual(key, new ProcessSmryMgr.ProcessNameNVer("app.exe", "2.0"));
            Assert.NotEqual(key, new ProcessSmryMgr.ProcessNameNVer("other.exe", "1.0"));
            // Equality and hash cover both name and version, and two null versions compare equal.
            Assert.Equal(new ProcessSmryMgr.ProcessNameNVer("app.exe", null), new ProcessSmryMgr.ProcessNameNVer("app.exe", null));
        }

        [Fact]
        public void ATruncatedSampleFileThrows()
        {
            string dir = SampleFile.NewFolder();
            AppFile(Day1, 1).Write(dir + "/s0.da5");
            byte[] bytes = File.ReadAllBytes(dir + "/s0.da5");
            // Dropping the last three bytes cuts the final sample short, so readfile ends in
            // EndOfStreamException.
            File.WriteAllBytes(dir + "/s0.da5", bytes.Take(bytes.Length - 3).ToArray());

            Assert.Throws<EndOfStreamException>(() => new smgr().readfile(dir + "/s0.da5"));
        }
    }
}
