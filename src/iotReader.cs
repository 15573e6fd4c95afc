/*
 * Restores the saved access-point file into the shared ApHash and ApRegistry. ReadFile first reads
 * the "[AccessPoints]" section, which restores BSSID and id pairs. It then reads the "[Locales]"
 * section, whose ids are resolved back to BSSIDs and chained into locale rings; the order matters
 * because locale lines need the pairs already restored. A line that fails to parse throws a
 * ReptReadException, and ReadFile then deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Analyzer
{
    class ReptReadException : System.Exception
    {
        public ReptReadException(string message) : base(message) { }
    }
    
    public class ApFileRestore
    {
        public string Filename;
        public bool ValidTD5File;
        static CultureInfo enCultureInfo;

        public ApSection apSection;
        public LocaleSection localeSection;
        ReptSection endOfFileSection;

        /// <summary>
        /// Static so the nested section parsers can reach them; each constructor replaces them for
        /// every instance.
        /// </summary>
        public static ApHash apHash;
        public static ApRegistry apRegistry;

        public ApFileRestore(ApHash _apHash, ApRegistry _apRegistry)
        {
            Filename = null;
            ValidTD5File = false;
            apHash = _apHash;
            apRegistry = _apRegistry;

            apSection = new ApSection();
            localeSection = new LocaleSection();
            endOfFileSection = new ReptSection();
            endOfFileSection.name = "[EndOfFile]";

            enCultureInfo = new CultureInfo("en-US");
        }

        public void ReadFile(Interval.dtConfigInfo DtConfig)
        {
            string pathname = DtConfig.DirName + "\\" + DtConfig.ApFileName;
            StreamReader sr = null;
            try
            {
                // A missing file is not an error: nothing is restored and ValidTD5File stays
                // false.
                if (!File.Exists(pathname)) return;
                
                sr = new StreamReader(pathname);
                string linestr = null;
                char[] iosep = ",".ToCharArray();
                string[] splitter = null;

                linestr = sr.ReadLine();
                // linestr is passed by reference, so the second call starts on the line that
                // stopped the first section, the "[Locales]" header.
                ParseReptSection(apSection, localeSection, pathname, sr, ref linestr, iosep, ref splitter);

                ParseReptSection(localeSection, endOfFileSection, pathname, sr, ref linestr, iosep, ref splitter);
                ValidTD5File = true;
                sr.Close();
            }
            catch (Exception e)
            {
                if (sr != null) sr.Close();
                globalData.addmsg("ApFileRestore Failed: <" + pathname + ">. Message: " + e.Message);
                // A file that fails to parse is logged and deleted, so the next run starts without
                // it.
                DirectoryInfo theDir = new DirectoryInfo(DtConfig.DirName);
                FileInfo[] ApFiles = theDir.GetFiles(DtConfig.ApFileName);
                foreach (var fInfo in ApFiles) fInfo.Delete();

            }
        }

        /// <summary>
        /// Expects the current line, after any blank lines, to start with this section's name. It
        /// then parses rows until the end of the file or a line starting with the next section's
        /// name, and the stopping line stays in linestr for the caller.
        /// </summary>
        public void ParseReptSection(ReptSection ReptSection, ReptSection NextReptSection, string filename, StreamReader sr, ref string linestr,
            char[] delimiter, ref string[] splitter)
        {
            // Find ReportSection
            while (linestr == "")
            {
                linestr = sr.ReadLine();
            }
            // If the file ends while blank lines are being skipped, linestr is null and StartsWith
            // throws, which ReadFile handles like a corrupt file.
            if (!linestr.StartsWith(ReptSection.Name()))
            {
                throw new ReptReadException("ApFileRestore Failed: <" + filename + ">. Corrupted File at " +
                    ReptSection.Name() + ". Linestr:<" + linestr + ">");
            }

            linestr = sr.ReadLine();
            while ((linestr != null) && (linestr != "")
                    && !linestr.StartsWith(NextReptSection.Name()))
            {
                try
                {
                    splitter = linestr.Split(delimiter);
                    ReptSection.ReportParser(splitter);
                }
                catch (Exception e)
                {
                    throw new ReptReadException("ApFileRestore Failed: <" + filename + ">. Corrupted File at " +
                        ReptSection.Name() + ". Linestr:<" + linestr + ">. Message: <" + e.Message + ">.");
                }
                // Blank lines between rows are skipped, so only a blank line directly after the
                // header ends the section early.
                do
                {
                    linestr = sr.ReadLine();
                }
                while ((linestr != null) && (linestr == "")
                    && !linestr.StartsWith(NextReptSection.Name()));
            }
        }

        public class ReptSection
        {
            public string name;
            virtual public string Name() { return name; }
            public virtual void ReportParser(string[] splitter) { }
        }

        public class ReptRow
        {
            public virtual void ReportParser(string[] splitter) { }
            /// <summary>
            /// Reads the fields after nrBase as bin and amount pairs: with 7 fields and nrBase 3,
            /// the bins come from fields 3 and 5 and the amounts from fields 4 and 6. An odd
            /// remainder throws, and numbers parse with the current culture.
            /// </summary>
            public virtual void HistoParseSparse(string[] fields, int nrBase, out string[] bin, out double[] amt)
            {
                int rem;
                int n = Math.DivRem(fields.Length - nrBase, 2, out rem);
                if (rem != 0)
                {
                    throw new ReptReadException("WifiStateRept Failed: Parsing -- odd number of fields for sparse histogram.");
                }
                bin = new string[n];
                amt = new double[n];
                for (int i = 0; i < n; ++i)
                {
                    bin[i] = fields[nrBase + 2 * i];
                    amt[i] = System.Double.Parse(fields[nrBase + 2 * i + 1]);
                }
            }

            public virtual void HistoParse(string[] fields, int nrBase, int n, out double[] amt)
            {
                amt = new double[n];
                for (int i = 0; i < n; ++i)
                {
                    amt[i] = System.Double.Parse(fields[nrBase + i]);
                }
            }
        }


        public class ApSection : ReptSection
        {
            public List<ApRept> Rows = new List<ApRept>();
            /// <summary>
            /// This field hides the base class name, so Name() is overridden to return it.
            /// </summary>
            public string name = "[AccessPoints]";

            override public string Name() { return name; }

            /*
          [Ap]            ap_data_id
          [Bssid]         bssid
        */
            public override void ReportParser(string[] splitter)
            {
                ApRept row = new ApRept();
                row.ReptParse(splitter);
                // Each row registers its BSSID and id pair with the shared ApHash.
                ApFileRestore.apHash.RestoreApHash(row._Bssid, row._ApId);
            }
        }

        public class ApRept : ReptRow
        {
            internal string _Bssid;
            internal string _ApId;

            public ApFileRestore.ApRept ReptParse(string[] fields)
            {
                _Bssid = fields[0];
                _ApId = fields[1];
                return this;
            }
        }

        public class LocaleSection : ReptSection
        {
            public List<LocaleRept> Rows = new List<LocaleRept>();
            public string name = "[Locales]";

            override public string Name() { return name; }

            /*
          [Locale]        locale
          [Apnname]       ApId...
        */
            public override void ReportParser(string[] splitter)
            {
                LocaleRept row = new LocaleRept();
                Rows.Add(row.ReptParse(splitter));

                ApData currLocaleAp = null;

                string localeName = row._Locale;
                string bssid;
                // The chain starts at null, so the first resolved id creates a locale with the
                // saved name and each later id joins it through RestoreAp. An id that resolves to
                // an empty string is skipped without breaking the chain.
                foreach (string hash in row._ApIds)
                {
                    bssid = ApFileRestore.apHash.GetBssid(hash);
                    if ("" != bssid)
                    {
                        currLocaleAp = ApFileRestore.apRegistry.RestoreAp(bssid, currLocaleAp, localeName);
                    }
                }

            }
        }

        public class LocaleRept : ReptRow
        {
            internal string _Locale;
            internal List<string> _ApIds = new List<string>();

            /// <summary>
            /// The first field is the locale name, and every further field is an id, in the order
            /// written.
            /// </summary>
            public ApFileRestore.LocaleRept ReptParse(string[] fields)
            {
                _Locale = fields[0];
                for (int i = 1; i < fields.Length; ++i)
                {
                    _ApIds.Add(fields[i]);
                }
                return this;
            }
        }


    }
}
