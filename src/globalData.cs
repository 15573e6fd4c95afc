/*
 * Holds process-wide helpers: a logger that writes each message to standard error, a controller
 * for a fixed Windows service, and sysinfo, which gathers machine and user facts once. Before each
 * decision the controller refreshes the service's status. It waits up to five seconds for the
 * target state and swallows every failure, so callers learn the outcome only through status or
 * collstatus. sysinfo's static constructor runs on first use and locates the folder of the loaded
 * Analyzer.dll. It loads apptable.csv from there into procTable and records the current user and
 * the processor names read from the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Management;


namespace Analyzer
{
    /// <summary>
    /// The program's log: every message is written as one line to standard error.
    /// </summary>
    public class globalData
    {
        public static void addmsg(string msg)
        {
            Console.Error.WriteLine(msg);
        }
    }

    public class controller
    {
        /// <summary>
        /// Bound to the service by name at construction, so a missing service surfaces later as an
        /// exception inside the methods below, where it is swallowed.
        /// </summary>
        ServiceController svcCtl;
        public controller()
        {
            svcCtl = new ServiceController("SampleCollector");
        }
        /// <summary>
        /// Returns false and reports Stopped when the status cannot be read, so Stopped alone does
        /// not mean the query worked.
        /// </summary>
        public bool status(out ServiceControllerStatus s)
        {
            try
            {
                svcCtl.Refresh();
                s = svcCtl.Status;
                return true;
            }
            catch
            {
                s = ServiceControllerStatus.Stopped;
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when the service is not running or anything throws, and 0 when the header
        /// read from a new mmap has a non-zero sample_interval. Otherwise it returns that mmap's
        /// Lasterr. s starts as a default header, so it is assigned on every path.
        /// </summary>
        public int collstatus(out mmap.ipchdr s)
        {
            s = new mmap.ipchdr();
            try
            {
                svcCtl.Refresh();
                if (svcCtl.Status == ServiceControllerStatus.Running)
                {
                    mmap a = new mmap();
                    s = a.getipchdr();
                    if (s.sample_interval == 0)
                    {
                        return a.Lasterr;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    // Collector is not running
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// From Stopped it starts, from Paused it continues, and from any other state it only
        /// waits. A timeout after five seconds is swallowed like every other error.
        /// </summary>
        public void start()
        {
            try
            {
                svcCtl.Refresh();
                if (svcCtl.Status == ServiceControllerStatus.Stopped)
                {
                    svcCtl.Start();
                }
                else
                {
                    if (svcCtl.Status == ServiceControllerStatus.Paused)
                    {
                        svcCtl.Continue();
                    }
                }
                svcCtl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5));
            }
            catch { }
        }
        /// <summary>
        /// Restarts the service with these settings as start arguments; a running or paused
        /// service is stopped first because arguments are only read at start.
        /// </summary>
        public void start(string dirname, int nsamples, int proc_interval, 
            int mod_interval, int sample_interval)
        {
            try
            {
                svcCtl.Refresh();
                if (svcCtl.Status == ServiceControllerStatus.Running || svcCtl.Status == ServiceControllerStatus.Paused)
                {
                    svcCtl.Stop();
                }

                // Status is cached, so it is refreshed again. The wait for Stopped must succeed
                // before Start, because starting a service that is not stopped throws; a timeout
                // here skips the start entirely.
                svcCtl.Refresh();
                svcCtl.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));
                string[] s = new string[8];
                // Example: dirname "D:\data" and nsamples 10 give "/directory=D:\data" and
                // "/nsamples=10". The three counter arguments are fixed.
                s[0]="/directory="+dirname;
                s[1] = "/nsamples=" + nsamples.ToString();
                s[2] = "/sampleinterval=" + sample_interval.ToString();
                s[3] = "/dllinterval=" + mod_interval.ToString();
                s[4] = "/procinterval=" + proc_interval.ToString();
                s[5] = @"/counter=\Processor(_Total)\% Processor Time:1";
                s[6] = @"/counter=\PhysicalDisk(_Total)\Disk Bytes/sec:1";
                s[7] = @"/counter=\Network Interface(*)\Bytes Total/sec:1";
                svcCtl.Start(s);
                svcCtl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5));
            }
            catch { }
        }
        /// <summary>
        /// Waits for Stopped even when the service is already stopping, so a stop begun elsewhere
        /// is also awaited.
        /// </summary>
        public void stop()
        {
            try
            {
                svcCtl.Refresh();
                if (svcCtl.Status == ServiceControllerStatus.Running || svcCtl.Status == ServiceControllerStatus.Paused)
                {
                    svcCtl.Stop();
                }
                svcCtl.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));
            }
            catch { }
        }
        /// <summary>
        /// Sends custom command 128 only while the service is running; other states and errors are
        /// silently ignored.
        /// </summary>
        public void saveNow()
        {
            try
            {
                svcCtl.Refresh();
                if (svcCtl.Status == ServiceControllerStatus.Running)
                {
                    svcCtl.ExecuteCommand(128);
                }
            }
            catch { }
        }
    }

    static class sysinfo
    {
        /// <summary>
        /// Set once by the static constructor. ncores is the number of CentralProcessor subkeys, or
        /// 0 when that key cannot be opened, in which case processors stays null.
        /// </summary>
        internal static int ncores;
        internal static string[] processors;
        internal static SecurityIdentifier sid;
        internal static string username;
        /// <summary>
        /// Keyed by lower-case executable name. It is never null after the static constructor,
        /// though it may be empty.
        /// </summary>
        internal static Dictionary<string, procTableEntry> procTable;

        /// <summary>
        /// Each line is exename,bg|fg[,yes]. bg maps to processSystem, fg to processApplication and
        /// anything else to processUnknown, while a third field of yes sets stop_aggregation. For
        /// example "Tool.EXE,FG,yes" becomes key "tool.exe" as an application with aggregation
        /// stopped. For duplicate names the first line wins. A line with no comma throws on
        /// tablefields[1], which ends reading, but entries read before it stay in the table.
        /// </summary>
        private static void readProcTable(string filename)
        {
            // Created before the file check so that callers get an empty table, not null, when the
            // file is missing.
            procTable = new Dictionary<string, procTableEntry>();

            if (!File.Exists(filename))
            {
                globalData.addmsg("Warning: Application table " + filename + " does not exist.");
                return;
            }

            StreamReader sr = null;
            try
            {
                sr = new System.IO.StreamReader(filename);

                while (!sr.EndOfStream)
                {
                    procTableEntry p;
                    string nextline = sr.ReadLine();
                    string[] tablefields = nextline.Split(',');  //Set at production time

                    p.exename = tablefields[0].ToLowerInvariant();
                    if (tablefields[1].Equals("bg", StringComparison.InvariantCultureIgnoreCase))
                    {
                        p.type = processType.processSystem;
                    }
                    else if (tablefields[1].Equals("fg", StringComparison.InvariantCultureIgnoreCase))
                    {
                        p.type = processType.processApplication;
                    }
                    else
                    {
                        p.type = processType.processUnknown;
                    }
                    p.stop_aggregation = false;
                    if (tablefields.Length > 2 &&
                        tablefields[2].Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        p.stop_aggregation = true;
                    }


                    if (!procTable.ContainsKey(p.exename))
                    {
                        procTable.Add(p.exename, p);
                    }
                }
            }
            catch (Exception e)
            {
                globalData.addmsg("Warning: Could not read Application table " + filename + ": Exception " + e.ToString());
            }
            finally
            {
                if (sr != null) sr.Close();
            }
            return;
        }

        static sysinfo()
        {
            RegistryKey rk, rk1;
            RegistryKeyPermissionCheck rkp = RegistryKeyPermissionCheck.ReadSubTree;
            int x, lindex;
            RegistryKey localMachine = Registry.LocalMachine;
            WindowsIdentity w = WindowsIdentity.GetCurrent();

            string prefixstring = null;
            string dllname = "Analyzer.dll";

            System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            // Module names are compared case-insensitively, and the first match gives the full
            // path of the DLL.
            foreach(System.Diagnostics.ProcessModule s in currentProcess.Modules )
            {
                if (s.ModuleName.ToLowerInvariant().Equals(dllname.ToLowerInvariant()))
                {
                    prefixstring = s.FileName;
                    break;
                }
            }

            // The folder is the path up to the last backslash. If the DLL is not loaded in this
            // process, the current directory is used instead.
            if (prefixstring != null)
            {
                lindex = prefixstring.LastIndexOf('\\');
                prefixstring = prefixstring.Substring(0, lindex);
            }
            else
            {
                prefixstring = ".";
            }
            readProcTable(prefixstring + "\\apptable.csv");


            sid = w.User;
            username = w.Name;

            // Opened read-only. Each processor is a subkey named 0, 1, 2 and so on, read in that
            // order.
            rk = localMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor", rkp);

            if (rk != null)
            {
                ncores = rk.SubKeyCount;
                processors = new string[ncores];

                for (x = 0; x < ncores; x++)
                {
                    rk1 = rk.OpenSubKey(x.ToString(), rkp);
                    // A processor without a ProcessorNameString value is recorded as "NONE".
                    processors[x] = (string)rk1.GetValue("ProcessorNameString", "NONE");
                    rk1.Close();

                }
                rk.Close();
            }
            else
            {
                ncores = 0;

            }




        }
    }
}
