/*
 * Defines the binary record layouts of a sample file and the readers that fill them. Each restore
 * method reads its fields from a BinaryReader in a fixed order, so the reads must match the file's
 * byte layout exactly, and one misplaced read shifts every field after it. Which header fields are
 * present depends on the file version. 64-bit times are built from two 32-bit halves by
 * utils.cvtfiletime, and utils also turns packed version numbers and file times into text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Analyzer
{
	// The VS_FIXEDFILEINFO structure is a Win32 
	// structure that contains build, patch, and subversion information 
	// for a binary file in the Win2K/WinXP/Win2003/Vista/Server ...  operating systems.
	struct VS_FIXEDFILEINFO
	{
		internal Int32 dwSignature;
		internal Int32 dwStrucVersion;
		internal Int32 dwFileVersionMS;
		internal Int32 dwFileVersionLS;
		internal Int32 dwProductVersionMS;
		internal Int32 dwProductVersionLS;
		internal Int32 dwFileFlagsMask;
		internal Int32 dwFileFlags;
		internal Int32 dwFileOS;
		internal Int32 dwFileType;
		internal Int32 dwFileSubtype;
        internal Int64 filetime;

        /// <summary>
        /// Reads eleven 32-bit fields and then an 8-byte time, 52 bytes in all.
        /// </summary>
        internal void restore(BinaryReader br)
        {
            dwSignature = br.ReadInt32();
            dwStrucVersion = br.ReadInt32();
            dwFileVersionMS = br.ReadInt32();
            dwFileVersionLS = br.ReadInt32();
            dwProductVersionMS = br.ReadInt32();
            dwProductVersionLS = br.ReadInt32();
            dwFileFlagsMask = br.ReadInt32();
            dwFileFlags = br.ReadInt32();
            dwFileOS = br.ReadInt32();
            dwFileType = br.ReadInt32();
            dwFileSubtype = br.ReadInt32();
            filetime = utils.cvtfiletime(br);
        }
	}
	
	struct sample_t
	{
		internal ushort flags;	/* see sampleBits */
		internal sampleTypes type;
		internal uint index;		/* procid or module index */
		internal UInt64 ival;		/* integer sample */
		internal double dval;		/* double sample */

        /// <summary>
        /// Every record is 16 bytes: the last 8 bytes are a double for counter samples and an
        /// unsigned integer for other types, so only one of dval and ival is set.
        /// </summary>
        internal void restore(BinaryReader br)
        {
            flags = br.ReadUInt16();
            type = (sampleTypes)br.ReadUInt16();
            index = br.ReadUInt32();
            if (type == sampleTypes.sampleCtr)
            {
                dval = br.ReadDouble();
            }
            else
            {
                ival = br.ReadUInt64();
            }						
        }
	};

	struct modinfo_t
	{
		internal string modname;     /* base name of file */
		internal string filename;    /* full path to file */
		internal VS_FIXEDFILEINFO version;
		internal Int64 filesize;		/* binary size of module */
		internal Int64 filetime;			/* creation time of module */

        /// <summary>
        /// The 52-byte version block and two 64-bit values come before the two strings.
        /// </summary>
        internal void restore(BinaryReader br)
        {
            version.restore(br);
            filesize = br.ReadInt64();
            filetime = utils.cvtfiletime(br);
            modname = smgr.strin(br);
            filename = smgr.strin(br);
        }
	};

	struct pmodinfo_t
	{
		internal Int32 module;
		internal UInt64 timestamp;

        /// <summary>
        /// 12 bytes: a 4-byte module index, then an 8-byte timestamp.
        /// </summary>
        internal void restore(BinaryReader br)
        {
            module = br.ReadInt32();
            timestamp = br.ReadUInt64();
        }
	};

	struct procinfo_t
	{
		internal Int32 main_module;		/* main executable module for process */
		internal Int64 starttime;		/* filetime (not system) of process start time */
		internal Int64 endtime;			/* filetime (not system) of process end time */
		internal UInt64[] stats;			/* sum of per-sample statistics */
		internal procBits flags;
		internal Int32 parent;          /* parent process */
		internal String sid;            /* U - S-R_A_L_1 - S_S_IA_NSA (where A is a count that goes up as each user has logged in). */

		/* transient data for aggregation */
		internal Dictionary<int, pmodinfo_t> modules;
		/// <summary>
		/// restore does not read type, alg, stop_aggregation, nchildren or processed, so they keep
		/// default values after it.
		/// </summary>
		internal processType type;
		internal processTypeAlgorithm alg;
		internal bool stop_aggregation;
		internal Int32 nchildren;
		internal bool processed;
        internal ulong timeseen;
        internal ulong lasttime;

        internal void restore(BinaryReader br)
        {
            main_module = br.ReadInt32();
            starttime = utils.cvtfiletime(br);
            endtime = utils.cvtfiletime(br);
            flags = (procBits)br.ReadUInt32();
            // Clears bit 31, so only the lower 31 flag bits are kept.
            flags &= (procBits)0x7FFFFFFF;
            stats = new UInt64[(uint)smpl_meas_procs.NUM_MEAS_PROCS_STATS];
            for (int i = 0; i < (uint)smpl_meas_procs.NUM_MEAS_PROCS_STATS; ++i)
            {
                stats[i] = br.ReadUInt64();
            }
            parent = br.ReadInt32();
            sid = smgr.strin(br);
            UInt32 n = br.ReadUInt32();
            modules = new Dictionary<int, pmodinfo_t>();
            // Entries are keyed by module index, so a repeated index keeps the last entry read.
            for (int i = 0; i < n; ++i)
            {
                pmodinfo_t pi = new pmodinfo_t();
                pi.restore(br);
                modules[pi.module] = pi;
            }   
            // Dummy processes won't have any modules
            if ((flags & procBits.bitDummyProc) == 0) 
            {
                // A non-dummy process needs an entry for main_module, or the dictionary lookup
                // throws KeyNotFoundException; both times start at that module's timestamp.
                timeseen = lasttime = modules[main_module].timestamp;
            }
        }
	};

	
	struct filehdr_t
	{
		internal Int32 version;
		internal UInt32 size;
		internal UInt32 nmodules;
		internal UInt32 nprocs;
		internal UInt32 ncounters;
		internal UInt32 nsamples;
		internal UInt32 ntotsamples;
		internal Int64 starttime;           
		internal Int64 endtime;             
		internal UInt64 pcFrequency;
		internal Int32 ncores;
		internal Int32 nstrings;

        /// <summary>
        /// Older versions have shorter headers: ncores is read only from version 3 on and nstrings
        /// only from version 5 on; when absent, each is set to 0.
        /// </summary>
        internal void restore(BinaryReader br)
        {
            version = br.ReadInt32();
            size = br.ReadUInt32();
            nmodules = br.ReadUInt32();
            nprocs = br.ReadUInt32();
            ncounters = br.ReadUInt32();
            nsamples = br.ReadUInt32();
            ntotsamples = br.ReadUInt32();
            starttime = utils.cvtfiletime(br);
            endtime = utils.cvtfiletime(br);
            pcFrequency = br.ReadUInt64();
            if (version > 2)
            { 
                ncores = br.ReadInt32();
            }
            else
            {
                ncores = 0;
            }
            if (version >= 5)
            {
                nstrings = br.ReadInt32();
            }
            else
            {
                nstrings = 0;
            }
        }
	}

    class utils
    {
        internal static string cvtversion(Int32 ms, Int32 ls)
        {
            Int32 m1 = (ms >> 16) & 0xffff;
            Int32 m2 = ms & 0xffff;
            Int32 l1 = (ls >> 16) & 0xffff;
            Int32 l2 = ls & 0xffff;

            return (m1.ToString() + "." + m2.ToString() + "." + l1.ToString() + "." + l2.ToString());
        }

        /// <summary>
        /// Reads the low word first, then the high word: high 1 and low 5 give 4294967301.
        /// </summary>
        internal static long cvtfiletime(BinaryReader br)
        {
            uint low = br.ReadUInt32();
            uint high = br.ReadUInt32();
            return ((long)high << 32) | low;
        }

        internal static string cvtdate(long time)
        {
            // 0 gives ""; any other value is shown as local time in the current culture's format.
            if (time == 0)
            {
                return "";
            }
            return (System.DateTime.FromFileTime(time)).ToString();
        }
    }  
}
