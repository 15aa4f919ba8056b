/*
 * Maps config.json, read from the service's assembly folder, onto a tree of settings objects with
 * Newtonsoft.Json, binding the hyphenated JSON keys through JsonProperty names. SolviBexConfig
 * holds one GlobalSettings object and a list of PrinterConfig entries. Keys missing from the file
 * keep their property initializers: a missing section gives an empty settings object or an empty
 * list rather than null, and a missing pdf-passthrough-wrap-pjl stays true.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ElraRa.Configuration
{
    /// <summary>
    /// The service's configuration, read from config.json beside ElraRa.exe.
    /// </summary>
    public class SolviBexConfig
    {
        [JsonProperty("global-settings")]
        public GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();

        [JsonProperty("printers")]
        public List<PrinterConfig> Printers { get; set; } = new List<PrinterConfig>();
    }

    public class GlobalSettings
    {
        [JsonProperty("solvibex-cloud-server")]
        public string SolviBexCloudServer { get; set; }

        [JsonProperty("customer-id")]
        public string CustomerID { get; set; }

        /// <summary>A BrinoNo.LogLevels number, 0..6.</summary>
        [JsonProperty("debug-level")]
        public int DebugLevel { get; set; }

        /// <summary>Milliseconds between the feeder's cycles.</summary>
        [JsonProperty("timer")]
        public int Timer { get; set; }

        [JsonProperty("concurrent-threads")]
        public int ConcurrentThreads { get; set; }

        [JsonProperty("max-ram-mb")]
        public int MaxRamMB { get; set; }

        /// <summary>
        /// With Equitrac, decides whether staging printers are made: when both are false,
        /// EnsureStagingPrinters returns at once. When this is set, the captured output's PJL
        /// header gets a USERNAME line, and Equitrac adds a HOSTLOGINNAME line.
        /// </summary>
        [JsonProperty("update-spl-user-name")]
        public bool UpdateSPLUserName { get; set; }

        [JsonProperty("equitrac")]
        public bool Equitrac { get; set; }
    }

    public class PrinterConfig
    {
        [JsonProperty("printer-name")]
        public string PrinterName { get; set; }

        [JsonProperty("device-id")]
        public string DeviceID { get; set; }

        [JsonProperty("site-code")]
        public string SiteCode { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        /// <summary>One or more Windows print queues, separated by '|'.</summary>
        [JsonProperty("local-print-queue")]
        public string LocalPrintQueue { get; set; }

        /// <summary>One or more "host:queue" entries, separated by '|'.</summary>
        [JsonProperty("printer-ip")]
        public string PrinterIP { get; set; }

        [JsonProperty("fetch-pdf")]
        public bool FetchPDF { get; set; }

        [JsonProperty("managing-queue")]
        public bool ManagingQueue { get; set; }

        [JsonProperty("pdf-passthrough")]
        public bool PdfPassthrough { get; set; }

        // On by default, as PdfPassthroughOptions.WrapPjl is.
        [JsonProperty("pdf-passthrough-wrap-pjl")]
        public bool PdfPassthroughWrapPjl { get; set; } = true;

        /// <summary>
        /// SendPdfPassthrough first tries to parse this as a PrinterVendorKind. If that fails, it
        /// takes the vendor from the queue's driver name, or uses Generic when the targets are
        /// network addresses.
        /// </summary>
        [JsonProperty("printer-vendor")]
        public string PrinterVendor { get; set; }

        [JsonProperty("paper-size")]
        public string PaperSize { get; set; }
    }

    public static class ConfigurationLoader
    {
        public static SolviBexConfig LoadConfiguration()
        {
            // A missing file or malformed JSON throws here, and nothing is caught, so the caller
            // gets the exception.
            string path = Path.Combine(ElraRaService.AssemblyPath, "config.json");
            return JsonConvert.DeserializeObject<SolviBexConfig>(File.ReadAllText(path));
        }
    }
}
