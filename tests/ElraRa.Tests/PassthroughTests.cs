/*
 * Checks how PDF jobs reach a printer unrendered inside a PJL header, and how SPL jobs go out
 * through lpr. Most tests set up a queue folder, a cloud job and a printer config through Rig, run
 * ElraRaService.GetPrintJob once, and then read the queue's .prn files or what the network printer
 * server received. Two tests call PrinterMarshaller.SendPdfPassthrough and
 * PdfPassthrough.BuildJobStream directly. The device's jobs file, which holds the last handled job
 * id, shows whether a job counted as done.
 */
using System.Linq;
using Xunit;

namespace ElraRa.Tests
{
    /// <summary>
    /// PDF passthrough to local queues and network printers, and SPL through lpr.exe.
    /// </summary>
    public class PassthroughTests
    {
        [Fact]
        public void Passthrough_to_a_queue_wraps_the_pdf_for_the_drivers_vendor()
        {
            // With the vendor setting left at Auto, the driver name selects the vendor, which here
            // adds the KCOLORMODE line.
            string queue = Rig.Queue("Q_PT", "KONICA MINOLTA C458 PS");
            Rig.AddJob("PT", 1, Rig.Pdf("pt"), pdf: true, fileName: "minutes.pdf", user: "carol", copies: 2, duplex: true);
            var printer = Rig.Printer("PT", "Q_PT", fetchPdf: true, managing: true, passthrough: true, paper: "A4");
            Rig.Config(printer);

            ElraRaService.GetPrintJob(printer);

            string job = Rig.Printed(queue).Single();
            // The header opens with the PJL job escape, then the file name as job name and the
            // user name, both as quoted values.
            Assert.StartsWith("\x1B%-12345X@PJL JOB NAME=\"minutes.pdf\"\r\n@PJL SET USERNAME=\"carol\"\r\n", job);
            // Copies, duplex with long-edge binding, paper and grayscale for a job without color
            // come before ENTER LANGUAGE=PDF, followed by the PDF bytes unchanged and the closing
            // escape with EOJ.
            Assert.Contains("@PJL SET COPIES=2\r\n@PJL SET DUPLEX=ON\r\n@PJL SET BINDING=LONGEDGE\r\n@PJL SET PAPER=A4\r\n" +
                "@PJL SET RENDERMODE=GRAYSCALE\r\n@PJL SET KCOLORMODE=MONO\r\n@PJL ENTER LANGUAGE=PDF\r\n" +
                System.Text.Encoding.ASCII.GetString(Rig.Pdf("pt")) + "\x1B%-12345X@PJL EOJ", job);
            // The device's jobs file now holds 1, the id of the last job handled.
            Assert.Equal("1", Rig.JobsFile("PT"));
        }

        [Fact]
        public void Passthrough_with_a_printer_ip_goes_to_the_network_printer()
        {
            Rig.AddJob("PTIP", 1, Rig.Pdf("ptip"), pdf: true, color: true);
            // With a printer IP the job goes to the network printer server, not to Q_UNUSED; the
            // part after the colon is raw here and lp in the lpr test.
            var printer = Rig.Printer("PTIP", "Q_UNUSED", fetchPdf: true, managing: false, passthrough: true, printerIp: "127.0.0.1:raw");
            Rig.Config(printer);

            ElraRaService.GetPrintJob(printer);

            // Network delivery is awaited by polling for up to 20 seconds before the job is read.
            Rig.WaitFor(() => Rig.NetworkPrinted().Any(j => j.Contains("% ptip")));
            string job = Rig.NetworkPrinted().Single(j => j.Contains("% ptip"));
            // A color job gets RENDERMODE=COLOR, and no vendor line stands between it and ENTER
            // LANGUAGE.
            Assert.Contains("@PJL SET RENDERMODE=COLOR\r\n@PJL ENTER LANGUAGE=PDF\r\n", job);
            Assert.Equal("1", Rig.JobsFile("PTIP"));
        }

        [Fact]
        public void Unmanaged_spl_goes_through_lpr_and_to_the_local_queue()
        {
            string queue = Rig.Queue("Q_LPR");
            Rig.AddJob("LPR", 1, System.Text.Encoding.ASCII.GetBytes("spl for lpr"), pdf: false);
            // Not managed, with an lp address: the asserts show the SPL reaching both the network
            // server through lpr and the local queue.
            var printer = Rig.Printer("LPR", "Q_LPR", fetchPdf: false, managing: false, printerIp: "127.0.0.1:lp");
            Rig.Config(printer);

            ElraRaService.GetPrintJob(printer);

            Rig.WaitFor(() => Rig.NetworkPrinted().Contains("spl for lpr"));
            Assert.Contains("spl for lpr", Rig.NetworkPrinted());
            Assert.Equal(new[] { "spl for lpr" }, Rig.Printed(queue));
            // The log line names only the host, without the protocol part.
            Assert.Contains("Print Job 1 sent to printer: 127.0.0.1", Rig.LogText());
        }

        [Theory]
        [InlineData("Q_V1", "Auto", "KONICA MINOLTA C458 PS", "KCOLORMODE=MONO")]
        [InlineData("Q_V2", "Ricoh", "KONICA MINOLTA C458 PS", "GRAYSCALE=BLACKONLY")]
        [InlineData("Q_V3", "Auto", "bookmark printer", null)]
        public void The_vendor_setting_wins_over_the_driver_name(string name, string vendor, string driver, string extra)
        {
            // The rows show that an explicit vendor overrides the driver's, and that under Auto a
            // driver name matching no vendor adds no extra line.
            string queue = Rig.Queue(name, driver);

            PrinterMarshaller.SendPdfPassthrough(new[] { name }, Rig.Pdf("v"), "v.pdf", "u",
                1, false, false, vendor, true, 0, false);

            string job = Rig.Printed(queue).Single();
            // Without a vendor line, ENTER LANGUAGE follows the render mode directly.
            if (extra == null)
                Assert.Contains("@PJL SET RENDERMODE=GRAYSCALE\r\n@PJL ENTER LANGUAGE=PDF", job);
            else
                Assert.Contains("@PJL SET RENDERMODE=GRAYSCALE\r\n@PJL SET " + extra + "\r\n", job);
        }

        [Theory]
        [InlineData("Tabloid", "@PJL SET PAPER=LEDGER\r\n")]
        [InlineData("Off", null)]
        [InlineData("B5", null)]
        public void The_paper_setting_names_the_pjl_paper_or_none(string paper, string line)
        {
            // Names derived from the paper value keep each row's queue and jobs file apart from
            // the others.
            string queue = Rig.Queue("Q_PAPER_" + paper);
            Rig.AddJob("PAPER_" + paper, 1, Rig.Pdf("p"), pdf: true);
            // The Generic vendor adds no vendor line that could contain PAPER.
            var printer = Rig.Printer("PAPER_" + paper, "Q_PAPER_" + paper, fetchPdf: true, managing: true, passthrough: true, vendor: "Generic", paper: paper);
            Rig.Config(printer);

            ElraRaService.GetPrintJob(printer);

            string job = Rig.Printed(queue).Single();
            // Off and B5 both leave out any PAPER line, while Tabloid maps to the PJL name LEDGER.
            if (line == null)
                Assert.DoesNotContain("PAPER", job);
            else
                Assert.Contains(line, job);
        }

        [Fact]
        public void A_user_name_cannot_break_out_of_its_pjl_value()
        {
            // Quotes, CR, LF, other control characters and non-ASCII characters are stripped from
            // both values, so neither value can start a PJL line of its own.
            byte[] job = PdfPassthrough.BuildJobStream(Rig.Pdf("u"), new PdfPassthroughOptions
            {
                JobName = "a\"b\r\n@PJL SET COPIES=99.pdf",
                UserName = "mall\"ory\r\n@PJL\x01é"
            });

            string header = System.Text.Encoding.ASCII.GetString(job);
            Assert.Contains("@PJL JOB NAME=\"ab@PJL SET COPIES=99.pdf\"\r\n", header);
            Assert.Contains("@PJL SET USERNAME=\"mallory@PJL\"\r\n", header);
            // Copies stays at 1 because the injected COPIES=99 text stays inside the quoted job
            // name.
            Assert.Contains("@PJL SET COPIES=1\r\n", header);
        }
    }
}
