/*
 * Checks PDF jobs that are rendered through SendPDFtoPrinter.exe rather than passed through. They
 * print either straight into each named queue, or into a staging printer whose captured output
 * gets the user's name added to its PJL header before it reaches the real queue. Tests prepare the
 * queue, job and printer through Rig, run GetPrintJob, and read the queue's .prn files, the log
 * and the jobs file. InjectPjlUserName is also called directly on byte strings.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ElraRa.Tests
{
    /// <summary>
    /// PDFs through SendPDFtoPrinter.exe, directly or through a staging printer that puts the
    /// user's name into the job.
    /// </summary>
    public class PdfHelperTests
    {
        [Fact]
        public void Managed_pdf_without_pjl_options_prints_to_each_queue_with_its_settings()
        {
            string q1 = Rig.Queue("Q_NC1"), q2 = Rig.Queue("Q_NC2");
            Rig.AddJob("NC", 1, Rig.Pdf("nc"), pdf: true, copies: 2, duplex: true, color: true);
            // Queue names separated by '|' each receive the whole job.
            var printer = Rig.Printer("NC", "Q_NC1|Q_NC2", fetchPdf: true, managing: true, paper: "Letter");
            Rig.Config(printer);

            ElraRaService.GetPrintJob(printer);

            foreach (string queue in new[] { q1, q2 })
            {
                string job = Rig.Printed(queue).Single();
                // The output carries the job's copies, duplex and color, and the paper setting in
                // upper case.
                Assert.Contains("@PJL SET COPIES=2\r\n@PJL SET DUPLEX=ON\r\n@PJL SET RENDERMODE=COLOR\r\n@PJL SET PAPER=LETTER\r\n", job);
                Assert.Contains("% nc", job);
            }
            Assert.Equal("1", Rig.JobsFile("NC"));
        }

        [Fact]
        public void Staging_printer_output_reaches_the_queue_with_the_users_name()
        {
            string queue = Rig.Queue("Q_ST", "Ricoh MP C3004 PS");
            // The user name holds quotes and a line break, all of which the injected header
            // strips.
            Rig.AddJob("ST", 1, Rig.Pdf("st"), pdf: true, user: "j.\"smith\"\r\n");
            var printer = Rig.Printer("ST", "Q_ST", fetchPdf: true, managing: true);
            var config = Rig.Config(printer);
            // With both flags set, both USERNAME and HOSTLOGINNAME are written, as the theory
            // below also shows.
            config.GlobalSettings.UpdateSPLUserName = config.GlobalSettings.Equitrac = true;

            // Creates a staging printer for the managed queue, named after it with " (ElraRa
            // staging)" and using the real queue's driver, as the driver file check below shows.
            PrinterMarshaller.EnsureStagingPrinters(config.Printers, true, true);
            ElraRaService.GetPrintJob(printer);

            Assert.Equal("Ricoh MP C3004 PS", File.ReadAllText(Path.Combine(Rig.Spool, "Q_ST (ElraRa staging)", "driver")).Trim());
            string job = Rig.Printed(queue).Single();
            Assert.Contains("@PJL SET USERNAME=\"j.smith\"\r\n@PJL SET HOSTLOGINNAME=\"j.smith\"\r\n@PJL ENTER LANGUAGE=PDF\r\n%PDF", job);
            // Exactly one USERNAME line: an existing one is replaced rather than a second one
            // added.
            Assert.Single(job.Split('\n'), line => line.StartsWith("@PJL SET USERNAME"));
            Assert.Equal("1", Rig.JobsFile("ST"));
        }

        [Fact]
        public void Unmanaged_pdf_prints_to_its_queue_and_without_one_is_logged_and_recorded()
        {
            string queue = Rig.Queue("Q_DIR");
            Rig.AddJob("DIR", 1, Rig.Pdf("dir"), pdf: true);
            Rig.AddJob("NOQUEUE", 1, Rig.Pdf("none"), pdf: true);
            var direct = Rig.Printer("DIR", "Q_DIR", fetchPdf: true, managing: false);
            // A blank queue name counts as no queue; FetchPDF without passthrough then only logs
            // the problem, yet the job is still recorded in the jobs file.
            var none = Rig.Printer("NOQUEUE", " ", fetchPdf: true, managing: false, printerIp: "127.0.0.1:lp");
            Rig.Config(direct, none);

            ElraRaService.GetPrintJob(direct);
            ElraRaService.GetPrintJob(none);

            Assert.Contains("% dir", Rig.Printed(queue).Single());
            Assert.Contains("Job 1: FetchPDF=true without PdfPassthrough requires a LocalPrintQueue", Rig.LogText());
            Assert.Equal("1", Rig.JobsFile("NOQUEUE"));
        }

        [Theory]
        [InlineData("\x1B%-12345X@PJL JOB\r\n@PJL SET USERNAME=\"SYSTEM\"\r\n@PJL ENTER LANGUAGE=PCL\r\ndata", true, true,
            "\x1B%-12345X@PJL JOB\r\n@PJL SET USERNAME=\"bob\"\r\n@PJL SET HOSTLOGINNAME=\"bob\"\r\n@PJL ENTER LANGUAGE=PCL\r\ndata")]
        [InlineData("\x1B%-12345X@PJL SET USERNAME=\"SYSTEM\"\r\n@PJL ENTER LANGUAGE=PDF\r\n@PJL SET USERNAME=x\n", false, true,
            "\x1B%-12345X@PJL SET USERNAME=\"SYSTEM\"\r\n@PJL SET HOSTLOGINNAME=\"bob\"\r\n@PJL ENTER LANGUAGE=PDF\r\n@PJL SET USERNAME=x\n")]
        [InlineData("plain data", true, false, "\x1B%-12345X@PJL\r\n@PJL SET USERNAME=\"bob\"\r\nplain data")]
        public void The_users_name_goes_at_the_end_of_the_pjl_header(string output, bool userName, bool equitrac, string expected)
        {
            // Latin-1 maps each byte to one char and back, so the strings stand for the bytes
            // exactly.
            Encoding latin1 = Encoding.GetEncoding(28591);

            // The third argument adds or replaces USERNAME and the fourth adds HOSTLOGINNAME, both
            // just before the first ENTER LANGUAGE line, so a USERNAME line after it stays
            // untouched; data with no PJL gets a new header opened by the job escape.
            byte[] job = PrinterMarshaller.InjectPjlUserName(latin1.GetBytes(output), "bob", userName, equitrac);

            Assert.Equal(expected, latin1.GetString(job));
        }

        [Fact]
        public void A_failing_helper_is_logged_and_a_staging_job_without_capture_is_not_recorded()
        {
            Rig.Queue("Q_NOSTAGE");
            Rig.AddJob("NOSTAGE", 1, Rig.Pdf("nostage"), pdf: true);
            var printer = Rig.Printer("NOSTAGE", "Q_NOSTAGE", fetchPdf: true, managing: true);
            // UpdateSPLUserName sends the PDF to a staging printer, but none was created for this
            // queue, and the log shows the helper exiting with code 1 on it.
            Rig.Config(printer).GlobalSettings.UpdateSPLUserName = true;

            ElraRaService.GetPrintJob(printer);

            string log = Rig.LogText();
            Assert.Contains("SendPDFtoPrinter.exe failed for 'doc.pdf' on Q_NOSTAGE (ElraRa staging) (exit code 1)", log);
            Assert.Contains("The staging printer of queue Q_NOSTAGE captured nothing", log);
            // When nothing is captured the job is not recorded, so no jobs file exists for the
            // device.
            Assert.Null(Rig.JobsFile("NOSTAGE"));
        }
    }
}
