/*
 * Prepares a working directory for one reporting run and picks a free set of output file names.
 * The constructor creates the PrevReports, PeerReports and upload subfolders if they are missing.
 * It builds every report name from a prefix, a shared base name and an extension, then appends
 * "-1", "-2" and so on until none of the numbered names exists. The result goes to the caller's
 * dtConfigInfo through SetFileNames. The static strings fix the prefixes, extensions and search
 * patterns, and CollectorInterface reads the .da5 and .td5 extensions when it matches esrv output.
 */
namespace Analyzer
{
    using System;
    using System.IO;

    class DtScpWifiConfigSetup
    {
        /// <summary>
        /// Appended straight to a directory name, so it carries its own leading backslash.
        /// </summary>
        internal static readonly string UPLOAD_DIR = "\\UpldReports";
        internal static readonly string USERLOGS_DIR = "\\userlogs";

        internal static readonly string DTREE_REPT_PRE = "DT"; // global reports from Analyzer to server, system oriented
        internal static readonly string USER_REPT_PRE = "UR"; // user behavior native format from Analyzer to server, for SP prediction
        internal static readonly string WIFI_DAT_PRE = "w";  // generic wlan.dat machine oriented (qmgmt)
        internal static readonly string TEMP_PRE = "temp_";

        internal static readonly string WRITE_XML_EXT = ".xml";
        /// <summary>
        /// Version 4 and version 5 recorder output share the .tdt extension, so the written names
        /// differ only by prefix.
        /// </summary>
        internal static readonly string WRITE_TDT_V4_EXT = ".tdt"; // Version4 PCM recorder output
        internal static readonly string WRITE_TDT_V5_EXT = ".tdt"; // Version5 PCM recorder output
        internal static readonly string AP_V5_EXT = ".td5";
        /// <summary>
        /// Search patterns use .td5 and .da5, while the names this class writes use .tdt or .xml.
        /// </summary>
        internal static readonly string FIND_TDT_V5_EXT = ".td5"; // Version5 PCM recorder output names
        internal static readonly string FIND_DAT_V5_EXT = ".da5";

        internal static readonly string SCP_REPT_PRE = "SCP";

        internal static readonly string WIFI_REPT_PRE = "WIFI"; // For external use, versions of these have no extension
        internal static readonly string BATT_REPT_PRE = "BATT"; // version 5
        internal static readonly string FGND_REPT_PRE = "FGND"; // version 5
        internal static readonly string THERM_REPT_PRE = "THERM"; // version 5
        internal static readonly string ACCESS_POINT_REPT_PRE = "AP"; // version 5

        /// <summary>
        /// Wildcard patterns for directory searches. Each has exactly one '*', which
        /// WaitForProcessFiles uses to split off a base name; for example FIND_WIFI_FILES is
        /// "w*.da5".
        /// </summary>
        internal static readonly string FIND_WIFI_FILES = WIFI_DAT_PRE + "*" + FIND_DAT_V5_EXT;
        internal static readonly string FIND_BATT_FILES = "batt-screen*" + FIND_TDT_V5_EXT;
        internal static readonly string FIND_FGND_FILES = "fgnd*" + FIND_TDT_V5_EXT;
        internal static readonly string FIND_THERM_FILES = "therm*" + FIND_TDT_V5_EXT;
        internal static readonly string FIND_MERGE_FILES = TEMP_PRE + "merge*" + FIND_DAT_V5_EXT;
        internal static readonly string FIND_COUNTER_FILES = TEMP_PRE + "counter_section*" + FIND_DAT_V5_EXT;
        internal static readonly string FIND_SAMPLE_FILES = TEMP_PRE + "sample_section*" + FIND_DAT_V5_EXT;
        internal static readonly string FIND_STRING_FILES = TEMP_PRE + "string_section*" + FIND_DAT_V5_EXT;


        // when there are multiple ids assigned to the same set of files, constructors are tedious.
        // use a single constructor that serves the purpose of generating a list of files with the
        // right names.
        internal DtScpWifiConfigSetup(string dirname, Interval.dtConfigInfo DtConfig)
        {
            // Names are built in a fresh dtConfigInfo and copied into DtConfig only at the end, so
            // DtConfig is left unchanged if the constructor throws.
            Interval.dtConfigInfo localDtConfig = new Interval.dtConfigInfo();
            localDtConfig.DirName = dirname;
            // The three subfolders are created before any names are chosen, and the Exists check
            // skips folders already present.
            DirectoryInfo di = new DirectoryInfo(dirname + "\\PrevReports");
            if (!di.Exists)
		        di.Create();
            di = new DirectoryInfo(dirname + "\\PeerReports");
            if (!di.Exists)
		        di.Create();
            di = new DirectoryInfo( dirname +  UPLOAD_DIR);
            if (!di.Exists)
		        di.Create();

            DateTime now = DateTime.Now;
            string basename;
            // With no base name given, the current date in yyyyMMdd form is used, so runs on the
            // same day collide and get numbered.
            if (DtConfig.FileBaseName == "") basename = now.ToString("yyyyMMdd");
            else basename = DtConfig.FileBaseName;
            // now loop generating, appending numbers till no conflicts
            string fileBaseName = basename;
            // Example with base name "run": DTrun.xml, URrun.xml, SCPrun.tdt, WIFIrun.tdt,
            // BATTrun.tdt, FGNDrun.tdt and THERMrun.tdt.
            localDtConfig.DtreeReptFileName = DTREE_REPT_PRE + fileBaseName + WRITE_XML_EXT;
            localDtConfig.UserReptFileName = USER_REPT_PRE + fileBaseName + WRITE_XML_EXT;
            localDtConfig.SCPStatesFileName = SCP_REPT_PRE + fileBaseName + WRITE_TDT_V4_EXT;
            localDtConfig.WifiFileName = WIFI_REPT_PRE + fileBaseName + WRITE_TDT_V5_EXT;
            localDtConfig.BattFileName = BATT_REPT_PRE + fileBaseName + WRITE_TDT_V5_EXT;
            localDtConfig.FgndFileName = FGND_REPT_PRE + fileBaseName + WRITE_TDT_V5_EXT;
            localDtConfig.ThermFileName = THERM_REPT_PRE + fileBaseName + WRITE_TDT_V5_EXT;

            // The access point name contains no base name, so it is the same for every run and is
            // not part of the conflict check.
            localDtConfig.ApFileName = ACCESS_POINT_REPT_PRE + AP_V5_EXT;

            localDtConfig.FindWifiFiles = FIND_WIFI_FILES;
            localDtConfig.FindBattFiles = FIND_BATT_FILES;
            localDtConfig.FindFgndFiles = FIND_FGND_FILES;
            localDtConfig.FindThermFiles = FIND_THERM_FILES;
 
            // A set counts as taken if any one of its seven files exists, so all names move to the
            // next number together. Suffixes run from -1 to -99, and the loop stops either at a
            // free set or when i reaches 100.
            for (int i = 1; (File.Exists(dirname + "\\" + localDtConfig.DtreeReptFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.UserReptFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.SCPStatesFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.WifiFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.BattFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.FgndFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.ThermFileName)) && i < 100;
                 i++)
            {
                fileBaseName = basename + "-" + i.ToString();
                localDtConfig.DtreeReptFileName = DTREE_REPT_PRE + fileBaseName + WRITE_XML_EXT;
                localDtConfig.UserReptFileName = USER_REPT_PRE + fileBaseName + WRITE_XML_EXT;
                localDtConfig.SCPStatesFileName = SCP_REPT_PRE + fileBaseName + WRITE_TDT_V4_EXT;
                localDtConfig.WifiFileName = WIFI_REPT_PRE + fileBaseName + WRITE_TDT_V5_EXT;
                localDtConfig.BattFileName = BATT_REPT_PRE + fileBaseName + WRITE_TDT_V5_EXT;
                localDtConfig.FgndFileName = FGND_REPT_PRE + fileBaseName + WRITE_TDT_V5_EXT;
                localDtConfig.ThermFileName = THERM_REPT_PRE + fileBaseName + WRITE_TDT_V5_EXT;
            }
            // Records the base name actually used, for example "run-2", so the caller sees the
            // suffix that was chosen.
            localDtConfig.FileBaseName = fileBaseName;
            // The names are checked again because the loop also ends at i == 100 without finding a
            // free set. If the -99 set is still taken, the constructor throws and DtConfig keeps
            // its old names.
            if (File.Exists(dirname + "\\" + localDtConfig.DtreeReptFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.UserReptFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.SCPStatesFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.WifiFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.BattFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.FgndFileName) ||
                    File.Exists(dirname + "\\" + localDtConfig.ThermFileName))
            {
                throw new Exception("Files like <" + dirname + "\\" + localDtConfig.DtreeReptFileName + "> exist, out of sequence numbers");
            }
            // then enter the new instance to DtConfig (and all the files names it holds)
              DtConfig.SetFileNames(localDtConfig);
        }
    }
}
