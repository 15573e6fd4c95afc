/*
 * Main runs the analysis in a fixed order. It sets up the folder's file names and search patterns,
 * asks the esrv collector to summarize into the folder and waits for it, and reads serial number,
 * model and install date from WMI. It then folds each non-summary sample file into the process
 * summary and saves that with the foreground reports. Last, it reads the Wi-Fi sample files, sorts
 * them by start time, and computes and saves the Wi-Fi summaries. Most failures only add a warning
 * through globalData.addmsg, and the run continues with the data it has.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace Analyzer
{
    /// <summary>
    /// The start: analyzes the data folder named by the first argument and leaves the reports in
    /// its upload folder.
    /// </summary>
    class Program
    {
        public static void Main(string[] args)
        {
            // Without an argument, the fixed default folder is analyzed.
            string folder = (args.Length > 0) ? args[0] : @"C:\COLLSVCDATA";

            Interval.dtConfigInfo DtConfig = new Interval.dtConfigInfo();
            // The version date is the last write time of the running assembly's file.
            DtConfig.VersionDate = File.GetLastWriteTime(typeof(Program).Assembly.Location);
            DtConfig.SavePlistForUpload = Interval.UploadOrNot.SAVE_FOR_UPLOAD;
            // Runs before any of DtConfig's file names or search patterns are read below.
            new DtScpWifiConfigSetup(folder, DtConfig);

            // Ask esrv to write its summary files into the data folder, then wait for them.
            CollectorInterface collector = new CollectorInterface();
            CollectorStatusObject status = new CollectorStatusObject();
            status.ports = collector.GetRegistrySubKeys();
            status.fileTypes.Add(DtConfig.FindWifiFiles);
            status.fileTypes.Add(DtConfig.FindBattFiles);
            status.fileTypes.Add(DtConfig.FindThermFiles);
            // For example, folder C:\D with first port 5 gives /summarize /directory="C:\D"
            // /port=5. Only the first port is used, and with no registry subkeys the /port switch
            // is left out.
            status.cmdArgs = "/summarize /directory=\"" + folder + "\"" + ((status.ports.Count > 0) ? " /port=" + status.ports[0] : "");
            collector.RequestSummarize(ref status);
            // A false result only logs the recorded exception text, and the analysis goes on with
            // whatever files are in the folder.
            if (!collector.WaitForProcessFiles(folder, status))
            {
                globalData.addmsg("Warning: esrv: " + status.procExceptionString);
            }

            Interval.dtSysInfo sysInfo = new Interval.dtSysInfo();
            // Stays empty if WMI fails. One try covers all three queries, so a failure on the
            // serial number also leaves the model and the install date unset.
            string firstBootDate = "";
            try
            {
                sysInfo.SerialNum = wmiValue("Win32_BIOS", "SerialNumber");
                sysInfo.Model = wmiValue("Win32_ComputerSystem", "Model");
                // ManagementDateTimeConverter parses WMI's DMTF date string. The escaped slashes
                // and colons stay literal whatever the culture's separators are.
                firstBootDate = ManagementDateTimeConverter.ToDateTime(wmiValue("Win32_OperatingSystem", "InstallDate")).ToString(@"MM\/dd\/yyyy HH\:mm\:ss");
            }
            catch (Exception e)
            {
                globalData.addmsg("Warning: WMI gave no system information: " + e.Message);
            }

            ProcessSmryMgr procSmryMgr = new ProcessSmryMgr();
            foreach (smgr.summary_t sampleFile in new smgr().samplefiles(folder))
            {
                // Summary files are skipped. Each other file gets its own smgr, so a file that
                // fails to read costs only a warning.
                if (!sampleFile.is_summary_file)
                {
                    try
                    {
                        smgr sampleMgr = new smgr();
                        sampleMgr.readfile(sampleFile.path);
                        procSmryMgr.incorporateASampleFile(sampleMgr);
                    }
                    catch (Exception e)
                    {
                        globalData.addmsg("Warning: Exception reading " + sampleFile.path + ": " + e.Message);
                    }
                }
            }

            FgndTimeTdtReader.FgndReports fgndReports;
            try
            {
                fgndReports = new FgndTimeTdtReader().ReadFile(DtConfig);
            }
            catch (ReptReadException)
            {
                // An unreadable foreground report is replaced by an empty one, so the process
                // summary is still saved.
                fgndReports = new FgndTimeTdtReader.FgndReports();
            }
            procSmryMgr.saveProcessSummary(folder, sysInfo.SerialNum, firstBootDate, fgndReports, DtConfig);

            List<Interval.filesamples_t> wifiFiles = new List<Interval.filesamples_t>();
            foreach (FileInfo fi in new DirectoryInfo(folder).GetFiles(DtConfig.FindWifiFiles))
            {
                Interval.filesamples_t wifiFile = new Interval.filesamples_t();
                wifiFile.path = folder + "\\" + fi.Name;
                smgr wifiMgr = new smgr();
                try
                {
                    wifiMgr.readfile(wifiFile.path);
                }
                catch (Exception e)
                {
                    globalData.addmsg("Warning: Exception reading " + wifiFile.path + ": " + e.Message);
                    continue;
                }
                // Uses the same test as smgr.samplefiles: a file is a summary file when it counts
                // more samples in total than it stores.
                wifiFile.file_is_summary = wifiMgr.hdr.ntotsamples > wifiMgr.hdr.nsamples;
                // FromFileTime reads the header times as FILETIME ticks and gives local times.
                wifiFile.starttime = DateTime.FromFileTime(wifiMgr.hdr.starttime);
                wifiFile.endtime = DateTime.FromFileTime(wifiMgr.hdr.endtime);
                wifiFile.samples = wifiMgr.Samples;
                wifiFiles.Add(wifiFile);
            }
            // ComputeSummaries receives the files oldest first.
            wifiFiles.Sort((a, b) => a.starttime.CompareTo(b.starttime));

            WifiSummary wifiSummary = new WifiSummary();
            DateTime lastSampleTime = wifiSummary.ComputeSummaries(wifiFiles, DtConfig);
            // The report runs from the earliest file's start to the last sample time. With no
            // Wi-Fi files, both ends are lastSampleTime.
            wifiSummary.SaveSummaries(DtConfig, sysInfo, (wifiFiles.Count > 0) ? wifiFiles[0].starttime : lastSampleTime, lastSampleTime);
        }

        // The first object's value of a WMI class property.
        private static string wmiValue(string wmiClass, string property)
        {
            // Only the first object returned is read. A class with no instances gives "".
            foreach (ManagementObject mo in new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass).Get())
            {
                return mo[property].ToString();
            }
            return "";
        }
    }
}
