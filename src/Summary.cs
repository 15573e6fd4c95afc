/*
 * Turns parsed Wi-Fi sample files into a sectioned summary file, then gathers, uploads and cleans
 * up the collector's output files. WifiSummary.ComputeSummaries must run first. It picks a
 * platform helper from the first file's name and restores saved access-point data. It then walks
 * the samples of every non-summary file, folding each into a per-file WifiSampleState that goes to
 * a WifiInterface keyed by interface GUID and card, while scan data goes to the shared ApRegistry.
 * SaveSummaries then writes one block per interface through the *Save descriptor classes, each of
 * which writes one bracketed section to a shared StreamWriter, rewrites the access-point file,
 * concatenates battery, thermal and foreground files, and moves the results to the upload folder.
 */
using System;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Collections.Generic;

namespace Analyzer
{
    // Described in doc/dtExecutableSummaryFileFormat.txt

    /*** BEGIN SUMMARIZATION ****/

    // Write Wifi Summaries
    #region WifiSummarySave
    public class WifiErrorSave : SummarySaveDescriptor
    {
        /// <summary>
        /// Each descriptor stores only the writer and its section tag. The brief flag and the date
        /// formats are members of SummarySaveDescriptor, so the output shape depends on the state
        /// set there.
        /// </summary>
        public WifiErrorSave(StreamWriter __sw)
        {
            sw = __sw;
            header = "[WifiErrors]";
        }
        public string GetHeaderStr()
        {
            // In brief mode only the tag is written. Otherwise the column names follow the tag
            // with no separator, giving "[WifiErrors]Date,Error, SPARSE
            // HISTOGRAM[AccessPoint,Count]".
            return header + (brief ? "" : "Date,Error, SPARSE HISTOGRAM[AccessPoint,Count]");
        }
        public void WriteHeaderStream()
        {
            // The blank separator line is written only in full mode, so brief output packs the
            // sections together.
            if (!brief) sw.WriteLine();
            sw.WriteLine(GetHeaderStr());
        }
        public void WriteItems(WifiErrorTable wifiErrorTable)
        {
            // Walks the dates and then the error strings under each date, writing one line per
            // date-and-error pair. SortedDictionary keeps both dates and errors in ascending
            // order.
            foreach (KeyValuePair<DateTime, SortedDictionary<string, SortedDictionary<string, Int32>>> da in wifiErrorTable.errorDict)
            {
                foreach (KeyValuePair<string, SortedDictionary<string, Int32>> err_sdict in da.Value)
                {
                    // Only the date part of the key is printed, using the inherited dateFormat.
                    sw.Write("{0},", da.Key.Date.ToString(dateFormat));
                    sw.Write("{0}", err_sdict.Key);
                    // Each access point and its count are appended as a pair. For an AP id x seen
                    // 3 times, brief mode writes ",x,3" and full mode writes ",  [x,3]".
                    string fmtStr = (brief ? ",{0},{1}" : ",  [{0},{1}]");
                    foreach (KeyValuePair<string, Int32> apc in err_sdict.Value)
                        sw.Write(fmtStr, apc.Key, apc.Value);
                    sw.WriteLine();
                }
            }
        }
    }
    public class WifiStateSave : SummarySaveDescriptor
    {
        public WifiStateSave(StreamWriter __sw)
        {
            sw = __sw;
            header = "[WifiStates]";
        }
        public string GetHeaderStr()
        {
            return header + (brief ? "" : "Date,Samples,Average,SPARSE HISTOGRAM[StateStr,SecsInState]BySTRING");
        }
        /// <summary>
        /// Unlike the other descriptors, this one writes its own header inside WriteItems, which is
        /// why SaveSummaries calls no WriteHeaderStream for it.
        /// </summary>
        public void WriteItems(StateTable stateTable)
        {
            if (!brief) sw.WriteLine();
            sw.WriteLine(GetHeaderStr());
            foreach (KeyValuePair<DateTime, State_Data> states in stateTable.dict)
            {
                // The first pass totals occurrences and seconds across every state of the date,
                // feeding the Samples and Average columns.
                int totOccurred = 0;
                double totInState = 0.0;
                foreach (KeyValuePair<WifiState.Types, StateData> stateData in states.Value.dict)
                {
                    totOccurred += stateData.Value.occurred;
                    totInState += stateData.Value.timeInState.TotalSeconds;
                }

                // Average is seconds per occurrence. States seen 3 and 1 times for 30 s and 10 s
                // give Samples 4 and Average 40 / 4 = 10.
                sw.Write("{0},{1},{2}", states.Key.ToString(dateFormat), totOccurred, totInState / totOccurred);
                string fmtStr = (brief ? ",{0},{1}" : ",  [{0},{1}]");
                // The second pass writes each state's name with its total seconds in that state,
                // in the dictionary's key order.
                foreach (KeyValuePair<WifiState.Types, StateData> stateData in states.Value.dict)
                    sw.Write(fmtStr, stateData.Value.name, stateData.Value.timeInState.TotalSeconds);
                sw.WriteLine();
            }
        }
    }
    public class WifiStateTransitSave : SummarySaveDescriptor
    {
        public WifiStateTransitSave(StreamWriter __sw)
        {
            sw = __sw;
            header = "[WifiStateTransit]";
        }
        public string GetHeaderStr()
        {
            return header + (brief ? "" : "Date,Samples,Average,SPARSE HISTOGRAM[StateTransitStr,Count]BySTRING");
        }
        public void WriteHeaderStream()
        {
            if (!brief) sw.WriteLine();
            sw.WriteLine(GetHeaderStr());
        }
        public void WriteItems(WifiTransitTable transitTable)
        {
            foreach (KeyValuePair<DateTime, SortedDictionary<string, StateTransitData>> transits in transitTable.dict)
            {
                // For each date, the occurrences of all transitions are summed into the Samples
                // column.
                int totOccurred = 0;
                double totInState = 0.0;
                foreach (KeyValuePair<string, StateTransitData> stateData in transits.Value)
                {
                    totOccurred += stateData.Value.occurred;
                    totInState += stateData.Value.enteredTime.Second;
                }

                sw.Write("{0},{1},{2}", transits.Key.ToString(dateFormat), totOccurred, totInState);
                string fmtStr = (brief ? ",{0},{1}" : ",  [{0},{1}]");
                // The histogram pairs each transition key with the number of times it occurred on
                // that date.
                foreach (KeyValuePair<string, StateTransitData> stateData in transits.Value)
                    sw.Write(fmtStr, stateData.Key, stateData.Value.occurred);
                sw.WriteLine();
            }
        }

    }
    public class WifiApSave : SummarySaveDescriptor
    {
        public WifiApSave(StreamWriter __sw)
        {
            sw = __sw;
            header = "[WifiAccessPoints]";
        }
        public string GetHeaderStr()
        {
            return header + (brief ? "" : "Date,AccessPointId,SecurityEnabled,Authentication,Cipher");
        }
        public void WriteHeaderStream()
        {
            if (!brief) sw.WriteLine();
            sw.WriteLine(GetHeaderStr());
        }
        public void WriteItems(ApRegistry apRegistry)
        {
            // Writes one line per registered AP, dated by its connectEnd. APs whose authAlgo is
            // UNKNOWN_ALGO are skipped.
            foreach (KeyValuePair<string, ApData> data in apRegistry.apDict)
            {
                if (data.Value.authAlgo != ApData.AuthAlgoEnum.UNKNOWN_ALGO)
                {
                    // The enum values serve as indexes into AuthAlgoStrings and CipherAlgoStrings,
                    // so those arrays need an entry at every enum value that reaches this line.
                    sw.WriteLine("{0},{1},{2},{3},{4}",
                        data.Value.connectEnd.ToString(dateFormat), data.Value.apId, data.Value.securityEnabled,
                        ApData.AuthAlgoStrings[(int)data.Value.authAlgo], ApData.CipherAlgoStrings[(int)data.Value.cipherAlgo]);
                }
            }
        }
    }

    public class WifiRssSave : SummarySaveDescriptor
    {
        public WifiRssSave(StreamWriter __sw)
        {
            sw = __sw;
            header = "[WifiRss]";
        }
        public string GetHeaderStr()
        {
            return header + (brief ? "" : "BeginDate,EndDate,Samples,Average,SPARSE HISTOGRAM[BIN[00,90],Count]ByDECILE");
        }
        public void WriteHeaderStream()
        {
            if (!brief) sw.WriteLine();
            sw.WriteLine(GetHeaderStr());
        }
        public void WriteItems(ApRegistry apRegistry)
        {
            // Produces a single line that covers every AP and date together: the span of dates
            // seen, the total samples, the mean and one merged histogram.
            SortedDictionary<Int32, Int32> rssHistogram = new SortedDictionary<Int32, Int32>();
            DateTime beginDate = DateTime.MaxValue;
            DateTime endDate = DateTime.MinValue;
            int totalSamples = 0;
            double totalRss = 0.0;
            foreach (KeyValuePair<string, ApData> data in apRegistry.apDict)
                foreach (KeyValuePair<DateTime, SortedDictionary<Int32, Int32>> da in data.Value.rssDict)
                {
                    // beginDate starts at MaxValue and endDate at MinValue, so the first key sets
                    // both; after that they track the earliest and latest key. For example, keys
                    // Jan 3 then Jan 1 end with beginDate Jan 1 and endDate Jan 3.
                    if (beginDate.CompareTo(da.Key) >= 0) beginDate = da.Key;
                    if (endDate.CompareTo(da.Key) <= 0) endDate = da.Key;

                    int s;
                    double r;
                    // ReduceHistogram receives the AP key, the running histogram and this date's
                    // histogram. Its return value replaces the running histogram, and its s and r
                    // outputs are added to the sample and value totals.
                    rssHistogram = ReduceHistogram(data.Key, out s, out r, rssHistogram, da.Value);
                    totalSamples += s;
                    totalRss += r;
                }
            // The fourth column is the total value divided by the total samples, so it is one mean
            // taken over all APs and dates combined.
            sw.Write("{0},{1},{2},{3}", beginDate.Date.ToString(dateFormat), endDate.Date.ToString(dateFormat), totalSamples, totalRss / totalSamples);
            string fmtStr = (brief ? ",{0},{1}" : ",  [{0},{1}]");
            foreach (KeyValuePair<Int32, Int32> da in rssHistogram)
                sw.Write(fmtStr, da.Key, da.Value);
            sw.WriteLine();
        }
    }

    public class WifiChannelSave : SummarySaveDescriptor
    {
        public WifiChannelSave(StreamWriter __sw)
        {
            sw = __sw;
            header = "[WifiChannel]";
        }
        public string GetHeaderStr()
        {
            return header + (brief ? "" : "BeginDate,EndDate,Samples,Average,SPARSE HISTOGRAM[BIN[1,14],Count]");
        }
        public void WriteHeaderStream()
        {
            if (!brief) sw.WriteLine();
            sw.WriteLine(GetHeaderStr());
        }
        public void WriteItems(ApRegistry apRegistry)
        {
            // Same aggregation as WifiRssSave.WriteItems, but it reads each AP's chanDict.
            SortedDictionary<Int32, Int32> chanHistogram = new SortedDictionary<Int32, Int32>();
            DateTime beginDate = DateTime.MaxValue;
            DateTime endDate = DateTime.MinValue;
            int totalSamples = 0;
            double totalChan = 0.0;
            foreach (KeyValuePair<string, ApData> data in apRegistry.apDict)
                foreach (KeyValuePair<DateTime, SortedDictionary<Int32, Int32>> da in data.Value.chanDict)
                {
                    if (beginDate.CompareTo(da.Key) >= 0) beginDate = da.Key;
                    if (endDate.CompareTo(da.Key) <= 0) endDate = da.Key;

                    int s;
                    double r;
                    chanHistogram = ReduceHistogram(data.Key, out s, out r, chanHistogram, da.Value);
                    totalSamples += s;
                    totalChan += r;
                }
            sw.Write("{0},{1},{2},{3}", beginDate.Date.ToString(dateFormat), endDate.Date.ToString(dateFormat), totalSamples, totalChan / totalSamples);
            string fmtStr = (brief ? ",{0},{1}" : ",  [{0},{1}]");
            foreach (KeyValuePair<Int32, Int32> da in chanHistogram)
                sw.Write(fmtStr, da.Key, da.Value);
            sw.WriteLine();
        }
    }

    public class WifiApLocaleSave : SummarySaveDescriptor
    {
        public WifiApLocaleSave(StreamWriter __sw)
        {
            sw = __sw;
            header = "[WifiLocales]";
        }
        public string GetHeaderStr()
        {
            return header + (brief ? "" : "LocaleName,FirstContact,LastContact,SPARSE HISTOGRAM[Time,Count],ApIds");
        }
        public void WriteHeaderStream()
        {
            if (!brief) sw.WriteLine();
            sw.WriteLine(GetHeaderStr());
        }
        public void WriteItems(ApRegistry apRegistry)
        {
            // Several APs can share one locale object, so a two-pass mark limits each locale to
            // one line per call. This first pass resets every mark to "touch", clearing "saved"
            // marks from an earlier call. Because SaveSummaries calls this once per interface,
            // each call lists every locale again.
            foreach (KeyValuePair<string, ApData> data in apRegistry.apDict)
                if (data.Value.locale != null)
                    data.Value.locale.visit = "touch";
            foreach (KeyValuePair<string, ApData> data in apRegistry.apDict)
                if (data.Value.locale != null && data.Value.locale.visit != "saved")
                {
                    // Only the first AP reached for a locale gets here. The "saved" mark set at
                    // the end makes the other APs pointing to the same locale skip it.
                    WifiApLocale locale = data.Value.locale;
                    // The interval times use dateTimeFormat, unlike the date-only columns of the
                    // other sections.
                    sw.Write("{0},{1},{2}", locale.name, locale.intervalStart.ToString(dateTimeFormat), locale.intervalEnd.ToString(dateTimeFormat));
                    string fmtStr = (brief ? ",{0},{1}" : ",  [{0},{1}]");
                    foreach (KeyValuePair<Double, Int32> localeTime in locale.localeTimeDict)
                        sw.Write(fmtStr, localeTime.Key, localeTime.Value);
                    // A locale's APs are linked in a ring through anotherApInLocale. The walk
                    // starts at the next AP and stops on returning to this one, which is then
                    // written last. The loop ends only if the ring leads back to data.Value.
                    for (ApData ap = data.Value.anotherApInLocale; ap != data.Value; ap = ap.anotherApInLocale)
                        sw.Write(",{0}", ap.apId);
                    if (data.Value != null)
                        sw.Write(",{0}", data.Value.apId);
                    sw.WriteLine();
                    data.Value.locale.visit = "saved";
                }
        }
    }

    #endregion // WifiSummarySaveDescriptors

    // Wifi Processing Info state.
    public class WifiSampleState
    {
        /// <summary>
        /// Every field keeps its initial value until a sample of the matching type sets it.
        /// ComputeSummaries creates a new instance for each file, so no value carries over from one
        /// file to the next.
        /// </summary>
        public WifiState State = new WifiState("unknown");
        public string Error = "NoError";
        public string ConnBssid = "UnknownBSSID";
        public Int32 ConnLinkSpeed = Int32.MinValue;
        public Int32 ConnLevel = Int32.MinValue;
        public string InterfaceGuid = "UnknownInterface";
        public string InterfaceCard = "UnknownCard";
        public Int32 Security = -1;
        public Int32 Cypher = -1;
        public Int32 Authentication = -1;
        public string Profile = "UnknownProfile";

        // Scan variables. To handle interleaved AccessPoints
        public string ScanBssid = "UnknownBSSID";
        public Int32 ScanLevel = Int32.MinValue;
        public Int32 ScanChannel = Int32.MinValue;

        // Copy the given object's fields into this object
        public WifiSampleState CopyFrom(WifiSampleState s)
        {
            // Assigns every field from s and returns this, so the call can be used as an
            // expression.
            State = s.State;
            Error = s.Error;
            ConnBssid = s.ConnBssid;
            ConnLinkSpeed = s.ConnLinkSpeed;
            ConnLevel = s.ConnLevel;
            InterfaceGuid = s.InterfaceGuid;
            InterfaceCard = s.InterfaceCard;
            Security = s.Security;
            Cypher = s.Cypher;
            Authentication = s.Authentication;
            Profile = s.Profile;
            ScanBssid = s.ScanBssid;
            ScanLevel = s.ScanLevel;
            ScanChannel = s.ScanChannel;
            return this;
        }
    }

    /// <summary>
    /// Holds state shared by the two phases. The platform helper, AP hash and AP registry are
    /// created in ComputeSummaries and read by SaveSummaries, so ComputeSummaries must run first
    /// and must receive at least one file.
    /// </summary>
    public class WifiSummary
    {
        Platformisms fromPlatform;
        ApHash apHash;
        ApRegistry apRegistry;
        WifiApLocaleTable wifiApLocaleTable;
        // The Wifi blackboard
        public SortedDictionary<string, WifiInterface> Interface_Dict = new SortedDictionary<string, WifiInterface>();

        // return DateTime of last sample in last file
        public DateTime ComputeSummaries(List<Interval.filesamples_t> filesamples, Interval.dtConfigInfo DtConfigInfo)
        {
            int filesamples_size;

            DateTime LastSampleTime = DateTime.MinValue;
            filesamples_size = filesamples.Count;
            // With an empty list, the method returns DateTime.MinValue before any field is
            // assigned.
            if (filesamples.Count < 1)
            {
                return LastSampleTime;
            }
            // The platform comes from the first character of the first file's name, taken after
            // the last backslash. "a" selects Android handling, "s" or "w" selects Windows, and
            // anything else gets the base Platformisms.
            string[] pathSegment = filesamples[0].path.Split('\\');
            string version = pathSegment[pathSegment.Length - 1].Substring(0,1);
            if(version == "a")
            {
                fromPlatform = new AndroidPlatformisms();
            }
            else if (version == "s" || version == "w")
            {
                fromPlatform = new WindowsPlatformisms();
            }
            else
            {
                //unknown version
                fromPlatform = new Platformisms();
            }
            // A new hash and registry are built on every call, so earlier AP data survives only
            // through what ApFileRestore reads back.
            apHash = new ApHash();
            apRegistry = new ApRegistry(fromPlatform, apHash,
                filesamples[0].path + ".csv");
            wifiApLocaleTable = new WifiApLocaleTable();
            ApFileRestore restore = new ApFileRestore(apHash, apRegistry);
            // The restore runs before any sample is processed, so restored AP entries are already
            // present when new scan samples are stored.
            restore.ReadFile(DtConfigInfo);

            try
            {
                for (int i = 0; i < filesamples_size; i++)
                {
                    // Summary files are skipped entirely. They contribute no samples, no
                    // timestamps and no CloseStates call.
                    if (!filesamples[i].file_is_summary)
                    {
                        // LastSampleTime restarts at each file's start time, so the backward-time
                        // check below works only within a file and against its start.
                        LastSampleTime = filesamples[i].starttime;
                        WifiSampleState currWifiState = new WifiSampleState();

                        for (int j = 0; j < filesamples[i].samples.Count; j++)
                        {
                            Interval.Sample sample = filesamples[i].samples[j];

                            DateTime SampleDateTime = filesamples[i].starttime;
                            // Sample timestamps are seconds offset from the file's starttime. For
                            // example, starttime 10:00:00 plus timestamp 90.5 gives 10:01:30.5.
                            SampleDateTime = SampleDateTime.AddSeconds(sample.timestamp);

                            if (SampleDateTime < LastSampleTime)
                            {
                                globalData.addmsg("Sample time is less than last sample time" + SampleDateTime + ", " + LastSampleTime);
                                // A sample earlier than the previous one is logged and clamped to
                                // the previous time, which keeps the times non-decreasing.
                                SampleDateTime = LastSampleTime;
                            }

                            int interleavedScans = -1;
                            // Values are applied in order, so when a type repeats within one
                            // sample, the last value wins.
                            for (int valueIndex = 0; sample.wifi_ctrvals != null && valueIndex < sample.wifi_ctrvals.Count; ++valueIndex)
                            {
                                Interval.wifi_ctrSample wifiSample = sample.wifi_ctrvals[valueIndex];
                                switch (wifiSample.wifiType)
                                {
                                    case Interval.wifiSampleTypes.wifiState:
                                        WifiState wifiStateConv = new WifiState(wifiSample.wifiString);
                                        // A scanning state is not stored as the current state; it
                                        // marks where the scan data begins.
                                        if (wifiStateConv.state == WifiState.Types.scanning)
                                        {
                                            interleavedScans = valueIndex + 1; // after interleavedScans number there will be bssid
                                            valueIndex = sample.wifi_ctrvals.Count; // skip out of this for loop and go to scan sample storing
                                            apRegistry.StoreScanSample(interleavedScans, sample.wifi_ctrvals, SampleDateTime);
                                        }
                                        else
                                        {
                                            currWifiState.State = wifiStateConv;
                                        }
                                        break;
                                    case Interval.wifiSampleTypes.wifiError:
                                        currWifiState.Error = wifiSample.wifiString;
                                        break;
                                    case Interval.wifiSampleTypes.wifiConnBssid:
                                        currWifiState.ConnBssid = wifiSample.wifiString;
                                        break;
                                    case Interval.wifiSampleTypes.wifiConnLinkSpeed:
                                        currWifiState.ConnLinkSpeed = wifiSample.val;
                                        break;
                                    case Interval.wifiSampleTypes.wifiConnLevel:
                                        currWifiState.ConnLevel = wifiSample.val;
                                        break;
                                    case Interval.wifiSampleTypes.wifiConnInterfaceGuid:
                                        currWifiState.InterfaceGuid = wifiSample.wifiString;
                                        break;
                                    case Interval.wifiSampleTypes.wifiConnInterfaceCard:
                                        currWifiState.InterfaceCard = wifiSample.wifiString;
                                        break;
                                    case Interval.wifiSampleTypes.wifiConnSecurity:
                                        currWifiState.Security = wifiSample.val;
                                        break;
                                    case Interval.wifiSampleTypes.wifiConnCypher:
                                        currWifiState.Cypher = wifiSample.val;
                                        break;
                                    case Interval.wifiSampleTypes.wifiConnAuthentication:
                                        currWifiState.Authentication = wifiSample.val;
                                        break;
                                    case Interval.wifiSampleTypes.wifiConnProfile:
                                        currWifiState.Profile = wifiSample.wifiString;
                                        break;
                                    // Each scan-related type ends the loop by pushing valueIndex
                                    // past the end, then passes the whole value list to
                                    // StoreScanSample with a start index. That index is the
                                    // current one for a BSSID, one past it for a level or scanning
                                    // state, and two past it for a frequency. Values after that
                                    // point never reach currWifiState.
                                    case Interval.wifiSampleTypes.wifiApBssid:
                                        interleavedScans = valueIndex;
                                        valueIndex = sample.wifi_ctrvals.Count; // skip out of this for loop and go to scan sample storing
                                        apRegistry.StoreScanSample(interleavedScans, sample.wifi_ctrvals, SampleDateTime);
                                        break;
                                    case Interval.wifiSampleTypes.wifiApFrequency:
                                        interleavedScans = valueIndex + 2; // after interleavedScans number there will be bssid
                                        valueIndex = sample.wifi_ctrvals.Count; // skip out of this for loop and go to scan sample storing
                                        apRegistry.StoreScanSample(interleavedScans, sample.wifi_ctrvals, SampleDateTime);
                                        break;
                                    case Interval.wifiSampleTypes.wifiApLevel:
                                        interleavedScans = valueIndex + 1; // after interleavedScans number there will be bssid
                                        valueIndex = sample.wifi_ctrvals.Count; // skip out of this for loop and go to scan sample storing
                                        apRegistry.StoreScanSample(interleavedScans, sample.wifi_ctrvals, SampleDateTime);
                                        break;
                                    default:
                                        // An unknown type is logged and skipped, and the loop goes
                                        // on with the next value.
                                        globalData.addmsg("Warning: Invalid Wifi Sample. May be extra info.");
                                        break;
                                }
                            }

                            if (sample.wifi_ctrvals != null)
                            {
                                // The interface key joins GUID and card with "!". Until a file
                                // supplies those values, its samples go to
                                // "UnknownInterface!UnknownCard".
                                string interfaceId = currWifiState.InterfaceGuid + "!" + currWifiState.InterfaceCard;
                                if (!Interface_Dict.ContainsKey(interfaceId))
                                {
                                    // A WifiInterface is created the first time its key is seen
                                    // and reused in later files.
                                    Interface_Dict.Add(interfaceId, new WifiInterface(apHash, fromPlatform)); //Construct tables (measurements)
                                }
                                // The sample is not stored when its first value is a wifiState
                                // with val 1. Any other first type, or any other val, sends it to
                                // StoreSample.
                                if (sample.wifi_ctrvals[0].wifiType != Interval.wifiSampleTypes.wifiState || sample.wifi_ctrvals[0].val != 1)
                                {
                                    Interface_Dict[interfaceId].StoreSample(currWifiState, apRegistry, SampleDateTime);
                                }
                            }

                            LastSampleTime = SampleDateTime;
                        }

                        // After each file, every known interface closes its states, including
                        // interfaces not seen in this file, all with the same final currWifiState
                        // and time.
                        foreach (KeyValuePair<string, WifiInterface> data in Interface_Dict)
                        {
                            if (i + 1 < filesamples_size)
                            {
                                // The gap passed is the time from this file's end to the next
                                // file's start. The last file gets TimeSpan.MaxValue instead.
                                data.Value.CloseStates(filesamples[i + 1].starttime - filesamples[i].endtime, currWifiState, LastSampleTime);
                            }
                            else
                            {
                                data.Value.CloseStates(TimeSpan.MaxValue, currWifiState, LastSampleTime);
                            }
                        }
                        // The final locale interval is stored only when the last file is a
                        // non-summary file, because this check sits inside that branch.
                        if (i + 1 == filesamples_size)
                            WifiApLocale.currLocale.StoreFinalInterval();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception stops work on the remaining files, and the method still returns
                // the last sample time reached.
                globalData.addmsg("Exception thrown in WifiSummary ComputingSummaries" + e.Message);
            }

            return LastSampleTime;
        }

        // Format results and store in TDT summary file. 
        public void SaveSummaries(Interval.dtConfigInfo DtConfig, Interval.dtSysInfo MySysInfo, 
        DateTime RequestedIntervalStart, DateTime RequestedIntervalEnd)
        {
            string wifiFile = DtConfig.FullPathname(DtConfig.WifiFileName);
            string apFile = DtConfig.FullPathname(DtConfig.ApFileName); //For associated AP files
            StreamWriter wifiWriter = null;
            StreamWriter apWriter = null;
            bool saved = false;
            try
            {
                // The Wi-Fi file is created even when Interface_Dict is empty. It then stays
                // empty, yet it is still marked saved and moved to upload.
                wifiWriter = new StreamWriter(wifiFile);
                wifiWriter.AutoFlush = true;

                //In case there is more than one Interface/Card, do it for each combination.
                foreach (KeyValuePair<string, WifiInterface> data in Interface_Dict)
                {
                    // Each interface gets its own complete block starting with [VersionDate], so
                    // two interfaces produce two full summaries. The AP-based sections repeat the
                    // same shared registry data in each block.
                    wifiWriter.WriteLine("[VersionDate]");
                    wifiWriter.WriteLine("{0}", DtConfig.VersionDate.ToString("MM\\/dd\\/yyyy HH\\:mm\\:ss"));
                    HeaderSave headerSave = new HeaderSave(wifiWriter);
                    // The interface's card name goes where ConcatTdtsAndDeleteFiles passes its
                    // data-source label.
                    headerSave.WriteHeaderStream(DtConfig, MySysInfo, data.Value.currState.InterfaceCard,
                         RequestedIntervalStart, RequestedIntervalEnd);

                    WifiStateSave wifiStateSave = new WifiStateSave(wifiWriter);
                    wifiStateSave.WriteItems(data.Value.wifiStateTable.stateTable);
                    WifiStateTransitSave wifiStateTransitSave = new WifiStateTransitSave(wifiWriter);
                    wifiStateTransitSave.WriteHeaderStream();
                    wifiStateTransitSave.WriteItems(data.Value.wifiStateTable.stateTransitTable);
                    WifiConnectedSave wifiConnectedSave = new WifiConnectedSave(wifiWriter);
                    wifiConnectedSave.WriteHeaderStream();
                    wifiConnectedSave.WriteItems(data.Value.wifiConnectedTable);
                    WifiErrorSave wifiErrorSave = new WifiErrorSave(wifiWriter);
                    wifiErrorSave.WriteHeaderStream();
                    wifiErrorSave.WriteItems(data.Value.wifiErrorTable);
                    WifiApSave wifiApSave = new WifiApSave(wifiWriter);
                    wifiApSave.WriteHeaderStream();
                    wifiApSave.WriteItems(apRegistry);
                    WifiRssSave wifiRssSave = new WifiRssSave(wifiWriter);
                    wifiRssSave.WriteHeaderStream();
                    wifiRssSave.WriteItems(apRegistry);
                    WifiChannelSave wifiChannelSave = new WifiChannelSave(wifiWriter);
                    wifiChannelSave.WriteHeaderStream();
                    wifiChannelSave.WriteItems(apRegistry);
                    WifiApLocaleSave wifiApLocaleSave = new WifiApLocaleSave(wifiWriter);
                    wifiApLocaleSave.WriteHeaderStream();
                    wifiApLocaleSave.WriteItems(apRegistry);

                    // The AP file is deleted and rewritten for each interface from the same apHash
                    // and apRegistry, so the copy written for the last interface is the one that
                    // remains.
                    if (File.Exists(apFile))
                    {
                        File.Delete(apFile);
                    }
                    apWriter = new StreamWriter(apFile);
                    apWriter.AutoFlush = true;

                    ApFileSave apFileSave = new ApFileSave(apWriter);
                    apFileSave.WriteHeaderStream();
                    apFileSave.WriteItems(apHash);
                    ApFileLocaleSave apLocaleSave = new ApFileLocaleSave(apWriter);
                    apLocaleSave.WriteHeaderStream("");
                    apLocaleSave.WriteItems(apRegistry);

                    apWriter.Close();
                }
                wifiWriter.Close();
                // saved becomes true only after every section and the AP file are written and the
                // Wi-Fi writer is closed.
                saved = true;
            }
            catch (Exception e)
            {
                globalData.addmsg("Warning: Exception writing wifi Summary to file: <" + wifiFile + ">. Exception: <" + e.Message + ">.");
                // On failure both partial outputs are closed and removed, so MoveToUpload below
                // finds no file and uploads nothing.
                if (wifiWriter != null) wifiWriter.Dispose();
                if (apWriter != null) apWriter.Dispose();
                if (File.Exists(wifiFile))
                {
                    File.Delete(wifiFile);
                }
                if (File.Exists(apFile))
                {
                    File.Delete(apFile);
                }
            }

            // Upload and clean-up run even after a failed write, but the Wi-Fi sample files are
            // kept then for a later run.
            MoveToUpload(wifiFile, DtConfig.WifiFileName, DtConfig);
            if (saved) DeleteFiles(DtConfig.DirName, DtScpWifiConfigSetup.FIND_WIFI_FILES);
            // Merge, counter, sample and string files are removed from DirName whether or not the
            // write succeeded.
            DeleteFiles(DtConfig.DirName, DtScpWifiConfigSetup.FIND_MERGE_FILES);
            DeleteFiles(DtConfig.DirName, DtScpWifiConfigSetup.FIND_COUNTER_FILES);
            DeleteFiles(DtConfig.DirName, DtScpWifiConfigSetup.FIND_SAMPLE_FILES);
            DeleteFiles(DtConfig.DirName, DtScpWifiConfigSetup.FIND_STRING_FILES);

            string BattFile = DtConfig.FullPathname(DtConfig.BattFileName);
            // Each ConcatTdtsAndDeleteFiles call builds one file from the matching files, and the
            // following MoveToUpload moves it. When nothing matches, no file is created and the
            // move is skipped.
            ConcatTdtsAndDeleteFiles("Battery", BattFile, DtConfig.DirName,
                DtConfig.FindBattFiles, DtConfig, MySysInfo, RequestedIntervalStart, RequestedIntervalEnd);
            MoveToUpload(BattFile, DtConfig.BattFileName, DtConfig);

            string ThermFile = DtConfig.FullPathname(DtConfig.ThermFileName);
            ConcatTdtsAndDeleteFiles("Thermal", ThermFile, DtConfig.DirName,
                DtConfig.FindThermFiles, DtConfig, MySysInfo, RequestedIntervalStart, RequestedIntervalEnd);
            MoveToUpload(ThermFile, DtConfig.ThermFileName, DtConfig);

            string FgndFile = DtConfig.FullPathname(DtConfig.FgndFileName);
            // Foreground files are searched in the USERLOGS_DIR subfolder, not in DirName itself.
            ConcatTdtsAndDeleteFiles("Foreground", FgndFile, DtConfig.DirName + DtScpWifiConfigSetup.USERLOGS_DIR,
                DtConfig.FindFgndFiles, DtConfig, MySysInfo, RequestedIntervalStart, RequestedIntervalEnd);
            MoveToUpload(FgndFile, DtConfig.FgndFileName, DtConfig);
        }

        // Delete files one by one as using searchpattern might give unexpected files that belong to other modules
        private void DeleteFiles(string deleteFromFolder, string deleteFilenames)
        {
            // Errors are logged, not thrown, so a failure here never stops the caller's remaining
            // clean-up. A failure to list the files ends only this call.
            try
            {
                DirectoryInfo deleteDirInfo = new DirectoryInfo(deleteFromFolder);
                FileInfo[] tdtInfo = deleteDirInfo.GetFiles(deleteFilenames);
                if (tdtInfo.GetLength(0) < 1)
                {
                    return;
                }
                foreach (FileInfo tdt in tdtInfo)
                {
                    try
                    {
                        tdt.Delete();
                    }
                    catch (Exception e)
                    {
                        // An IOException, either direct or as the inner exception, is ignored
                        // silently and that file stays in place. Other errors are logged, and the
                        // loop moves to the next file.
                        if (!(e is IOException) && !(e.InnerException is IOException))
                        {
                            globalData.addmsg("Warning: Exception while deleting extra tdt files:" + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                globalData.addmsg("Warning: Exception while finding files to delete: " + e.Message);
            }
        }

        private void ConcatTdtsAndDeleteFiles(string devCollected, string concatTo, string concatFromFolder, string fromFilenames,
            Interval.dtConfigInfo DtConfig, Interval.dtSysInfo MySysInfo, DateTime RequestedIntervalStart, DateTime RequestedIntervalEnd)
        {
            // sources holds the name of the file being copied, so the log message can name it.
            string sources = "Unknown";
            StreamWriter sw = null;
            StreamReader sr = null;
            try
            {
                DirectoryInfo tdtDirInfo = new DirectoryInfo(concatFromFolder);
                FileInfo[] tdtInfo = tdtDirInfo.GetFiles(fromFilenames);
                // With no matching files, the method returns before concatTo is created, so there
                // is no empty file to upload.
                if (tdtInfo.GetLength(0) < 1)
                {
                    return;
                }
                sw = new StreamWriter(concatTo);
                sw.AutoFlush = true;
                // The output starts with the same [VersionDate] and header block as the Wi-Fi
                // file, labelled with devCollected. Each source's lines follow in the order
                // GetFiles returned them.
                sw.WriteLine("[VersionDate]");
                sw.WriteLine("{0}", DtConfig.VersionDate.ToString("MM\\/dd\\/yyyy HH\\:mm\\:ss"));
                HeaderSave headerSave = new HeaderSave(sw);
                headerSave.WriteHeaderStream(DtConfig, MySysInfo, devCollected,
                     RequestedIntervalStart, RequestedIntervalEnd);
                foreach (FileInfo tdt in tdtInfo)
                {
                    sources = tdt.Name;
                    sr = tdt.OpenText();
                    if (sr != null)
                    {
                        while (!sr.EndOfStream)
                        {
                            sw.WriteLine(sr.ReadLine());
                        }
                        sr.Close();
                    }
                }
                // Sources are deleted only after all of them have been copied and the output
                // closed. If copying throws, they are kept, and whatever was written stays at
                // concatTo for the caller's MoveToUpload.
                sw.Close();

                foreach (FileInfo tdt in tdtInfo)
                {
                    tdt.Delete();
                }
            }
            catch (Exception e)
            {
                globalData.addmsg("Warning: Exception while concatenating tdt files. Src: <" + sources + ">; Dst:<" + concatTo + ">: " + e.Message);
            }
            finally
            {
                // Closing a StreamReader or StreamWriter a second time has no effect. sr refers
                // only to the last file opened.
                if (sr != null) sr.Close();
                if (sw != null) sw.Close();
            }
        }

        private void MoveToUpload(string tdtFile, string tdtFileName, Interval.dtConfigInfo DtConfig)
        {
            try
            {
                if (File.Exists(tdtFile)) // may not exist if observed no background diagnostics
                {
                    // The upload folder is created on demand under DirName.
                    DirectoryInfo uploadDir = new DirectoryInfo(DtConfig.DirName + DtScpWifiConfigSetup.UPLOAD_DIR);
                    if (!uploadDir.Exists)
                    {
                        uploadDir.Create();
                    }
                    // File.Move throws if a file of that name already exists in the upload folder.
                    // The error is then logged and the source file stays where it was.
                    File.Move(tdtFile, DtConfig.DirName + DtScpWifiConfigSetup.UPLOAD_DIR + "\\" + tdtFileName);
                }
            }
            catch (Exception e)
            {
                globalData.addmsg("Warning: Exception moving tdt Summary file: <" + tdtFile +
                    "> to file: <" + DtConfig.DirName + DtScpWifiConfigSetup.UPLOAD_DIR + "\\" + tdtFileName +
                    ">. Exception: <" + e.Message + ">.");
            }
        }
    }

    /// <summary>
    /// Plain status record with public fields and no behavior. proc_ok takes the OK or NO enum
    /// value, and ports and fileTypes start as empty lists.
    /// </summary>
    public class CollectorStatusObject
    {
        public enum EnumProcOk
        {
            OK,
            NO,
        }
        public EnumProcOk proc_ok;
        public List<string> ports = new List<string>();
        public List<string> fileTypes = new List<string>();
        public string procExceptionString;
        public int exitCode;
        public string cmdArgs;
        public DateTime procReqStart;
    }
}
