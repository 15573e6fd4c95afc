/*
 * Drives an external esrv executable and waits for the report files it writes. RequestSummarize
 * stamps the request start time on a CollectorStatusObject, runs esrv through LaunchEsrv with that
 * object's arguments and waits for it to exit. WaitForProcessFiles then takes the same object and
 * returns false at once if the request recorded an exception. Otherwise it polls the directory for
 * each expected file pattern, accepting only files that fit the request start time and that it can
 * lock. GetRegistrySubKeys separately lists value names under a fixed services registry key.
 */
namespace Analyzer
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using Microsoft.Win32;
    using System.Security.Permissions;

    public class CollectorInterface
    {
        public const String REGISTRY_USER_ESRV_SVC_PORTS =
		    "SYSTEM\\CurrentControlSet\\services\\USER_ESRV_SVC\\ports";

		/// <summary>
		/// Returns the names of values, not subkeys, under the ports key that start with "49". A
		/// missing key or any registry error yields an empty list, because the catch swallows
		/// everything.
		/// </summary>
		public List<string> GetRegistrySubKeys()
		{
			List<string> response = new List<string>();
			try
			{
                RegistryKey Key = Registry.LocalMachine.OpenSubKey(REGISTRY_USER_ESRV_SVC_PORTS);
				if (Key != null)
				{
                    foreach (String subKeyName in Key.GetValueNames())
					{
						if (subKeyName.StartsWith("49"))
						{
							response.Add(subKeyName);
						}
					}
                    Key.Close();
				}
			}
			catch
			{}
			return response;
		}

        /// <summary>
        /// Runs esrv synchronously with currStatus.cmdArgs and stores its exit code. procReqStart
        /// is set before launch so WaitForProcessFiles can tell new files from old ones. Non-empty
        /// stdout is only logged, and the call still returns true. If launching fails, LaunchEsrv
        /// returns the message instead of throwing. Reading ExitCode on a process that never
        /// started then throws, so the catch records the message in procExceptionString and returns
        /// false.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public bool RequestSummarize(ref CollectorStatusObject currStatus)
        {
            // Cleared first so that a failure left over from an earlier request does not make
            // WaitForProcessFiles give up.
            currStatus.procExceptionString = "";
            try
            {
                Process myProcess = new Process();
                currStatus.procReqStart = DateTime.Now;
                bool waitforExit = true;
                string sRetVal = LaunchEsrv(myProcess, currStatus.cmdArgs, waitforExit);
                if (sRetVal != "")
                {
                     globalData.addmsg("Error: Esrv interface requesting:" + currStatus.cmdArgs + ": ReturnString was not empty =" + sRetVal);
                }
                currStatus.exitCode = myProcess.ExitCode;
                myProcess.Close();
                return true;
            }
            catch( Exception e)
            {
                currStatus.procExceptionString = e.Message;
                globalData.addmsg("Error: Esrv interface failed requesting:" + currStatus.cmdArgs + ": Exception String=" + e.Message );
                return false;
            }
        }

        /// <summary>
        /// Starts esrv from ESRV_DIR, or a fixed default folder, using that folder as the working
        /// directory, with no window and stdout redirected. The caller owns myProcess and must
        /// close it. Returns stdout when waitforExit is true, an empty string when not waiting, and
        /// the exception message when starting fails, so a non-empty result may be either output or
        /// an error message.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public string LaunchEsrv(Process myProcess, string strCmdLine, bool waitforExit)
        {
            try
            {
                // The ESRV_DIR environment variable names the folder esrv is in.
                string esrvdir = Environment.GetEnvironmentVariable("ESRV_DIR") ?? "C:\\Program Files\\Sony\\PELVOVAN Care\\esrv";
                string esrvexe = esrvdir + "\\esrv";
                ProcessStartInfo myInfo = new ProcessStartInfo(esrvexe);
                myInfo.WorkingDirectory = esrvdir;
                myInfo.Arguments = strCmdLine;
				// UseShellExecute must be false for RedirectStandardOutput to be allowed.
				myInfo.UseShellExecute = false;
				myInfo.RedirectStandardOutput = true;
				myInfo.CreateNoWindow = true;
				myInfo.WindowStyle = ProcessWindowStyle.Hidden;

                myProcess.StartInfo = myInfo;
                myProcess.Start();
				if (waitforExit)
				{
					myProcess.WaitForExit();
                    // The redirected stdout has to be consumed, so read it here.
                    string strRetVal = myProcess.StandardOutput.ReadToEnd();
					return strRetVal;
				}
                else
                {
                    return "";
                }
            }
            catch( Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Returns true only when every pattern in procStatus.fileTypes matched a file that could
        /// then be locked; otherwise it writes a count into procStatus.procExceptionString. Each
        /// pattern must contain '*', since the base name is the text before it. Without one,
        /// Remove(-1) throws, and the outer catch turns that into a logged error and a false
        /// result. For each pattern the wait is at most about 5 s of searching plus 5 s of lock
        /// attempts.
        /// </summary>
        public bool WaitForProcessFiles(string dirName, CollectorStatusObject procStatus)
        {
			// Wait until the esrv process has created the files we look for.
			// If the files already exist no time is wasted.
			string retname = "NotFound";
			bool retval = false;
			int numfound = 0;
            if (procStatus.procExceptionString != "") return false;

            try
            {
                foreach (string theFileType in procStatus.fileTypes )
                {
                    // The file may legitimately not exist (no data was sent for it to have
                    // been created), so check for it 5 times spaced 1 second apart.
                    string basename = theFileType.Remove(theFileType.IndexOf('*'));
                    int i;
                    retname = "NotFound";
                    retval = false;
                    for (i = 0; i < 5; i++)
                    {
                        DateTime req_start = procStatus.procReqStart;
                        // Patterns ending in .da5 are matched directly. A non-empty file counts
                        // only if it was written at or after the request start, and an empty file
                        // only if it was created before it. The first accepted file wins.
                        if (theFileType.EndsWith(DtScpWifiConfigSetup.FIND_DAT_V5_EXT))
                        {
                            DirectoryInfo di = new DirectoryInfo(dirName);
                            FileInfo[] rgFiles = di.GetFiles(theFileType);
                            foreach( FileInfo fi in rgFiles)
                            {
                                if ((fi.Length != 0) && (fi.LastWriteTime < req_start)) continue;
                                if ((fi.Length == 0) && (fi.CreationTime >= req_start)) continue;
                                retname = fi.Name;
                                break;
                            }
                        }
                        else
                        {
                            // Look for the version 5 file with the same base name created since the request.
                            string app = basename + "*" + DtScpWifiConfigSetup.FIND_TDT_V5_EXT;
                            DirectoryInfo di = new DirectoryInfo(dirName);
                            FileInfo[] rgFiles = di.GetFiles(app);
                            foreach( FileInfo fi in rgFiles)
                            {
                                // Only a file created at or after procReqStart counts, so files
                                // left from earlier runs are passed over.
                                if (fi.CreationTime < req_start) continue;
                                retname = fi.Name;
                                break;
                            }
                        }
                        // A hit leaves the loop without waiting; a miss sleeps, which spaces the
                        // five searches one second apart.
                        if (retname != "NotFound") break;
                        Thread.Sleep(1000);
                    }
                    // A pattern never found is skipped without being counted, so the final count
                    // falls short.
                    if (retname == "NotFound") continue;
                    // The file exists, but it might not be fully written yet.
                    // Once we can lock it, esrv is done with it.
                    int lockcount = 0;
                    retval = false;
                    // Up to five attempts one second apart. Opening for write and locking the
                    // first byte succeeds only once no other handle blocks it, and closing
                    // releases the lock straight away.
                    while ((retval == false) && ( lockcount < 5 ))
                    {
                        FileStream fs = null;
                        try
                        {
                            fs = new FileStream(dirName + "\\" + retname, System.IO.FileMode.Open, System.IO.FileAccess.Write);
                            fs.Lock(0, 1);
                            fs.Close();
                            retval = true;
                        }
                        catch (Exception e )
                        {
                            // The stream is closed on failure so the next attempt does not collide
                            // with this program's own handle.
                            if (fs != null) fs.Close();
                            Thread.Sleep(1000);
                            lockcount++;
                            globalData.addmsg("Info: some esrv file not ready. <" + retname + "> Retry:" + i + " Message: " + e.Message);
                        }
                    }
                    if (retval == true) numfound++;
				}
			}
			catch
			{
				globalData.addmsg("Error: Analyzer-Esrv interface WaitForProcessFiles failed.");
			}

			// Example: three patterns with two found and locked leave numfound at 2, so the call
			// returns false and reports 2 out of 3.
			if (numfound == procStatus.fileTypes.Count)
			{
                procStatus.procExceptionString = "";  // Don't fire off an addmsg for them
				return true;
			}
			procStatus.procExceptionString = "Fewer files ready than expected. (" +
				numfound + " out of " + procStatus.fileTypes.Count;
			return false;
		}
    }
}
