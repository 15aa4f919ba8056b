/*
 * Checks the service's start and stop and its polling of the cloud server. OnStart and OnStop are
 * private, so they are called by reflection after config.json is written beside the assembly;
 * GetPrintJob is called directly for single polls. Results come from the log, the queue's .prn
 * files and the jobs file, whose id is the last job key sent to the server. Each test uses its own
 * device and queue names, since jobs files and queues persist through a run.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using ElraRa.Configuration;
using Newtonsoft.Json;
using Xunit;

namespace ElraRa.Tests
{
    /// <summary>
    /// The start and stop as mono-service drives them, and the poll of the cloud server.
    /// </summary>
    public class ServiceTests
    {
        // OnStart and OnStop as the service host calls them.
        private static void Call(ElraRaService service, string method, params object[] args) =>
            typeof(ElraRaService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

        /// <summary>
        /// OnStart reads config.json from the assembly folder, and each call overwrites that file.
        /// </summary>
        private static void WriteConfigJson(SolviBexConfig config) =>
            File.WriteAllText(Path.Combine(ElraRaService.AssemblyPath, "config.json"), JsonConvert.SerializeObject(config));

        [Fact]
        public void OnStart_loads_config_json_and_workers_print_until_OnStop()
        {
            string queue = Rig.Queue("Q_START");
            Rig.AddJob("START", 7, new byte[] { 1, 2, 3 }, pdf: false);
            WriteConfigJson(Rig.Config(Rig.Printer("START", "Q_START", fetchPdf: false, managing: true)));

            var service = new ElraRaService();
            // The string array is wrapped so that it goes to OnStart as its single argument,
            // rather than being taken as Invoke's argument list.
            Call(service, "OnStart", new object[] { new string[0] });
            // Waits until job 7 is recorded before stopping, so that a worker has printed it.
            Rig.WaitFor(() => Rig.JobsFile("START") == "7");
            Call(service, "OnStop");

            string log = Rig.LogText();
            Assert.Contains("Loaded configuration with 1 printer(s)", log);
            Assert.Contains("Worker-1 started", log);
            Assert.Contains("Started the application", log);
            Assert.Contains("Worker-1 stopped", log);
            Assert.Contains("Service stopped successfully.", log);
            Assert.Single(Rig.Printed(queue));
        }

        [Fact]
        public void OnStart_without_a_server_logs_it_and_stops()
        {
            var config = Rig.Config(Rig.Printer("NOSERVER", "Q_NOSERVER", fetchPdf: false, managing: true));
            // An empty server address makes OnStart stop before any worker is started.
            config.GlobalSettings.SolviBexCloudServer = "";
            WriteConfigJson(config);

            Call(new ElraRaService(), "OnStart", new object[] { new string[0] });

            string log = Rig.LogText();
            // The log is shared by all tests, so only the part from the last start message is
            // checked.
            log = log.Substring(log.LastIndexOf("Starting the application"));
            Assert.Contains("SolviBex server not configured.", log);
            Assert.Contains("Service stopped successfully.", log);
            Assert.DoesNotContain("worker thread", log);
        }

        [Fact]
        public void Poll_sends_the_last_job_key_and_prints_each_spl_job_once()
        {
            string queue = Rig.Queue("Q_POLL");
            // Escape, NUL, 0xFF, LF and CR bytes check that SPL data reaches the queue unchanged.
            Rig.AddJob("POLL", 1, new byte[] { 27, 0, 255, 10, 13 }, pdf: false);
            Rig.AddJob("POLL", 2, new byte[] { 2, 2 }, pdf: false);
            var printer = Rig.Printer("POLL", "Q_POLL", fetchPdf: false, managing: true);
            Rig.Config(printer);

            ElraRaService.GetPrintJob(printer);
            // Both jobs are handled in one poll, and the jobs file holds the highest id, 2.
            Assert.Equal("2", Rig.JobsFile("POLL"));
            Rig.AddJob("POLL", 3, new byte[] { 3 }, pdf: false);
            // This poll sends 2 as the last job key, so only job 3 is printed.
            ElraRaService.GetPrintJob(printer);

            Assert.Equal("3", Rig.JobsFile("POLL"));
            Assert.Equal(new[] { "\x1B\0\xFF\n\r", "\x02\x02", "\x03" }, Rig.Printed(queue));

            // A job whose file the server does not give is neither printed nor passed by a later job.
            Rig.AddJob("POLL", 4, new byte[] { 4 }, pdf: false);
            Rig.AddJob("POLL", 5, new byte[] { 5 }, pdf: false);
            string missing = Path.Combine(Rig.Cloud, "POLL", "PTJ4_.spl");
            // Renaming job 4's file makes its download fail.
            File.Move(missing, missing + ".later");
            ElraRaService.GetPrintJob(printer);
            // Job 5 is held back too and the key stays 3, so job 4 is retried rather than skipped.
            Assert.Equal(("3", 3), (Rig.JobsFile("POLL"), Rig.Printed(queue).Length));
            File.Move(missing + ".later", missing);
            // With the file back, one poll prints 4 and then 5 in order and records 5.
            ElraRaService.GetPrintJob(printer);
            Assert.Equal("5", Rig.JobsFile("POLL"));
            Assert.Equal(new[] { "\x04", "\x05" }, Rig.Printed(queue).Skip(3));
        }

        [Fact]
        public void A_wrong_credential_gets_no_jobs()
        {
            Rig.Queue("Q_CRED");
            Rig.AddJob("CRED", 1, new byte[] { 1 }, pdf: false);
            var printer = Rig.Printer("CRED", "Q_CRED", fetchPdf: false, managing: true);
            // Changing the returned config takes effect, so this poll is made with an id the
            // server rejects.
            Rig.Config(printer).GlobalSettings.CustomerID = "someone else";

            ElraRaService.GetPrintJob(printer);

            Assert.Null(Rig.JobsFile("CRED"));
            // The server's 401 is logged, and no jobs file is written.
            Assert.Contains("(401) Unauthorized", Rig.LogText());
        }

        [Fact]
        public void A_queue_that_does_not_exist_leaves_the_job_unrecorded()
        {
            Rig.AddJob("NOQ", 1, new byte[] { 1 }, pdf: false);
            // Rig.Queue is never called for Q_MISSING, so no spool folder exists for it.
            var printer = Rig.Printer("NOQ", "Q_MISSING", fetchPdf: false, managing: true);
            Rig.Config(printer);

            ElraRaService.GetPrintJob(printer);

            Assert.Null(Rig.JobsFile("NOQ"));
            Assert.Contains("Could not open print queue 'Q_MISSING'", Rig.LogText());
        }
    }
}
