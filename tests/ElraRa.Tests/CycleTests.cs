/*
 * Runs ElraRaService.DoPrint and GetPrintJob against the Rig helpers, which set up queues, cloud
 * jobs and the config. The tests then read back the printed files, each device's recorded job file
 * and the log.
 */
using Xunit;

namespace ElraRa.Tests
{
    /// <summary>
    /// DoPrint's parallel cycle, and the memory limit that holds jobs back.
    /// </summary>
    public class CycleTests
    {
        [Fact]
        public void DoPrint_fetches_and_prints_for_every_enabled_printer()
        {
            string q1 = Rig.Queue("Q_DO1"), q2 = Rig.Queue("Q_DO2");
            Rig.AddJob("DO1", 4, new byte[] { 4 }, pdf: false);
            Rig.AddJob("DO2", 5, new byte[] { 5 }, pdf: false);
            var disabled = Rig.Printer("DO3", "Q_DO3", fetchPdf: false, managing: true);
            disabled.Enabled = false;
            Rig.Config(Rig.Printer("DO1", "Q_DO1", fetchPdf: false, managing: true),
                Rig.Printer("DO2", "Q_DO2", fetchPdf: false, managing: true), disabled);

            ElraRaService.DoPrint();

            // Each enabled device's job file holds the ID of the job it printed, 4 and 5, and the
            // disabled DO3 never appears in the log.
            Assert.Equal(("4", "5"), (Rig.JobsFile("DO1"), Rig.JobsFile("DO2")));
            Assert.Equal((1, 1), (Rig.Printed(q1).Length, Rig.Printed(q2).Length));
            Assert.DoesNotContain("[P-DO3]", Rig.LogText());
        }

        [Fact]
        public void Over_the_memory_limit_a_job_waits_and_is_skipped_unrecorded()
        {
            string queue = Rig.Queue("Q_MEM");
            Rig.AddJob("MEM", 1, new byte[] { 1 }, pdf: false);
            var printer = Rig.Printer("MEM", "Q_MEM", fetchPdf: false, managing: true);
            Rig.Config(printer);

            // One megabyte is below any process's working set, so the limit is always exceeded.
            MemoryMonitor.Initialize(1);
            try
            {
                ElraRaService.GetPrintJob(printer);
            }
            finally
            {
                // Resetting the limit to 0 in the finally means a throwing GetPrintJob cannot
                // leave the one-megabyte limit in force for later tests.
                MemoryMonitor.Initialize(0);
            }

            string log = Rig.LogText();
            Assert.Contains("Memory limit exceeded, waiting for memory to be available before processing job 1", log);
            Assert.Contains("Skipping job 1 due to memory constraints", log);
            Assert.Empty(Rig.Printed(queue));
            // Null means no job ID was recorded for MEM.
            Assert.Null(Rig.JobsFile("MEM"));
        }
    }
}
