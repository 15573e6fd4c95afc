using System;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using Xunit;

namespace Analyzer.Tests
{
    public class HostTests
    {
        [Fact]
        public void TheControllerStartsTheCollectorWithSettingsAndStopsIt()
        {
            var collector = new controller();
            mmap.ipchdr header;
            ServiceControllerStatus status;

            // The last argument is the sample interval, which comes back through the shared header
            // checked below.
            collector.start(SampleFile.NewFolder(), 10, 60, 600, 5);
            Assert.Equal(0, collector.collstatus(out header));
            Assert.Equal(5, header.sample_interval);
            Assert.True(collector.status(out status));
            Assert.Equal(ServiceControllerStatus.Running, status);

            // A paused collector is restarted with the new settings too.
            new ServiceController("SampleCollector").Pause();
            collector.start(SampleFile.NewFolder(), 10, 60, 600, 7);
            Assert.Equal(0, collector.collstatus(out header));
            Assert.Equal(7, header.sample_interval);

            collector.stop();
            Assert.True(collector.status(out status));
            Assert.Equal(ServiceControllerStatus.Stopped, status);
            Assert.Equal(-1, collector.collstatus(out header));
            var shared = new mmap();
            Assert.Equal(0, shared.getipchdr().sample_interval);
            Assert.Equal(2, shared.Lasterr);
        }

        // Runs a summarize request against the esrv stand-in with the given files spooled.
        static CollectorStatusObject Summarize(string dir, params string[] spooled)
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            string spool = SampleFile.NewFolder();
            foreach (string name in spooled) File.WriteAllText(Path.Combine(spool, name), "data");
            Environment.SetEnvironmentVariable("ESRV_DIR", Path.Combine(stubs, "stubs", "esrv"));
            Environment.SetEnvironmentVariable("ESRV_SPOOL", spool);
            var status = new CollectorStatusObject { cmdArgs = "/summarize /directory=\"" + dir + "\"" };
            status.fileTypes.Add("w*.da5");
            try
            {
                Assert.True(new CollectorInterface().RequestSummarize(ref status));
                return status;
            }
            finally
            {
                Environment.SetEnvironmentVariable("ESRV_DIR", null);
                Environment.SetEnvironmentVariable("ESRV_SPOOL", null);
            }
        }

        [Fact]
        public void EsrvWritesItsSpooledFilesAndTheWaitFindsThem()
        {
            string dir = SampleFile.NewFolder();
            CollectorStatusObject status = Summarize(dir, "w1.da5");

            Assert.True(new CollectorInterface().WaitForProcessFiles(dir, status));
            Assert.True(File.Exists(Path.Combine(dir, "w1.da5")));
        }

        [Fact]
        public void WithNothingSpooledTheWaitReportsFewerFiles()
        {
            string dir = SampleFile.NewFolder();
            CollectorStatusObject status = Summarize(dir);

            Assert.False(new CollectorInterface().WaitForProcessFiles(dir, status));
            // The expected count is 1 even though nothing is spooled, and the message is compared
            // exactly, without a closing parenthesis.
            Assert.Equal("Fewer files ready than expected. (0 out of 1", status.procExceptionString);
        }

        [Fact]
        public void OnlyPortValuesStartingWith49AreRegisteredPorts()
        {
            // Writes under HKEY_LOCAL_MACHINE, so the test needs rights to create that key; the
            // finally removes both values whatever the asserts do.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(CollectorInterface.REGISTRY_USER_ESRV_SVC_PORTS);
            try
            {
                key.SetValue("49001", 1);
                key.SetValue("50001", 1);
                // A value named 49001 is listed and 50001 is not, so the filter goes by the
                // leading digits 49.
                Assert.Contains("49001", new CollectorInterface().GetRegistrySubKeys());
                Assert.DoesNotContain("50001", new CollectorInterface().GetRegistrySubKeys());
            }
            finally
            {
                key.DeleteValue("49001");
                key.DeleteValue("50001");
                key.Close();
            }
        }
    }
}
