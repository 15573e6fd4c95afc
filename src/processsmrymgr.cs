/*
 * Aggregates per-process statistics from a series of binary sample files into one summary per
 * calendar day, then writes those summaries as a CSV-like .plist text file that starts with a
 * system-info header. incorporateASampleFile is called once per sample file. It starts a new day
 * when a file begins after 23:59:59 of the day in progress, rebuilds a per-file map from module
 * name to version, and folds every process into the current day's dictionary, which is keyed by
 * process name and version. saveProcessSummary comes after all files are incorporated: it adds the
 * day in progress to the list of days, writes the header and one block per day, and can copy the
 * result to an upload folder. Foreground times from a separate report object are merged into each
 * process row while it is written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Security.Permissions;
using System.Management;

/* This class maintains a list of processes.  Each process has a process summary plus deltas
 * of the above process summary.  The summary plus these deltas result in the current summary.
 * 
 * The significance of having deltas is that we can then remember from when and for what period
 * the process ran.  We can also aggregate data for a process over different time periods and
 * collectively report aggregated data for a process for those different time periods.
 * 
 * There is one main method used by analyze, and that is "incorporateASampleFile".  The rest are
 * just helper methods :)
 */

namespace Analyzer
{
    /// <summary>
    /// Keeps state across calls: the day in progress, its start, end and total time, the list of
    /// finished days, and the module map of the current file; one instance should see all files
    /// before saving.
    /// </summary>
    class ProcessSmryMgr
    {
        /** A plist file accepts a CSV as its data.
         */
        public const string PLIST_FILE_POSTFIX = ".plist";
        /// <summary>
        /// Compared with StartsWith against the lowercased module name; matching processes get
        /// their start second appended to the key, so each instance is reported on its own row.
        /// </summary>
        public const string WWAHOST_EXE = "wwahost.exe";
        /// <summary>
        /// Version used when a process's main module name is not in the current file's module map.
        /// </summary>
        private const string DEFAULT_MODULE_VERSION = "0.0.0.0";
        private const string PROCESS_DATA_DELIM = ","; // Do not change unless you want to go thru/change all the CSV outputs:)
        /// <summary>
        /// Column order must match each row: saveProcessSummary writes name and version, and
        /// procSmryInOutputFormat writes the other twelve fields in this order.
        /// </summary>
        private const string PROC_SMRY_COLUMNS = "processName,processVer,processType," +
            "firstStartTime,totalTimeRun,numRuns,cpu(kernel)_sec,cpu(user)_sec," +
            "IObytes(read),IObytes(write),IObytes(other),pagefaults," +
            "processDesc,processCompany";

        /// <summary>
        /// Machine-wide facts for the file header, gathered from WMI, the registry and the current
        /// culture when an instance is constructed.
        /// </summary>
        internal class BasicSystemInfo
        {
            /// <summary>
            /// Sum of the Capacity values of all memory modules; stays 0 if an earlier step of the
            /// constructor throws.
            /// </summary>
            internal ulong RAM_installed;
            /// <summary>
            /// Offset of local time from UTC in seconds, as text, e.g. "-28800" for eight hours
            /// behind UTC.
            /// </summary>
            internal string baseUTCOffset_sec = "";
            internal string locale = "";
            internal string OS_version = "";
            internal string OS_servicePack = "";
            /// <summary>
            /// Keeps "n/a" when no browser entry can be read.
            /// </summary>
            internal string defaultBrowser = "n/a";

            public BasicSystemInfo()
            {
                // Steps run in order, and one exception skips every later step, so the fields
                // after the failing one keep their initial defaults; the failure is only logged.
                try
                {
                    TimeSpan utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now.ToLocalTime());
                    this.baseUTCOffset_sec = utcOffset.TotalSeconds.ToString();
                    this.locale = CultureInfo.CurrentCulture.ToString();
                    this.OS_version = Environment.OSVersion.Version.ToString();
                    // Carries the graphics card description as well as the service pack, in the
                    // form "GFX:<card> SP:<pack>".
                    this.OS_servicePack = "GFX:" + getGraphicsCard() + " SP:" + Environment.OSVersion.ServicePack.ToString();
                    this.RAM_installed = countPhysicalMemory();
                    this.defaultBrowser = getDefaultBrowser();
                }
                catch (Exception e)
                {
                    globalData.addmsg("Warning: Exception inside BasicSystemInfo(): ");
                    globalData.addmsg("   " + e.ToString());
                }
            }


            /// <summary>
            /// One name=value pair per line; createFileHeader puts this text inside the
            /// &lt;header&gt; block.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sBuilder = new StringBuilder();

                sBuilder.Append("baseUTCOffset_sec=" + this.baseUTCOffset_sec + "\n");
                sBuilder.Append("locale=" + this.locale + "\n");
                sBuilder.Append("OS_version=" + this.OS_version + "\n");
                sBuilder.Append("OS_servicePack=" + this.OS_servicePack + "\n");
                sBuilder.Append("RAM_installed=" + this.RAM_installed.ToString() + "\n");
                sBuilder.Append("default_browser=" + this.defaultBrowser + "\n");

                return sBuilder.ToString();
            }

            /// <summary>
            /// Queries every Win32_PhysicalMemory instance and adds up their capacities; two 8 GB
            /// modules give 17179869184.
            /// </summary>
            private static ulong countPhysicalMemory()
            {
                ManagementObjectSearcher mosResults = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory");
                ManagementObjectCollection pmCollection = mosResults.Get();
                ulong localCapacity = 0UL;
                foreach (ManagementObject pm in pmCollection)
                {
                    localCapacity += (ulong)pm["Capacity"];
                }
                pmCollection.Dispose();
                mosResults.Dispose();
                return localCapacity;
            }

            /// <summary>
            /// Returns the Description of the last Win32_DisplayConfiguration instance found, or an
            /// empty string when the query yields none.
            /// </summary>
            private static string getGraphicsCard()
            {
                ManagementObjectSearcher mosResults = new ManagementObjectSearcher("SELECT * FROM Win32_DisplayConfiguration");
                string graphicsName = string.Empty;

                foreach (ManagementObject mo in mosResults.Get())
                {
                    foreach (PropertyData pd in mo.Properties)
                    {
                        if (pd.Name == "Description")
                        {
                            graphicsName = pd.Value.ToString();
                        }
                    }
                }
                mosResults.Dispose();
                return graphicsName;
            }

            /// <summary>
            /// Reads the per-user http association first and falls back to the machine-wide http
            /// open command; any failure, such as a missing key, is logged and leaves "n/a".
            /// </summary>
            private static string getDefaultBrowser()
            {
                string defaultBrowser = "n/a";
                RegistryKey regKey = null;
                try
                {
                    regKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice", false);

                    // If the RegKey doesn't exist we need to look under
                    // HKEY_Classes_Root

                    if (regKey == null)
                    {
                        // This fallback returns the key's default value, which is a command line
                        // rather than a program id, so the result can hold a path and arguments.
                        regKey = Registry.ClassesRoot.OpenSubKey("http\\shell\\open\\command");
                        defaultBrowser = regKey.GetValue(null, null).ToString();
                    }
                    else
                    {
                        defaultBrowser = regKey.GetValue("Progid", null).ToString();
                    }


                }
                catch (Exception e)
                {
                    globalData.addmsg("ERROR: An exception of type: " + e.GetType() +
                                        " occurred in method: " + e.TargetSite);
                }
                finally
                {
                    // Close the key
                    if (regKey != null)
                        regKey.Close();
                }

                // Strips double quotes, which a command-line value often wraps around the
                // executable path, so the header line has none.
                return defaultBrowser.Replace(@"""", "");
            }
        }


        /** This class holds the process data that needs to go into a .plist file.
         */
        internal class ProcSmryData
        {
            /// <summary>
            /// Counts only runs that started inside a sample file; it stays 0 for a process that
            /// was only ever seen already running, and the output then writes 1.
            /// </summary>
            internal ulong numRuns = 0;
            /// <summary>
            /// MaxValue means no start time has been seen yet; any real start replaces it, because
            /// only earlier starts are taken.
            /// </summary>
            internal DateTime firstStartTime = DateTime.MaxValue;
            /// <summary>
            /// Accumulated across all sample files of the day.
            /// </summary>
            internal TimeSpan totalTimeRun = TimeSpan.FromSeconds(0);
            /// <summary>
            /// Seconds, converted from 100-nanosecond units as each file is added.
            /// </summary>
            internal double cpuKernel_Sec = 0.0;
            internal double cpuUser_Sec = 0.0;
            internal ulong ioBytesRead = 0;
            internal ulong ioBytesWrite = 0;
            internal ulong ioBytesOther = 0;
            internal ulong pagefaults = 0;
            /// <summary>
            /// Holds the raw SID string from the latest file, not a type name;
            /// procSmryInOutputFormat shortens it.
            /// </summary>
            internal string procType = "Unknown";
            /// <summary>
            /// Full path of the main module; at output time its version resource supplies the
            /// description and company.
            /// </summary>
            internal string processFileName = "";
            internal string procDesc = "";
            internal string procCompany = "";
            /// <summary>
            /// Upper limit on the length of the description and company strings taken from the
            /// version resource.
            /// </summary>
            public static int MAX_STR_LEN = 254;
            /// <summary>
            /// procType values of this length or longer are written as the single letter u.
            /// </summary>
            public static int NON_USER_SID_LEN_MAX = 12; /* A sample user sid will look like this:
                                                         * BPS_u3_0_493_76B5_C8F3_C0A6_9AC0_5AB5
                                                         * S-1-5-21-2312507339-2988016647-1162461286-1000
                                                         * Notice how the BPS_u3_0_493_76B5_C8F3_C0A6_9AC0_5AB5 string has more  
                                                         * than 12 characters, in contrast to system processes like
                                                         * ds_monitor.exe which the SID column says: s-s-12-10-1
                                                         */

            public string procSmryInOutputFormat(ProcessNameNVer _processNameVer, string fgndToProcType)
            {
                // Builds the twelve fields that follow name and version, in PROC_SMRY_COLUMNS
                // order; the caller adds the name and version columns and the line break.
                StringBuilder sBuilder = new StringBuilder(1024);

                // A SID shorter than 12 characters, such as S-1-5-18, is written escaped, while a
                // longer user SID collapses to "u"; the foreground string follows after a space in
                // the same column, e.g. "u Fgnd:12.50:".
                sBuilder.Append(((string.IsNullOrEmpty(this.procType) || this.procType.Length < NON_USER_SID_LEN_MAX)
                                ? inProperCSV(this.procType)
                                :"u")
                                + " " + inProperCSV(fgndToProcType) + PROCESS_DATA_DELIM);
                // The escaped separators keep slashes and colons fixed whatever the culture; a
                // process with no recorded start prints 12/31/9999 23:59:59.
                sBuilder.Append(inProperCSV(this.firstStartTime.ToString(@"MM\/dd\/yyyy HH\:mm\:ss")) + PROCESS_DATA_DELIM);
                // Default TimeSpan text, e.g. 01:10:00, or 1.02:00:00 once the total passes a day.
                sBuilder.Append(inProperCSV(this.totalTimeRun.ToString()) + PROCESS_DATA_DELIM);
                // A count of 0 is written as 1, since the process was seen at least once.
                sBuilder.Append((this.numRuns > 0 ? inProperCSV(this.numRuns.ToString()) : "1") + PROCESS_DATA_DELIM);
                sBuilder.Append(inProperCSV(this.cpuKernel_Sec.ToString()) + PROCESS_DATA_DELIM);
                sBuilder.Append(inProperCSV(this.cpuUser_Sec.ToString()) + PROCESS_DATA_DELIM);
                sBuilder.Append(inProperCSV(this.ioBytesRead.ToString()) + PROCESS_DATA_DELIM);
                sBuilder.Append(inProperCSV(this.ioBytesWrite.ToString()) + PROCESS_DATA_DELIM);
                sBuilder.Append(inProperCSV(this.ioBytesOther.ToString()) + PROCESS_DATA_DELIM);
                sBuilder.Append(inProperCSV(this.pagefaults.ToString()) + PROCESS_DATA_DELIM);
                // Must run before the last two columns, because it fills procDesc and procCompany
                // by reading the file on disk at output time.
                _setProcessDetails();
                sBuilder.Append(inProperCSV(this.procDesc) + PROCESS_DATA_DELIM);
                sBuilder.Append(inProperCSV(this.procCompany));

                return sBuilder.ToString();
            }

            /// <summary>
            /// Fills procDesc and procCompany from the executable's version resource, each cut to
            /// MAX_STR_LEN characters; an empty path leaves both unchanged, and any read failure
            /// blanks both.
            /// </summary>
            [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
            private void _setProcessDetails()
            {
                if (this.processFileName != null && this.processFileName.Trim().Length > 0)
                {
                    try
                    {
                        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(this.processFileName);
                        this.procDesc = fileVersionInfo.FileDescription == null ? "" : fileVersionInfo.FileDescription.Substring(0, Math.Min(fileVersionInfo.FileDescription.Length, MAX_STR_LEN));
                        this.procCompany = fileVersionInfo.CompanyName == null ? "" : fileVersionInfo.CompanyName.Substring(0, Math.Min(fileVersionInfo.CompanyName.Length, MAX_STR_LEN));
                    }
                    catch
                    {
                        this.procDesc = "";
                        this.procCompany = "";
                    }
                }
            }
        }

        /** This class holds all the process data to be written to the .plist file.
         */
        internal class DailyProcessList
        {
            /// <summary>
            /// Start of the first sample file that opened this day.
            /// </summary>
            internal DateTime startTimeInFile;
            /// <summary>
            /// 23:59:59 of the start date; written as the day's end instead of the last file's end
            /// time.
            /// </summary>
            internal DateTime endTimeInFile;
            /// <summary>
            /// Sum of the spans of all sample files folded into this day.
            /// </summary>
            internal TimeSpan totalTimeInFilesToday;
            /// <summary>
            /// One entry per name-and-version key; the values are updated in place as files are
            /// added.
            /// </summary>
            internal Dictionary<ProcessNameNVer, ProcSmryData> processList = new Dictionary<ProcessNameNVer, ProcSmryData>();
        }

        /** Key of the process list: a process name together with its version.
         */
        internal class ProcessNameNVer
        {
            private string procName;
            private string version;
            /// <summary>
            /// Cached hash; every setter recomputes it, so it stays consistent with Equals while
            /// the object is used as a dictionary key.
            /// </summary>
            private int hash = 17;

            public ProcessNameNVer(string procName, string version)
            {
                this.procName = procName;
                this.version = version;
                updateHash();
            }

            public string getProcName()
            {
                return this.procName;
            }

            public string getVersion()
            {
                return this.version;
            }

            private void setProcName(string procName)
            {
                this.procName = procName;
                updateHash();
            }

            private void setVersion(string version)
            {
                this.version = version;
                updateHash();
            }

            /// <summary>
            /// Starts at 17, becomes 17*23 plus the name's hash, then multiplies by 23 and adds the
            /// version's hash; a null name makes the intermediate value 0, and a null version makes
            /// the result 0.
            /// </summary>
            private void updateHash()
            {
                this.hash = 17;
                this.hash = this.procName != null ? this.hash * 23 + this.procName.GetHashCode() : 0;
                this.hash = this.version != null ? this.hash * 23 + this.version.GetHashCode() : 0;
            }

            public override bool Equals(object other)
            {
                if (other == null)
                {
                    return false;
                }

                ProcessNameNVer otherNameNVer = (ProcessNameNVer)other;
                return this.procName == otherNameNVer.procName && this.version == otherNameNVer.version;
            }

            public override int GetHashCode()
            {
                return this.hash;
            }
        }

        /// <summary>
        /// Day being built; null until the first accepted sample file, then replaced each time a
        /// new day starts.
        /// </summary>
        private DailyProcessList _procListCurrDay;

        /// <summary>
        /// Finished days in the order they were started; saveProcessSummary writes one
        /// &lt;pList&gt; block per entry.
        /// </summary>
        private List<DailyProcessList> listOf_DailyProcList = new List<DailyProcessList>(10);
        /* As far as I know, sample files are generated 70 minutes apart.
            * 24 hr / (70 min) = appx 33 sample files per day.
            */

        private string pListFileName = "";

        /// <summary>
        /// Sentinel meaning no day has been started yet.
        /// </summary>
        private static readonly DateTime DEFAULT_START_TIME = DateTime.MaxValue;
        // For daily process list aggregation.
        private DateTime _startTimeCurrDay = DEFAULT_START_TIME;
        // For daily process list aggregation.
        private DateTime _endTimeCurrDay = DateTime.MinValue;
        // Keeps track of total time sample files run.
        private TimeSpan _totalTimeInFilesToday = TimeSpan.FromSeconds(0);
        // For keeping track of modules/versions in a file.
        private Dictionary<String, String> _mdlNmeToVrsn = new Dictionary<String, String>();

        /** This method writes out the current list of process summaries to a .plist file.
         */
        public void saveProcessSummary(string directory, string pcSerialNum,
                    string systemFirstBootDate, FgndTimeTdtReader.FgndReports fgndReports,
                    Interval.dtConfigInfo DTConfig)
        {
            // The day still being built is only added to the master list here.
            if (_procListCurrDay != null)
            {
                // Saving again does not add the same day twice: addADaysDataToMasterList skips an
                // instance already in the list but still refreshes its times and total.
                addADaysDataToMasterList();
            }

            // Also sets pListFileName, which copyPlistFileToUploadDir reads later.
            TextWriter pListFile = createWriterInDir(directory, PLIST_FILE_POSTFIX);
            // A null or missing directory, or a failed open, yields TextWriter.Null; then nothing
            // is written and no copy is made.
            if (pListFile == TextWriter.Null)
            {
                return;
            }

            try
            {
                pListFile.Write(createFileHeader(pcSerialNum, systemFirstBootDate));

                /* The  t.tt files contain the fg/bg transition times for processes.  We will get this
                 * information from the FgndTimeTdtReader.FgndReports object.
                 */
                foreach (DailyProcessList dailyPSmry in this.listOf_DailyProcList)
                {
                    // Each day opens with a line of the form <pList:start,end,total>, where total
                    // is TimeSpan text such as 05:50:00.
                    StringBuilder plistLine = new StringBuilder("<pList:" +
                        inProperCSV(dailyPSmry.startTimeInFile.ToString(@"MM\/dd\/yyyy HH\:mm\:ss")) + PROCESS_DATA_DELIM +
                        inProperCSV(dailyPSmry.endTimeInFile.ToString(@"MM\/dd\/yyyy HH\:mm\:ss")) + PROCESS_DATA_DELIM +
                        inProperCSV(dailyPSmry.totalTimeInFilesToday.ToString()) + ">\n");

                    Dictionary<ProcessNameNVer, ProcSmryData>.KeyCollection procKeys = dailyPSmry.processList.Keys;
                    foreach (ProcessNameNVer procNmeNVer in procKeys)
                    {
                        plistLine.Append(inProperCSV(procNmeNVer.getProcName()) + PROCESS_DATA_DELIM +
                                            inProperCSV(procNmeNVer.getVersion()) + PROCESS_DATA_DELIM);
                        // Foreground data is looked up by the day's calendar date and the key's
                        // process name, which for wwahost.exe includes the appended start second.
                        string fgndString = fgndToString(procNmeNVer.getProcName(), dailyPSmry.startTimeInFile.Date, fgndReports);
                        plistLine.Append(dailyPSmry.processList[procNmeNVer].procSmryInOutputFormat(procNmeNVer, fgndString));
                        plistLine.Append("\n");
                    }

                    plistLine.Append("</pList>\n");
                    pListFile.Write(plistLine.ToString());
                }
            }
            finally
            {
                // Closing in finally releases the file even when a write throws; the copy below
                // runs only if no exception escaped.
                pListFile.Close();
            }
            copyPlistFileToUploadDir(directory, DTConfig);
        } // saveProcessSummary


        /// <summary>
        /// Builds "Fgnd:&lt;total seconds&gt;:&lt;window samples separated by spaces&gt;" for one
        /// process on one date, or returns "" when a report is missing or the process has no total
        /// that day. The "#.00" format drops the leading zero, so 0.5 prints as ".50"; a total of
        /// 125.5 with samples 1 and 2.25 gives "Fgnd:125.50:1.00 2.25".
        /// </summary>
        private string fgndToString(string processName, DateTime atDate, FgndTimeTdtReader.FgndReports fgndReports)
        {
            string fgndToString = "";

            if ((fgndReports.times == null) || (fgndReports.times.date_exe_timeDict == null))
            {
                return "";
            }

            // The probe lowercases the name but the lookup uses it as passed; the only caller
            // passes dictionary keys, which addProcessDataToSmry has already lowercased.
            if (fgndReports.times.date_exe_timeDict.ContainsKey(atDate) &&
                fgndReports.times.date_exe_timeDict[atDate].ContainsKey(processName.ToLowerInvariant()))
            {
                fgndToString += fgndReports.times.date_exe_timeDict[atDate][processName]._TotSec.ToString("#.00") + ":";
            }

            if (fgndToString == "")
            {
                return "";
            }

            // Without window data the whole string is dropped, even when a total was found.
            if (fgndReports.windows == null || fgndReports.windows.date_exe_sizeDict == null)
            {
                return "";
            }

            if (fgndReports.windows.date_exe_sizeDict.ContainsKey(atDate)
                && fgndReports.windows.date_exe_sizeDict[atDate].ContainsKey(processName))
            {
                int len = fgndReports.windows.date_exe_sizeDict[atDate][processName]._Samples.Length;

                for (int i = 0; i < len; ++i)
                {
                    fgndToString += fgndReports.windows.date_exe_sizeDict[atDate][processName]._Samples[i].ToString("#.00") +
                                    ((i < len - 1) ? " " : "");
                }
            }

            return "Fgnd:" + fgndToString;
        }

        /// <summary>
        /// Copies the file just written, named by pListFileName, into DirName plus UPLOAD_DIR,
        /// creating that folder if needed and overwriting any file of the same name; this happens
        /// only when the config asks for upload, and failures are logged, not thrown.
        /// </summary>
        private void copyPlistFileToUploadDir(string sourceDir, Interval.dtConfigInfo DTConfig)
        {
            if (DTConfig != null && DTConfig.SavePlistForUpload == Interval.UploadOrNot.SAVE_FOR_UPLOAD)
            {
                try
                {
                    System.IO.DirectoryInfo diDest = new System.IO.DirectoryInfo(DTConfig.DirName + DtScpWifiConfigSetup.UPLOAD_DIR);
                    if (!diDest.Exists)
                    {
                        diDest.Create();
                    }
                    File.Copy(sourceDir + @"\" + pListFileName,
                                DTConfig.DirName + DtScpWifiConfigSetup.UPLOAD_DIR + @"\" + pListFileName, true);
                }
                catch (Exception e)
                {
                    globalData.addmsg("Warning: Exception copying pList file: " +
                                        "<" + pListFileName + "> to " +
                                        "file: <" + DTConfig.DirName + DtScpWifiConfigSetup.UPLOAD_DIR + @"\" + pListFileName + ">." +
                                        " Exception: <" + e.Message + ">.");
                }
            }
        }


        /* We need to make sure no command strings(which are CSV strings) 
         * get into the CSV file improperly.  Call this method to make
         * sure a field is not accepted into the CSV file improperly.
         */
        public static String inProperCSV(String s)
        {
            // Null and empty come back unchanged; a null field then adds nothing when
            // concatenated.
            if (String.IsNullOrEmpty(s))
            {
                return s;
            }

            StringBuilder sb = new StringBuilder(s.Length + 10);
            // Optimizing for a string length which may be a tad
            // bigger than the passed in s.
            bool addStuff = false;

            if (s.Contains(PROCESS_DATA_DELIM)
                || s.Contains("\r")
                || s.Contains("\n"))
            {
                addStuff = true;
            }

            sb.Append(s);

            // Quotes are always doubled, but the field is wrapped in quotes only when it holds the
            // delimiter or a line break: a,"b becomes "a,""b", while say"hi becomes say""hi.
            sb.Replace("\"", "\"\"");

            if (!addStuff)
            {
                return sb.ToString();
            }

            return "\"" + sb.ToString() + "\"";
        }

        /// <summary>
        /// Names the file from the local clock as yyyy_MM_dd_hh_mm_ss plus the postfix (hh is the
        /// 12-hour field), stores that name in pListFileName and opens the file for writing. A
        /// second file in the same second gets the same name and replaces the first. Returns
        /// TextWriter.Null instead of throwing.
        /// </summary>
        private TextWriter createWriterInDir(string directory, string filePostfix)
        {
            if (directory == null)
            {
                return TextWriter.Null;
            }

            DateTime curTime = DateTime.Now;

            DirectoryInfo di = new DirectoryInfo(directory);
            if (!di.Exists)
            {
                return TextWriter.Null;
            }

            pListFileName = curTime.ToString("yyyy_MM_dd_hh_mm_ss") + (filePostfix != null ? filePostfix : "");

            try
            {
                return new StreamWriter(directory + @"\" + pListFileName);
            }
            catch (Exception e)
            {
                globalData.addmsg("Warning: Exception creating " + pListFileName + ":");
                globalData.addmsg("   " + e.ToString());
                return TextWriter.Null;
            }
        }

        /// <summary>
        /// A new BasicSystemInfo is built here, so WMI and the registry are queried on every save.
        /// </summary>
        private string createFileHeader(string pcSerialNum, string systemFirstBootDate)
        {
            StringBuilder headerLines = new StringBuilder("<header>\n");
            headerLines.Append("serialNum=" + pcSerialNum + "\n");
            headerLines.Append("firstBootDate=" + systemFirstBootDate + "\n");
            headerLines.Append(new BasicSystemInfo().ToString());
            headerLines.Append("dailyHeader=startTime,endTime,totalTimeInFilesToday(sec)\n");
            headerLines.Append("columns=" + PROC_SMRY_COLUMNS + "\n");
            headerLines.Append("</header>\n");

            return headerLines.ToString();
        }

        public void incorporateASampleFile(smgr aSmplFlMgr)
        {
            // Files with no process table or a zero start time are ignored, adding neither time
            // nor processes.
            if ((aSmplFlMgr == null) || (aSmplFlMgr.Procs == null) || (aSmplFlMgr.hdr.starttime == 0))
            {
                return;
            }

            // A new day starts with the first file, or when a file starts after 23:59:59 of the
            // current day, e.g. a file starting at 00:10 next morning; a file starting before that
            // moment joins the current day.
            if ((_startTimeCurrDay.Equals(DEFAULT_START_TIME)) ||
                    ((DateTime.FromFileTime(aSmplFlMgr.hdr.starttime)).CompareTo(_endTimeCurrDay) > 0))
            {
                if (_procListCurrDay != null)
                {
                    // This maintains the structure of having a plStmt for each day.
                    addADaysDataToMasterList();
                }

                initDailyTempVars(aSmplFlMgr);
            }

            // Must run before addProcessDataToSmry, which looks up versions in this per-file map.
            createMdlNmeToVrsn(aSmplFlMgr);

            // Keep track of total time in files today.
            _totalTimeInFilesToday = _totalTimeInFilesToday +
                                        ((DateTime.FromFileTime(aSmplFlMgr.hdr.endtime)) -
                                            (DateTime.FromFileTime(aSmplFlMgr.hdr.starttime)));

            addProcessDataToSmry(aSmplFlMgr);
        }

        /// <summary>
        /// Resets every per-day accumulator; the day's end is fixed at 23:59:59 local time on the
        /// date of the file's start, so a file starting at 14:20 gives a day ending at 23:59:59 of
        /// that date.
        /// </summary>
        private void initDailyTempVars(smgr aSmplFlMgr)
        {
            _startTimeCurrDay = (DateTime.FromFileTime(aSmplFlMgr.hdr.starttime));
            _endTimeCurrDay = new DateTime(_startTimeCurrDay.Year,
                                _startTimeCurrDay.Month,
                                _startTimeCurrDay.Day, 23, 59, 59); // 11:59:59 pm
            _totalTimeInFilesToday = TimeSpan.FromSeconds(0);
            _procListCurrDay = new DailyProcessList();

        }
        /// <summary>
        /// Copies the running times into the day object and appends it unless that same instance is
        /// already listed; DailyProcessList does not override Equals, so Contains compares
        /// references.
        /// </summary>
        private void addADaysDataToMasterList()
        {
            _procListCurrDay.startTimeInFile = _startTimeCurrDay;
            _procListCurrDay.endTimeInFile = _endTimeCurrDay;
            _procListCurrDay.totalTimeInFilesToday = _totalTimeInFilesToday;
            if (!listOf_DailyProcList.Contains(_procListCurrDay)) listOf_DailyProcList.Add(_procListCurrDay);
        }

        /// <summary>
        /// Finds or creates the summary for each real process in the file under its name and
        /// version in the current day, then adds that file's counters to it.
        /// </summary>
        private void addProcessDataToSmry(smgr aSmplFlMgr)
        {
            if ((aSmplFlMgr.Procs != null) && (aSmplFlMgr.Procs.Length > 0))
            {
                DateTime hdrDateTimeStart = DateTime.FromFileTime(aSmplFlMgr.hdr.starttime);
                for (int i = 0; i < aSmplFlMgr.Procs.Length; ++i)
                {
                    procinfo_t procInfo = aSmplFlMgr.Procs[i];

                    // We do NOT want to record dummy processes.  These resolve to nameless
                    // processes ... no good.
                    if ((procInfo.flags & procBits.bitDummyProc) != 0)
                    {
                        continue;
                    }

                    // Processes whose main module index falls outside the module table are logged
                    // and skipped.
                    if (procInfo.main_module < 0 || procInfo.main_module >= aSmplFlMgr.Modules.Length)
                    {
                        globalData.addmsg("Bad main_module: " + procInfo.main_module);
                        continue;
                    }
                    String procName = aSmplFlMgr.Modules[procInfo.main_module].modname.ToLowerInvariant();
                    DateTime procStartTime = DateTime.FromFileTime(procInfo.starttime);
                    String processFileName = aSmplFlMgr.Modules[procInfo.main_module].filename;


                    String procNameVer = _mdlNmeToVrsn.ContainsKey(procName) ?
                                                _mdlNmeToVrsn[procName] : DEFAULT_MODULE_VERSION;
                    // wwahost.exe instances are told apart by their start second of the day: a
                    // start at 09:30:15 gives the key name "wwahost.exe 34215".
                    ProcessNameNVer procNameNVer = new ProcessNameNVer(procName.StartsWith(WWAHOST_EXE) ?
                                                                            procName + " " + ((long)procStartTime.TimeOfDay.TotalSeconds) :
                                                                            procName, procNameVer);

                    ProcSmryData procSmryData = _procListCurrDay.processList.ContainsKey(procNameNVer) ?
                                                    _procListCurrDay.processList[procNameNVer]
                                                    : new ProcSmryData();

                    // Overwritten by every file, so the last file's SID is the one kept.
                    procSmryData.procType = procInfo.sid;
                    // Stats are in 100-nanosecond units; 25,000,000 units become 2.5 seconds.
                    procSmryData.cpuKernel_Sec += procInfo.stats[(int)smpl_meas_procs.procCPU_kernel] * 1e-07;
                    procSmryData.cpuUser_Sec += procInfo.stats[(int)smpl_meas_procs.procCPU_user] * 1e-07;
                    procSmryData.ioBytesRead += procInfo.stats[(int)smpl_meas_procs.procIO_bytes_read];
                    procSmryData.ioBytesWrite += procInfo.stats[(int)smpl_meas_procs.procIO_bytes_written];
                    procSmryData.ioBytesOther += procInfo.stats[(int)smpl_meas_procs.procIO_bytes_other];
                    procSmryData.pagefaults += procInfo.stats[(int)smpl_meas_procs.procPageFaults];
                    procSmryData.processFileName = processFileName != null ? processFileName : "";

                    if (!procStartTime.Equals(DateTime.MinValue)
                            && (procStartTime.CompareTo(procSmryData.firstStartTime) < 0))
                    {
                        procSmryData.firstStartTime = procStartTime;
                    }

                    /* This code does not estimate the actual time the process(es) ran.  
                     * It will add the entire file time amount for each process found 
                     * that did not start in an earlier sample file.
                     */
                    procSmryData.totalTimeRun = procSmryData.totalTimeRun
                                + ((procInfo.endtime == 0 ? DateTime.FromFileTime(aSmplFlMgr.hdr.endtime)
                                    : DateTime.FromFileTime(procInfo.endtime))
                                - (procStartTime.CompareTo(hdrDateTimeStart) < 0
                                    ? hdrDateTimeStart : procStartTime));

                    /* Normalize multiple runs of process.  Do not track multiple runs 
                     * associated with the same process in this plist.
                     */
                    if (procStartTime.CompareTo(hdrDateTimeStart) >= 0)
                    {
                        // The span added above runs from the later of process start and file start
                        // to the process end, or to the file end when the process end is 0. In a
                        // 10:00–11:10 file, a process running since 09:00 adds 70 minutes but no
                        // run, and one that started at 10:30 and ended at 10:45 adds 15 minutes
                        // and one run.
                        procSmryData.numRuns++;
                    }
                    // Stores new entries; an existing entry is the same object and was already
                    // updated above.
                    _procListCurrDay.processList[procNameNVer] = procSmryData;
                } // for
            } // if
        }

        /// <summary>
        /// Rebuilds the map from lowercased module name to product version for each file; when
        /// several modules share a name, the first one's version is kept.
        /// </summary>
        private void createMdlNmeToVrsn(smgr aSmplFlMgr)
        {
            _mdlNmeToVrsn.Clear();

            if ((aSmplFlMgr.Modules != null) && (aSmplFlMgr.Modules.Length > 0))
            {
                for (int i = 0; i < aSmplFlMgr.Modules.Length; ++i)
                {
                    if ((aSmplFlMgr.Modules[i].modname != null) &&
                            (!_mdlNmeToVrsn.ContainsKey(aSmplFlMgr.Modules[i].modname.ToLowerInvariant())))
                    {
                        _mdlNmeToVrsn[aSmplFlMgr.Modules[i].modname.ToLowerInvariant()] =
                            utils.cvtversion(aSmplFlMgr.Modules[i].version.dwProductVersionMS,
                                            aSmplFlMgr.Modules[i].version.dwProductVersionLS);
                    }
                }
            }
        }


        /// <summary>
        /// Stand-alone driver: reads every non-summary sample file from a fixed folder in the order
        /// samplefiles returns them, then writes the plist into the same folder with a fresh report
        /// object and no upload config.
        /// </summary>
        public static void Main(string[] args)
        {
            ProcessSmryMgr procSmryMgr = new ProcessSmryMgr();
            smgr showMgr = new smgr();
            smgr.summary_t[] summaryTs = showMgr.samplefiles(@"C:\COLLSVCDATA");

            Console.WriteLine("# of files read: " + summaryTs.Length);

            for (int i = 0; i < summaryTs.Length; ++i)
            {
                if (!summaryTs[i].is_summary_file)
                {
                    smgr showMgrInLoop = new smgr();
                    Console.WriteLine("Reading file: " + summaryTs[i].path);
                    try
                    {
                        showMgrInLoop.readfile(summaryTs[i].path);
                        procSmryMgr.incorporateASampleFile(showMgrInLoop);
                    }
                    catch (Exception e)
                    {
                        globalData.addmsg("Warning: Exception reading " + summaryTs[i].path + ":");
                        globalData.addmsg("   " + e.ToString());
                        // Returning here skips the save below, so one unreadable file leaves no
                        // output at all.
                        return;
                    }
                }
            }

            FgndTimeTdtReader.FgndReports fgndReports = new FgndTimeTdtReader.FgndReports();
            // A null config makes copyPlistFileToUploadDir do nothing.
            procSmryMgr.saveProcessSummary(@"C:\COLLSVCDATA", "", "01/01/2010 12:00:00", fgndReports, null);
            System.Console.ReadKey();
        }
    }
}
