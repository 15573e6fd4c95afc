/*
 * Reads foreground-application reports from the user-log folder and merges them; it also holds the
 * writers for the summary file's sections. ReadFile goes through every file matching the
 * configured pattern. Each file must hold a "[FgndExeWinSize]" section followed directly by a
 * "[FgndExeTime]" section. Rows are parsed into dictionaries keyed by date and lowercase
 * executable name, and repeated keys are summed. The SummarySaveDescriptor writers send headers,
 * access-point tables, locale rings and connection histograms to a StreamWriter, and the static
 * brief flag switches every writer between compact and labelled output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Analyzer
{
    public class FgndTimeTdtReader
    {
        public String Filename;
        public bool ValidTD5File;
        /// <summary>
        /// Static and reassigned by every constructor; the nested row classes parse with it, so a
        /// reader must be constructed before any row is parsed.
        /// </summary>
        static CultureInfo enCultureInfo;
        public Guid BattReptID;

        /// <summary>
        /// These two objects are reused for every file ReadFile reads, so rows from all files
        /// accumulate in them.
        /// </summary>
        public FgndWindow fgndWindow;
        public FgndTime fgndTime;

        public FgndTimeTdtReader()
        {
            ValidTD5File = false;
            fgndWindow = new FgndWindow();
            fgndTime = new FgndTime();
            enCultureInfo = new CultureInfo("en-US");
        }

        public FgndReports ReadFile(Interval.dtConfigInfo DtConfig)
        {
            FgndReports reports = new FgndReports();
            string pathname = "Unknown";

            DirectoryInfo theDir = new DirectoryInfo(DtConfig.DirName + DtScpWifiConfigSetup.USERLOGS_DIR);
            // A missing log folder returns reports whose two sections are both null, not an error.
            if (!theDir.Exists) return reports;

            FileInfo[] fgndFiles = theDir.GetFiles(DtConfig.FindFgndFiles);
            foreach (var fgndfilename in fgndFiles)
            {
                pathname = fgndfilename.FullName;
                StreamReader sr = null;
                try
                {
                    if (pathname == "Unknown")
                    {
                        globalData.addmsg("FgndReadFile Failed, fgnd file not found: <" + pathname + ">");
                        return reports;
                    }
                    sr = new StreamReader(pathname);
                    string linestr = null;
                    char[] iosep = ",".ToCharArray();
                    string[] splitter = null;

                    // Skips everything before the window section header. If the file ends first,
                    // ReadLine returns null and StartsWith throws, which the outer catch turns
                    // into a ReptReadException.
                    do
                    {
                        linestr = sr.ReadLine();
                    }
                    while (!linestr.StartsWith(fgndWindow.name));

                    if (!linestr.StartsWith(fgndWindow.name))
                    {
                        throw new ReptReadException("FgndReadFile Failed: <" + pathname + ">. Corrupted File at " +
                            fgndWindow.name + ". Linestr:<" + linestr + ">");
                    }

                    linestr = sr.ReadLine();
                    // Window rows run until a blank line, the end of the file or the time section
                    // header; whichever line stops the loop stays in linestr and is checked next.
                    while ((linestr != null) && (linestr != "")
                            && !linestr.StartsWith(fgndTime.name))
                    {
                        try
                        {
                            splitter = linestr.Split(iosep);
                            fgndWindow.ReportParser(splitter);
                        }
                        catch (Exception e)
                        {
                            throw new ReptReadException("FgndReadFile Failed: <" + pathname + ">. Corrupted File at " +
                                fgndWindow.name + ". Linestr:<" + linestr + ">. Message: <" + e.Message + ">.");
                        }
                        linestr = sr.ReadLine();
                    }

                    // The time section must follow with no blank line in between. A blank line
                    // fails this check and the end of the file throws on the null line; both end
                    // in a ReptReadException.
                    if (!(linestr.StartsWith(fgndTime.name)))
                    {
                        throw new ReptReadException("BattFgndReadFile Failed: <" + pathname + ">. Corrupted File at " +
                            fgndTime.name + ". Linestr:<" + linestr + ">");
                    }

                    linestr = sr.ReadLine();
                    while ((linestr != null) && (linestr != ""))
                    {
                        try
                        {
                            splitter = linestr.Split(iosep);
                            fgndTime.ReportParser(splitter);
                        }
                        catch (Exception e)
                        {
                            throw new ReptReadException("FgndReadFile Failed: <" + pathname + ">. Corrupted File at " +
                                fgndTime.name + ". Linestr:<" + linestr + ">. Message: <" + e.Message + ">.");
                        }
                        linestr = sr.ReadLine();
                    }

                    
                    // Both assignments point at the same shared objects on every pass, so after
                    // the loop the reports hold the merged rows of every file read.
                    reports.windows = fgndWindow;  // Last One Wins.
                    reports.times = fgndTime;
                    ValidTD5File = true;
                    sr.Close();
                }
                catch (Exception e)
                {
                    // A failure in any file is logged and rethrown, so the remaining files are not
                    // read and the caller receives no reports.
                    globalData.addmsg("FgndReadFile Failed: <" + pathname + ">. Message: " + e.Message);
                    throw new ReptReadException("FgndReadFile Failed: <" + pathname + ">. Message: " + e.Message);
                }
                finally
                {
                    // Runs on both paths; closing a StreamReader that is already closed has no
                    // effect.
                    if (sr != null) sr.Close();
                }
            }
            return reports;
        }

        /// <summary>
        /// One window-size row, whose fields 4 to 8 hold five histogram counts.
        /// </summary>
        public class FgndWindowReptRow
        {
            internal const int _nrHistoField = 4;
            internal DateTime _Date;
            internal string _ExeNamelc;
            internal double _nrSamples;
            internal double _AveFracDesktop;
            internal double[] _BinLim = new double[] { 0, 25, 50, 75, 100 };
            internal int nrHistEntries = 5; // 0, 25, 50, 75 and Above 75
            internal double[] _Samples;

            public void ReptParse(string[] fields)
            {
                // [ 0]  Date,ExeName,NrSamples,AveFracDesktop, [4]BinLimit:0, [5]25, [6]50, [7]75, [8]Above 75,
                _Date = DateTime.ParseExact(fields[0], "MM/dd/yyyy", enCultureInfo);
                // Lowercasing makes executable names that differ only in case merge into one
                // dictionary entry.
                _ExeNamelc = (fields[1].ToLowerInvariant());
                _nrSamples = Double.Parse(fields[2], enCultureInfo);
                _AveFracDesktop = Double.Parse(fields[3], enCultureInfo);
                // The histogram reads fields 4 to 8.
                HistoParse(fields, FgndWindowReptRow._nrHistoField, nrHistEntries, out _Samples);
            }

            /// <summary>
            /// Reads n consecutive numbers starting at nrBase; a short row makes the indexing
            /// throw, which ReadFile reports as a corrupt line.
            /// </summary>
            public virtual void HistoParse(string[] fields, int nrBase, int n, out double[] amt)
            {
                amt = new double[n];
                for (int i = 0; i < n; ++i)
                {
                    amt[i] = Double.Parse(fields[nrBase + i], enCultureInfo);
                }
            }
        }
        public class FgndWindow
        {
            public SortedDictionary<DateTime, SortedDictionary<string, FgndWindowReptRow>> date_exe_sizeDict = new SortedDictionary<DateTime, SortedDictionary<string, FgndWindowReptRow>>();
            public string name = "[FgndExeWinSize]";

            /// <summary>
            /// Parses one comma-split row and files it under its date, then under its executable
            /// name.
            /// </summary>
            public void ReportParser(string[] splitter)
            {
                FgndWindowReptRow row = new FgndWindowReptRow();
                row.ReptParse(splitter);

                // Dictionary of Date
                if (!date_exe_sizeDict.ContainsKey(row._Date))
                {
                    date_exe_sizeDict.Add(row._Date, new SortedDictionary<string, FgndWindowReptRow>());
                }
                if (!date_exe_sizeDict[row._Date].ContainsKey(row._ExeNamelc))
                {
                    date_exe_sizeDict[row._Date].Add(row._ExeNamelc, row);
                }
                else
                {
                    // Exists -- Sum
                    FgndWindowReptRow sum = date_exe_sizeDict[row._Date][row._ExeNamelc];
                    // Merging keeps a sample-weighted average: 10 samples at 0.5 plus 30 samples
                    // at 0.9 give (5 + 27) / 40 = 0.8 over 40 samples. If both counts are zero,
                    // the average becomes NaN.
                    sum._AveFracDesktop = (sum._nrSamples * sum._AveFracDesktop
                                            + row._nrSamples * row._AveFracDesktop)
                                            / (sum._nrSamples + row._nrSamples);
                    sum._nrSamples += row._nrSamples;
                    // Histogram counts add bin by bin, updating the stored row's array in place.
                    for (int i = 0; i < row._Samples.Length; ++i)
                    {
                        sum._Samples[i] += row._Samples[i];
                    }
                }

            }
        }
        /// <summary>
        /// One foreground-time row holding a date, an executable name and a total in seconds.
        /// </summary>
        public class FgndTimeReptRow
        {
            public DateTime _Date;
            public string _ExeNamelc;
            public double _TotSec;
            public void ReptParse(string[] fields)
            {
                _Date = DateTime.ParseExact(fields[0], "MM/dd/yyyy", enCultureInfo);
                _ExeNamelc = (fields[1].ToLowerInvariant());
                _TotSec = Double.Parse(fields[2], enCultureInfo);
            }
        }
        public class FgndTime
        {
            public SortedDictionary<DateTime, SortedDictionary<string, FgndTimeReptRow>> date_exe_timeDict = new SortedDictionary<DateTime, SortedDictionary<string, FgndTimeReptRow>>();
            public string name = "[FgndExeTime]";

            public void ReportParser(string[] splitter)
            {
                FgndTimeReptRow row = new FgndTimeReptRow();
                row.ReptParse(splitter);

                // Dictionary of Date
                if (!date_exe_timeDict.ContainsKey(row._Date))
                {
                    date_exe_timeDict.Add(row._Date, new SortedDictionary<string, FgndTimeReptRow>());
                }
                if (!date_exe_timeDict[row._Date].ContainsKey(row._ExeNamelc))
                {
                    date_exe_timeDict[row._Date].Add(row._ExeNamelc, row);
                }
                else
                {
                    // Exists -- Sum
                    FgndTimeReptRow sum = date_exe_timeDict[row._Date][row._ExeNamelc];
                    // Repeated date and executable pairs add their seconds together.
                    sum._TotSec += row._TotSec;
                }

            }
        }
        /// <summary>
        /// Holds the merged sections; both stay null when no file was read.
        /// </summary>
        public class FgndReports
        {
            public FgndTime times;
            public FgndWindow windows;
        }


    }

    /// <summary>
    /// Base for the section writers. Each subclass sets sw and header, and because brief is static,
    /// switching it changes the format of every writer at once.
    /// </summary>
    public class SummarySaveDescriptor
    {
        public StreamWriter sw;
        public static bool brief;
        public string header;
        /// <summary>
        /// The escaped slashes and colons are literal, so dates keep these separators whatever the
        /// current culture.
        /// </summary>
        public string dateFormat = @"MM\/dd\/yyyy";
        public string dateTimeFormat = @"MM\/dd\/yyyy HH\:mm\:ss";

        /// <summary>
        /// Writes one line per date: the sample count, the average bin, then the bins.
        /// </summary>
        public void WriteHistogram(string apId, SortedDictionary<DateTime, SortedDictionary<int, int>> histograms)
        {
            // The average is the count-weighted mean of the bin keys: bins -70:2 and -60:3 give 5
            // samples and -320 / 5 = -64. An empty histogram divides by zero and writes NaN.
            int samples;
            double sum;
            foreach (var kvp in histograms)
            {
                samples = 0;
                sum = 0;
                foreach (var hist in kvp.Value)
                {
                    samples += hist.Value;
                    sum += (double)hist.Key * hist.Value;
                }
                sw.Write("{0},{1},{2},{3}", kvp.Key.ToString(dateFormat), apId, samples, sum / samples);
                // Brief output writes each bin as ",key,count", and full output writes it as ",
                // [key,count]".
                string s = (SummarySaveDescriptor.brief) ? ",{0},{1}" : ",  [{0},{1}]";
                foreach (var hist in kvp.Value)
                {
                    sw.Write(s, hist.Key, hist.Value);
                }
                sw.WriteLine();
            }

        }

        /// <summary>
        /// Adds histogram's counts into sumHist in place and returns that same dictionary, while
        /// samples and sum cover only histogram. Example: sumHist {-60:1} with histogram {-60:2,
        /// -50:1} becomes {-50:1, -60:3}, with samples 3 and sum -170.
        /// </summary>
        public SortedDictionary<int, int> ReduceHistogram(string apId, out int samples, out double sum, SortedDictionary<int, int> sumHist, SortedDictionary<int, int> histogram)
        {
            samples = 0;
            sum = 0;
            foreach (var hist in histogram)
            {
                samples += hist.Value;
                if (!sumHist.ContainsKey(hist.Key))
                {
                    sumHist.Add(hist.Key, 0);
                }
                sum += (double)hist.Key * hist.Value;
                sumHist[hist.Key] += hist.Value;
            }
            return sumHist;
        }
    }

    /// <summary>
    /// Header section: the tag line, then one line with the serial number, model, component and
    /// requested interval.
    /// </summary>
    public class HeaderSave : SummarySaveDescriptor
    {
        public HeaderSave(StreamWriter __sw)
        {
            sw = __sw;
            header = "[HeaderV5]";
        }

        public string GetHeaderStr()
        {
            // In brief mode only the bare tag is written, with no column names.
            return (header +
                (SummarySaveDescriptor.brief ? "" : "SerialNum,Model,Component,IntervalStart,IntervalEnd"));
        }

        public void WriteHeaderStream(Interval.dtConfigInfo DtConfig, Interval.dtSysInfo MySysInfo,
                                                    string Component, DateTime RequestedIntervalStart, DateTime RequestedIntervalEnd)
        {
            sw.WriteLine(this.GetHeaderStr());
            sw.WriteLine("{0},{1},{2},{3},{4}", MySysInfo.SerialNum, MySysInfo.Model,
                Component, RequestedIntervalStart.ToString(this.dateTimeFormat), RequestedIntervalEnd.ToString(this.dateTimeFormat));
        }

    }

    public class ApFileSave : SummarySaveDescriptor
    {
        public ApFileSave(StreamWriter __sw)
        {
            sw = __sw;
            header = "[AccessPoints]";
        }

        public string GetHeaderStr() { return header + "AccessPoint,ApId,..."; }

        public void WriteHeaderStream()
        {
            sw.WriteLine(this.GetHeaderStr());
        }

        /// <summary>
        /// Writes one comma line per entry of apHash.apHashDict, then a blank line;
        /// ApSection.ReportParser reads such lines back with the first field as the BSSID and the
        /// second as the id.
        /// </summary>
        public void WriteItems(ApHash apHash)
        {
            foreach (var kvp in apHash.apHashDict)
            {
                sw.WriteLine("{0},{1}", kvp.Key, kvp.Value);
            }
            sw.WriteLine();
        }
    }

    /// <summary>
    /// Writes each locale ring as one line: the locale name, then the ids of its members.
    /// </summary>
    public class ApFileLocaleSave : SummarySaveDescriptor
    {
        public ApFileLocaleSave(StreamWriter __sw)
        {
            sw = __sw;
            header = "[Locales]";
        }

        public string GetHeaderStr() { return header + "LocaleName,ApId,ApId,..."; }

        public void WriteHeaderStream(string stampHeader)
        {
            // Full output separates this section from the previous one with a blank line.
            if (!SummarySaveDescriptor.brief) sw.WriteLine();
            sw.WriteLine(stampHeader + this.GetHeaderStr());
        }

        public void WriteItems(ApRegistry apRegistry)
        {
            // The first pass resets every locale's mark, so marks left from an earlier save do not
            // suppress any lines.
            foreach (var kvp in apRegistry.apDict)
            {
                if (kvp.Value.locale != null) kvp.Value.locale.visit = "touch";
            }
            // For a ring A→B→C→A under Locale3, entry A writes "Locale3,A,B,C" and marks the
            // locales of B and C "filed"; later entries whose locale carries that mark are
            // skipped. The walk needs every ring to lead back to its starting entry.
            foreach (var kvp in apRegistry.apDict)
            {
                // Walk One Locale
                if (kvp.Value.locale != null)
                {
                    if (kvp.Value.locale.visit == "filed") continue;
                    sw.Write("{0},{1}", kvp.Value.locale.name, kvp.Value.apId);
                    ApData walkLocale = kvp.Value.anotherApInLocale;
                    while (walkLocale != kvp.Value)
                    {
                        sw.Write(",{0}", walkLocale.apId);
                        walkLocale.locale.visit = "filed";
                        walkLocale = walkLocale.anotherApInLocale;
                    }
                    sw.WriteLine();
                }
            }
        }
    }

    public class WifiConnectedSave : SummarySaveDescriptor
    {
        public WifiConnectedSave(StreamWriter __sw)
        {
            sw = __sw;
            header = "[WifiConnected]";
        }

        public string GetHeaderStr() { return header + ((SummarySaveDescriptor.brief) ? "" : "AccessPoint,'TimeConnected:',Samples,Average,Time Connected SPARSE HISTOGRAM[Time,Count]EXPONENTIAL, 'LastRSS:',Samples,Average,LastRSS SPARSE HISTOGRAM[Time,Count]EXPONENTIAL"); }

        public void WriteHeaderStream()
        {
            if (!SummarySaveDescriptor.brief) sw.WriteLine();
            sw.WriteLine(this.GetHeaderStr());
        }

        /// <summary>
        /// For each access point, writes the time-connected histogram and then the last-signal
        /// histogram from lastRssDict, which must hold the same key.
        /// </summary>
        public void WriteItems(WifiConnectedTable wifiConnectedTable)
        {
            string s;
            int samples;
            double sum;
            foreach (var kvp in wifiConnectedTable.connectedDict)
            {
                samples = 0;
                sum = 0;
                foreach (var hist in kvp.Value)
                {
                    samples += hist.Value;
                    // Each bin key is taken as the start of a bin ending at twice the key and is
                    // weighted by its midpoint, 1.5 times the key: a key of 4 with 3 samples adds
                    // 18.
                    sum += (hist.Key + 2d * hist.Key) / 2d * hist.Value;
                }

                sw.Write("{0},{1},{2},{3}", kvp.Key, "Time Connected:", samples, sum / samples);
                s = (SummarySaveDescriptor.brief) ? ",{0},{1}" : ",  [{0},{1}]";
                foreach (var hist in kvp.Value)
                {
                    sw.Write(s, hist.Key, hist.Value);
                }

                samples = 0;
                sum = 0;
                foreach (var hist in wifiConnectedTable.lastRssDict[kvp.Key])
                {
                    samples += hist.Value;
                    sum += (hist.Key + 2d * hist.Key) / 2d * hist.Value;
                }

                sw.Write("{0},{1},{2}", "LastRSS:", samples, sum / samples);
                s = (SummarySaveDescriptor.brief) ? ",{0},{1}" : ",  [{0},{1}]";
                foreach (var hist in wifiConnectedTable.lastRssDict[kvp.Key])
                {
                    sw.Write(s, hist.Key, hist.Value);
                }

                sw.WriteLine();
            }
        }
    }

}
