/*
 * Follows one Wi-Fi interface through a time-ordered stream of samples and fills per-day tables.
 * StoreSample is called once per sample in time order, and CloseStates at the end of each file;
 * lastTime links the calls, so the time between two samples is charged to the state held since the
 * earlier one. A connection opens at the first connected sample that has a BSSID. It closes on
 * disconnect, on a change of BSSID or on a long gap between files, and its length and last quality
 * then go into power-of-two bins under the hashed ApId. Errors are counted per day, error text and
 * ApId.
 */
using System;
using System.Collections.Generic;

namespace Analyzer
{
    public class WifiTable
    {
    }

    public class WifiState
    {
        // unknown and scanning, then the interface states that the Windows WLAN API names.
        public enum Types
        {
            unknown,
            scanning,
            not_ready,
            connected,
            ad_hoc_network_formed,
            disconnecting,
            disconnected,
            associating,
            discovering,
            authenticating,
        }

        public Types state = Types.unknown;

        /// <summary>
        /// Compares the name with each enum name, ignoring case; for example, "Connected" gives
        /// connected. A name that matches none, including null, leaves unknown.
        /// </summary>
        public WifiState(string stateName)
        {
            foreach (Types t in Enum.GetValues(typeof(Types)))
            {
                if (string.Equals(t.ToString(), stateName, StringComparison.OrdinalIgnoreCase))
                {
                    state = t;
                }
            }
        }
    }

    public class StateData
    {
        public int occurred;
        public TimeSpan timeInState;
        public string name;
    }

    public class State_Data
    {
        /// <summary>
        /// Keyed by state, so a day holds at most one StateData per state.
        /// </summary>
        public SortedDictionary<WifiState.Types, StateData> dict = new SortedDictionary<WifiState.Types, StateData>();
    }

    public class StateTable : WifiTable
    {
        public SortedDictionary<DateTime, State_Data> dict = new SortedDictionary<DateTime, State_Data>();
    }

    public class StateTransitData
    {
        public int occurred;
        public DateTime enteredTime;
    }

    public class WifiTransitTable : WifiTable
    {
        // date -> "from->to" -> transitions
        public SortedDictionary<DateTime, SortedDictionary<string, StateTransitData>> dict = new SortedDictionary<DateTime, SortedDictionary<string, StateTransitData>>();
    }

    public class WifiStateTable : WifiTable
    {
        public StateTable stateTable = new StateTable();
        public WifiTransitTable stateTransitTable = new WifiTransitTable();
    }

    public class WifiConnectedTable : WifiTable
    {
        // ApId -> power-of-two bin -> count; every ApId of connectedDict is also in lastRssDict.
        public SortedDictionary<string, SortedDictionary<double, int>> connectedDict = new SortedDictionary<string, SortedDictionary<double, int>>();
        public SortedDictionary<string, SortedDictionary<double, int>> lastRssDict = new SortedDictionary<string, SortedDictionary<double, int>>();
    }

    public class WifiErrorTable : WifiTable
    {
        // date -> error -> ApId -> count
        public SortedDictionary<DateTime, SortedDictionary<string, SortedDictionary<string, Int32>>> errorDict = new SortedDictionary<DateTime, SortedDictionary<string, SortedDictionary<string, Int32>>>();
    }

    /// <summary>
    /// The tables of one Wi-Fi interface: time and occurrences per state, state transitions,
    /// connection times and last RSS per access point, and errors.
    /// </summary>
    public class WifiInterface
    {
        /// <summary>
        /// Never filled, so its fields serve as the "not reported" markers: a ConnBssid or Error
        /// equal to unseen's means the sample had none.
        /// </summary>
        private static readonly WifiSampleState unseen = new WifiSampleState();

        /// <summary>
        /// The first sample whose state differs from this initial state counts as an entry to its
        /// state and as a transition from the initial one.
        /// </summary>
        public WifiSampleState currState = new WifiSampleState();
        public WifiStateTable wifiStateTable = new WifiStateTable();
        public WifiConnectedTable wifiConnectedTable = new WifiConnectedTable();
        public WifiErrorTable wifiErrorTable = new WifiErrorTable();

        private ApHash apHash;
        private Platformisms platform;
        // The previous sample's time; MinValue when no state time runs.
        private DateTime lastTime = DateTime.MinValue;
        // The longest step seen between two samples.
        private TimeSpan sampleInterval = TimeSpan.Zero;
        // The open connection; null when there is none.
        private string connBssid;
        /// <summary>
        /// connStart is the time of the open connection's first sample; connLastRss is its latest
        /// quality after TranslateRss.
        /// </summary>
        private DateTime connStart;
        private int connLastRss;

        public WifiInterface(ApHash _apHash, Platformisms _platform)
        {
            apHash = _apHash;
            platform = _platform;
        }

        public void StoreSample(WifiSampleState state, ApRegistry apRegistry, DateTime time)
        {
            // The first sample, or the first one after CloseStates reset lastTime, adds no time
            // because there is no earlier sample to measure from.
            if (lastTime != DateTime.MinValue)
            {
                // Keeps the longest step for CloseStates to compare gaps against; steps of 2 s and
                // then 5 s leave 5 s.
                if (time - lastTime > sampleInterval) sampleInterval = time - lastTime;
                // The span since the previous sample is charged to currState, the state held
                // during it, on lastTime's day. A span across midnight goes entirely to the
                // earlier day.
                AddStateTime(lastTime, time);
            }
            // Only a change of state counts. The entry is booked on the new state for this
            // sample's day, and a transit such as "disconnected->connected" is counted and stamped
            // with the latest time it happened.
            if (state.State.state != currState.State.state)
            {
                GetStateData(time, state.State.state).occurred++;
                string transit = currState.State.state + "->" + state.State.state;
                SortedDictionary<string, StateTransitData> transits = GetDateEntry(wifiStateTable.stateTransitTable.dict, time);
                if (!transits.ContainsKey(transit))
                {
                    transits.Add(transit, new StateTransitData());
                }
                transits[transit].occurred++;
                transits[transit].enteredTime = time;
            }

            // Counts as connected only when the state is connected and a BSSID is reported.
            bool connected = state.State.state == WifiState.Types.connected && state.ConnBssid != unseen.ConnBssid;
            // A disconnect or a switch to another BSSID closes the open connection at this
            // sample's time before a new one may open. Roaming from A to B therefore closes A and
            // opens B in the same call.
            if (connBssid != null && (!connected || state.ConnBssid != connBssid))
            {
                CloseConnection(time);
            }
            if (connected)
            {
                // A continuing connection keeps its start time; only the last quality and the
                // registry sample are updated.
                if (connBssid == null)
                {
                    connBssid = state.ConnBssid;
                    connStart = time;
                }
                // Stored after translation, so lastRssDict bins are on the quality scale; on
                // Android, -70 dBm gives 60, which lands in bin 64. The registry below receives
                // the raw level.
                connLastRss = platform.TranslateRss(state.ConnLevel);
                apRegistry.StoreApSample(state.ConnBssid, state.ConnLinkSpeed, state.ConnLevel, state.ScanChannel,
                    state.InterfaceGuid, state.InterfaceCard, state.Profile, state.Security, state.Authentication,
                    state.Cypher, time);
            }

            // An error counts once, when it is first reported.
            if (state.Error != unseen.Error && state.Error != currState.Error)
            {
                SortedDictionary<string, SortedDictionary<string, Int32>> errors = GetDateEntry(wifiErrorTable.errorDict, time);
                if (!errors.ContainsKey(state.Error))
                {
                    errors.Add(state.Error, new SortedDictionary<string, Int32>());
                }
                // Without a BSSID, the error is filed under the unseen marker itself instead of a
                // hash.
                string apId = (state.ConnBssid == unseen.ConnBssid) ? state.ConnBssid : apHash.GetApHash(state.ConnBssid);
                AddToBin(errors[state.Error], apId);
            }

            // currState must hold this sample before the next call, because both the state-change
            // test and the error test compare against it.
            currState.CopyFrom(state);
            lastTime = time;
        }

        /// <summary>
        /// Ends a file: the open state's time runs to lastSampleTime. A gap to the next file that
        /// is longer than the longest step between samples closes the open connection, and the
        /// gap counts to no state.
        /// </summary>
        public void CloseStates(TimeSpan gapToNextFile, WifiSampleState lastState, DateTime lastSampleTime)
        {
            // Charges the time from the last sample to lastSampleTime to the current state. Moving
            // lastTime forward keeps the next StoreSample from counting that span again.
            if (lastTime != DateTime.MinValue)
            {
                AddStateTime(lastTime, lastSampleTime);
                lastTime = lastSampleTime;
            }
            // With a longest step of 5 s, a 60 s gap closes the connection at lastSampleTime and
            // resets lastTime, so the next file's first sample adds no time. A 3 s gap keeps both,
            // and the next StoreSample charges the gap to the current state. With fewer than two
            // samples, sampleInterval is zero, so any positive gap resets.
            if (gapToNextFile > sampleInterval)
            {
                if (connBssid != null)
                {
                    CloseConnection(lastSampleTime);
                }
                lastTime = DateTime.MinValue;
            }
        }

        private void AddStateTime(DateTime from, DateTime to)
        {
            GetStateData(from, currState.State.state).timeInState += to - from;
        }

        /// <summary>
        /// Creates the day and state entries on first use, naming the entry after the state, so
        /// callers can add to the result directly.
        /// </summary>
        private StateData GetStateData(DateTime time, WifiState.Types state)
        {
            if (!wifiStateTable.stateTable.dict.ContainsKey(time.Date))
            {
                wifiStateTable.stateTable.dict.Add(time.Date, new State_Data());
            }
            State_Data states = wifiStateTable.stateTable.dict[time.Date];
            if (!states.dict.ContainsKey(state))
            {
                StateData data = new StateData();
                data.name = state.ToString();
                states.dict.Add(state, data);
            }
            return states.dict[state];
        }

        /// <summary>
        /// Same lookup for the string-keyed daily tables used for both transitions and errors.
        /// </summary>
        private static SortedDictionary<string, T> GetDateEntry<T>(SortedDictionary<DateTime, SortedDictionary<string, T>> dict, DateTime time)
        {
            if (!dict.ContainsKey(time.Date))
            {
                dict.Add(time.Date, new SortedDictionary<string, T>());
            }
            return dict[time.Date];
        }

        private void CloseConnection(DateTime time)
        {
            string apId = apHash.GetApHash(connBssid);
            // Both ApId entries are created under one check, which is what keeps every
            // connectedDict key in lastRssDict.
            if (!wifiConnectedTable.connectedDict.ContainsKey(apId))
            {
                wifiConnectedTable.connectedDict.Add(apId, new SortedDictionary<double, int>());
                wifiConnectedTable.lastRssDict.Add(apId, new SortedDictionary<double, int>());
            }
            // For example, a 100 s connection lands in bin 128, and one of 0 s lands in bin 1.
            AddToBin(wifiConnectedTable.connectedDict[apId], PowerOfTwoBin((time - connStart).TotalSeconds));
            AddToBin(wifiConnectedTable.lastRssDict[apId], PowerOfTwoBin(connLastRss));
            // A null connBssid means no connection is open, so the next connected sample starts a
            // new one.
            connBssid = null;
        }

        private static void AddToBin<T>(SortedDictionary<T, int> bins, T bin)
        {
            if (!bins.ContainsKey(bin))
            {
                bins.Add(bin, 0);
            }
            bins[bin]++;
        }

        // The smallest power of two above the value, at least 1 and at most 2^38, as
        // WifiApLocale.StoreTime bins its spans.
        private static double PowerOfTwoBin(double value)
        {
            double binBase = 1;
            // Doubling stops at the first power above the value or at the cap of 2^38. A value
            // below 1, including a negative one, stays at 1. Because the test is <=, exactly 64
            // gives 128.
            while (binBase <= value && binBase < 274877906944d)
            {
                binBase += binBase;
            }
            return binBase;
        }
    }
}
