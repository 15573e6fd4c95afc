using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Analyzer
{
    [Flags]
    enum procBits : uint
    {
        bitDummyProc = 1,
    }

    enum sampleTypes
    {
        sampleCtr = 0,
        sampleTime = 1,
        sampleWifi = 2,
    }

    enum smpl_meas_procs
    {
        procCPU_kernel,
        procCPU_user,
        procIO_bytes_read,
        procIO_bytes_written,
        procIO_bytes_other,
        procPageFaults,
        NUM_MEAS_PROCS_STATS,
    }

    enum processType
    {
        processUnknown,
        processSystem,
        processApplication,
    }

    enum processTypeAlgorithm
    {
    }

    struct procTableEntry
    {
        internal string exename;
        internal processType type;
        internal bool stop_aggregation;
    }

    /// <summary>
    /// Reads the SampleCollector service's sample files (version 5 data files, ".da5").
    ///
    /// Layout, little-endian as BinaryReader reads it:
    /// 1. the header, as filehdr_t.restore reads it;
    /// 2. hdr.nmodules records as modinfo_t.restore reads them;
    /// 3. hdr.nprocs records as procinfo_t.restore reads them;
    /// 4. hdr.ncounters counter names (strin);
    /// 5. hdr.nsamples records as sample_t.restore reads them;
    /// 6. hdr.nstrings strings (strin).
    /// strin: an Int32 count of UTF-16 code units, then those code units (UTF-16LE).
    /// A sampleTime record starts a new sample; its ival is the sample's offset from
    /// hdr.starttime in 100-ns units. Each sampleWifi record after it adds one Wi-Fi value to that
    /// sample: its index is the Interval.wifiSampleTypes number, the high 32 bits of ival are the
    /// value, and for the types that carry text the low 32 bits number the string in section 6.
    /// A file is a summary file when hdr.ntotsamples > hdr.nsamples.
    /// </summary>
    class smgr
    {
        internal class summary_t
        {
            internal string path;
            internal bool is_summary_file;
            internal filehdr_t hdr;
        }

        private static readonly Interval.wifiSampleTypes[] TEXT_TYPES = {
            Interval.wifiSampleTypes.wifiState, Interval.wifiSampleTypes.wifiError,
            Interval.wifiSampleTypes.wifiConnBssid, Interval.wifiSampleTypes.wifiConnInterfaceGuid,
            Interval.wifiSampleTypes.wifiConnInterfaceCard, Interval.wifiSampleTypes.wifiConnProfile,
            Interval.wifiSampleTypes.wifiApBssid };

        internal filehdr_t hdr;
        internal modinfo_t[] Modules;
        internal procinfo_t[] Procs;
        internal List<Interval.Sample> Samples;

        internal static string strin(BinaryReader br)
        {
            int n = br.ReadInt32();
            byte[] units = br.ReadBytes(2 * n);
            if (units.Length < 2 * n)
            {
                throw new EndOfStreamException();
            }
            return Encoding.Unicode.GetString(units);
        }

        /// <summary>
        /// Reads a whole sample file; a truncated file throws.
        /// </summary>
        internal void readfile(string path)
        {
            using (BinaryReader br = new BinaryReader(File.OpenRead(path)))
            {
                hdr.restore(br);
                Modules = new modinfo_t[hdr.nmodules];
                for (int i = 0; i < Modules.Length; ++i)
                {
                    Modules[i].restore(br);
                }
                Procs = new procinfo_t[hdr.nprocs];
                for (int i = 0; i < Procs.Length; ++i)
                {
                    Procs[i].restore(br);
                }
                for (int i = 0; i < hdr.ncounters; ++i)
                {
                    strin(br);
                }
                sample_t[] records = new sample_t[hdr.nsamples];
                for (int i = 0; i < records.Length; ++i)
                {
                    records[i].restore(br);
                }
                string[] strings = new string[hdr.nstrings];
                for (int i = 0; i < strings.Length; ++i)
                {
                    strings[i] = strin(br);
                }

                Samples = new List<Interval.Sample>();
                Interval.Sample sample = null;
                foreach (sample_t record in records)
                {
                    if (record.type == sampleTypes.sampleTime)
                    {
                        sample = new Interval.Sample();
                        sample.timestamp = record.ival / 1e7;
                        Samples.Add(sample);
                    }
                    else if (record.type == sampleTypes.sampleWifi && sample != null)
                    {
                        Interval.wifi_ctrSample value = new Interval.wifi_ctrSample();
                        value.wifiType = (Interval.wifiSampleTypes)record.index;
                        value.val = (int)(record.ival >> 32);
                        if (Array.IndexOf(TEXT_TYPES, value.wifiType) >= 0)
                        {
                            value.wifiString = strings[(int)(record.ival & 0xffffffff)];
                        }
                        if (sample.wifi_ctrvals == null)
                        {
                            sample.wifi_ctrvals = new List<Interval.wifi_ctrSample>();
                        }
                        sample.wifi_ctrvals.Add(value);
                    }
                }
            }
        }

        /// <summary>
        /// The collector's sample files in the folder, with their headers read, in time order.
        /// </summary>
        internal summary_t[] samplefiles(string folder)
        {
            List<summary_t> files = new List<summary_t>();
            foreach (FileInfo fi in new DirectoryInfo(folder).GetFiles("s*" + DtScpWifiConfigSetup.FIND_DAT_V5_EXT))
            {
                summary_t file = new summary_t();
                file.path = folder + "\\" + fi.Name;
                try
                {
                    using (BinaryReader br = new BinaryReader(fi.OpenRead()))
                    {
                        file.hdr.restore(br);
                    }
                }
                catch (Exception e)
                {
                    globalData.addmsg("Warning: Exception reading the header of " + file.path + ": " + e.Message);
                    continue;
                }
                file.is_summary_file = file.hdr.ntotsamples > file.hdr.nsamples;
                files.Add(file);
            }
            files.Sort((a, b) => a.hdr.starttime.CompareTo(b.hdr.starttime));
            return files.ToArray();
        }
    }
}
