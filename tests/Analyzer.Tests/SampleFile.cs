using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Analyzer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Analyzer.Tests
{
    /// <summary>
    /// Writes a version 5 sample file (.da5) in the layout that smgr reads.
    /// </summary>
    public class SampleFile
    {
        public DateTime Start, End;
        readonly MemoryStream modules = new MemoryStream(), procs = new MemoryStream(), samples = new MemoryStream();
        readonly List<string> strings = new List<string>();
        uint nmodules, nprocs, nsamples;

        public SampleFile(DateTime start, DateTime end) { Start = start; End = end; }

        /// <summary>
        /// A string is its length in UTF-16 characters as an int, then its bytes, two per
        /// character.
        /// </summary>
        public static void Str(BinaryWriter w, string s) { w.Write(s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

        public SampleFile Module(string name, string path, int verMS, int verLS)
        {
            var w = new BinaryWriter(modules);
            w.Write(0xFEEF04BD); w.Write(0x10000);
            // Each version pair is written twice; 1 << 16 | 2 and 3 << 16 | 4 read back as
            // 1.2.3.4.
            w.Write(verMS); w.Write(verLS); w.Write(verMS); w.Write(verLS);
            for (int i = 0; i < 5; i++) w.Write(0);
            w.Write(0L); w.Write(1000L); w.Write(Start.ToFileTime());
            Str(w, name); Str(w, path);
            nmodules++;
            return this;
        }

        // stats: kernel, user, read, written, other, page faults.
        public SampleFile Proc(int mainModule, DateTime start, bool dummy, string sid, params ulong[] stats)
        {
            var w = new BinaryWriter(procs);
            w.Write(mainModule); w.Write(start.ToFileTime()); w.Write(0L);
            w.Write(dummy ? 1u : 0u);
            // The six stats are padded with zeros, so Proc(..., 1) sets only kernel time.
            for (int i = 0; i < 6; i++) w.Write(i < stats.Length ? stats[i] : 0UL);
            w.Write(4); Str(w, sid);
            // A dummy process ends with a zero count; a real one ends with one entry naming its
            // main module.
            if (dummy) { w.Write(0u); }
            else { w.Write(1u); w.Write(mainModule); w.Write(0UL); }
            nprocs++;
            return this;
        }

        SampleFile Sample(ushort type, uint index, ulong ival)
        {
            var w = new BinaryWriter(samples);
            // Every sample is 16 bytes: a zero, the type, an index and a 64-bit value.
            w.Write((ushort)0); w.Write(type); w.Write(index); w.Write(ival);
            nsamples++;
            return this;
        }

        /// <summary>
        /// Time is stored in 100 ns ticks, so Time(60) stores 600000000.
        /// </summary>
        public SampleFile Time(double seconds) { return Sample(1, 0, (ulong)(seconds * 1e7)); }
        public SampleFile Counter() { return Sample(0, 0, 0); }
        /// <summary>
        /// An integer rides in the high 32 bits, so 80 becomes 80 &lt;&lt; 32; a string's value is
        /// instead its index into the table written after the samples.
        /// </summary>
        public SampleFile Wifi(Interval.wifiSampleTypes type, int val) { return Sample(2, (uint)type, (ulong)(uint)val << 32); }
        public SampleFile Wifi(Interval.wifiSampleTypes type, string text)
        {
            strings.Add(text);
            return Sample(2, (uint)type, (ulong)(strings.Count - 1));
        }

        public void Write(string path)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(5); w.Write(0u); w.Write(nmodules); w.Write(nprocs); w.Write(1u);
                w.Write(nsamples); w.Write(nsamples);
                w.Write(Start.ToFileTime()); w.Write(End.ToFileTime()); w.Write(10000000UL);
                w.Write(2); w.Write(strings.Count);
                w.Write(modules.ToArray()); w.Write(procs.ToArray());
                Str(w, "\\Processor(_Total)\\% Processor Time");
                w.Write(samples.ToArray());
                foreach (string s in strings) Str(w, s);
            }
        }

        public static string NewFolder()
        {
            // A new GUID names each folder, so tests never share one; the folders are left in the
            // temp directory.
            string dir = Path.Combine(Path.GetTempPath(), "analyzer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Runs the action with standard error captured; returns what was logged.
        public static string Logged(Action action)
        {
            TextWriter old = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            // The finally restores standard error even if the action throws; the exception then
            // escapes and the log is lost.
            try { action(); }
            finally { Console.SetError(old); }
            return log.ToString();
        }
    }
}
