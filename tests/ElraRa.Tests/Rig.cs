/*
 * Holds the setup that all test classes share. Its static constructor runs once per test run: it
 * makes a temporary root, deletes old jobs files, points the service at a spool folder through
 * ELRARA_SPOOL, starts the local cloud and network printer servers, and installs a Debug-level
 * log. The helpers turn a test's setup into files that those servers and the spool read: queue
 * folders with a driver file, job lists with content, and configuration handed to ElraRaService.
 * They read results back from .prn files, network captures, jobs files and the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ElraRa.Configuration;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

// The spool root, PATH and the service's configuration are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElraRa.Tests
{
    /// <summary>
    /// What every test meets: the spooler stand-in's root, the cloud and network-printer stand-ins,
    /// and the service's static log.
    /// </summary>
    internal static class Rig
    {
        /// <summary>
        /// The customer id the cloud server accepts; Config sends it, and a different value gets a
        /// 401.
        /// </summary>
        public const string Credential = "CUSTOMER-1";
        /// <summary>
        /// A new folder per run under the temp path keeps separate runs from sharing files.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "elrara-" + Guid.NewGuid().ToString("N"));
        public static readonly string Spool = Path.Combine(Root, "spool");
        public static readonly string Cloud = Path.Combine(Root, "cloud");
        public static readonly string Network = Path.Combine(Root, "network");
        /// <summary>
        /// Set in the static constructor once the cloud server's port is known.
        /// </summary>
        public static readonly string Server;

        static Rig()
        {
            Directory.CreateDirectory(Spool);
            // Each run starts with no job handled.
            foreach (string jobs in Directory.GetFiles(ElraRaService.AssemblyPath, "Jobs_*.txt"))
                File.Delete(jobs);
            Environment.SetEnvironmentVariable("ELRARA_SPOOL", Spool);
            // lpr.exe sits beside ElraRa.exe in the test output; ElraRaService runs it from here.
            Environment.SetEnvironmentVariable("PATH", ElraRaService.AssemblyPath + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.CreateDirectory("C:/Windows/Sysnative");
            // Binding port 0 lets the system pick a free loopback port, which is then released for
            // the cloud server to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new CloudServer(Cloud, port, Credential).Start();
            Server = "http://127.0.0.1:" + port;
            new NetworkPrinter(Network).Start();
            // Debug level makes the log record every message that tests search for in LogText.
            ElraRaService.Log = new BrinoNo(BrinoNo.LogLevels.Debug, Root, "ElraRaTests");
        }

        /// <summary>
        /// A queue is a spool folder whose driver file holds the driver name that vendor detection
        /// and staging printers read.
        /// </summary>
        public static string Queue(string name, string driver = "Generic PCL")
        {
            string dir = Path.Combine(Spool, name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "driver"), driver);
            return dir;
        }

        /// <summary>
        /// Minimal PDF-shaped bytes with the tag as a comment line, so a test can find its document
        /// in output by "% tag".
        /// </summary>
        public static byte[] Pdf(string tag) => Encoding.ASCII.GetBytes("%PDF-1.4\n% " + tag + "\n%%EOF\n");

        /// <summary>Puts a job on the cloud stand-in: its entry in jobs.json and its file.</summary>
        public static void AddJob(string device, int id, byte[] content, bool pdf, string fileName = "doc.pdf",
            string user = "alice", short copies = 1, bool duplex = false, bool color = false)
        {
            string dir = Path.Combine(Cloud, device);
            Directory.CreateDirectory(dir);
            string list = Path.Combine(dir, "jobs.json");
            // Appends to any existing list, so several calls for one device build a single
            // jobs.json in call order.
            var jobs = File.Exists(list) ? JArray.Parse(File.ReadAllText(list)) : new JArray();
            jobs.Add(JObject.FromObject(new PrintJob { JobID = id, FileName = fileName, UserName = user, Copies = copies, Duplex = duplex, Color = color }));
            File.WriteAllText(list, jobs.ToString());
            // The content file is PTJ<id>_ followed by the file name for a PDF, or by ".spl"
            // otherwise; for example, SPL job 4 is PTJ4_.spl.
            File.WriteAllBytes(Path.Combine(dir, "PTJ" + id + "_" + (pdf ? fileName : ".spl")), content);
        }

        public static PrinterConfig Printer(string device, string queue, bool fetchPdf, bool managing,
            bool passthrough = false, string printerIp = null, string vendor = "Auto", string paper = "Auto")
        {
            return new PrinterConfig
            {
                PrinterName = "P-" + device, DeviceID = device, SiteCode = "SITE", Enabled = true, LocalPrintQueue = queue,
                PrinterIP = printerIp, FetchPDF = fetchPdf, ManagingQueue = managing, PdfPassthrough = passthrough,
                PrinterVendor = vendor, PaperSize = paper
            };
        }

        public static SolviBexConfig Config(params PrinterConfig[] printers)
        {
            var config = new SolviBexConfig
            {
                GlobalSettings = new GlobalSettings { SolviBexCloudServer = Server, CustomerID = Credential, DebugLevel = 5, Timer = 200, ConcurrentThreads = 2 }
            };
            config.Printers.AddRange(printers);
            // The service keeps this object, so settings changed on the returned config afterwards
            // still take effect, which several tests depend on.
            ElraRaService.SetConfiguration(config);
            return config;
        }

        /// <summary>Every document the spooler stand-in holds for a queue, oldest first.</summary>
        public static string[] Printed(string queueDir) =>
            Directory.GetFiles(queueDir, "*.prn").OrderBy(f => f).Select(f => Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(f))).ToArray();

        /// <summary>What the network printer stand-in received, a connection still open included.</summary>
        public static string[] NetworkPrinted() => Directory.GetFiles(Network).Select(f =>
        {
            // Sharing ReadWrite lets the capture be read while the network server still holds it
            // open for writing.
            using (var file = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(file, Encoding.GetEncoding(28591)).ReadToEnd();
        }).ToArray();

        public static string JobsFile(string device)
        {
            // Jobs_<device>.txt holds the last handled job id; null means no job has been recorded
            // for the device.
            string path = Path.Combine(ElraRaService.AssemblyPath, "Jobs_" + device + ".txt");
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        public static string LogText() => File.ReadAllText(ElraRaService.Log.LogFilename);

        public static void WaitFor(Func<bool> done, int seconds = 20)
        {
            // Checks every 100 ms, up to seconds times ten checks (200 for 20 seconds), and
            // returns quietly on timeout, leaving the test's asserts to fail.
            for (int i = 0; i < seconds * 10 && !done(); i++)
                Thread.Sleep(100);
        }

        /// <summary>
        /// Runs action in a new AppDomain whose config file holds these appSettings, as App.config
        /// would, and returns what the action put under "result" with AppDomain.SetData.
        /// </summary>
        public static string WithAppSettings(string chkUseNLog, string timeStampFormat, string logRoot, CrossAppDomainDelegate action)
        {
            // SetupInformation returns a copy, so changing its ConfigurationFile leaves the
            // current domain as it is.
            var setup = AppDomain.CurrentDomain.SetupInformation;
            var config = XDocument.Load(setup.ConfigurationFile);
            // Replaces any appSettings with the new ones and keeps the rest of the current config
            // file.
            config.Root.Elements("appSettings").Remove();
            config.Root.AddFirst(new XElement("appSettings",
                new XElement("add", new XAttribute("key", "chkUseNLog"), new XAttribute("value", chkUseNLog)),
                new XElement("add", new XAttribute("key", "TimeStampFormat"), new XAttribute("value", timeStampFormat))));
            // A new file per call under the run's root, so calls do not overwrite each other's
            // settings.
            setup.ConfigurationFile = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".config");
            config.Save(setup.ConfigurationFile);
            // A domain's configuration file is fixed when the domain is created, hence a new
            // domain for every call.
            AppDomain domain = AppDomain.CreateDomain("settings", null, setup);
            try
            {
                // Runs the action in the new domain; input and result pass only as domain data.
                domain.SetData("root", logRoot);
                domain.DoCallBack(action);
                return (string)domain.GetData("result");
            }
            finally
            {
                // Unloading discards the domain's static state, including NLog's configuration, so
                // none of it reaches later tests.
                AppDomain.Unload(domain);
            }
        }
    }
}
