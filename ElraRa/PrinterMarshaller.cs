using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ElraRa.Configuration;

namespace ElraRa
{
    /// <summary>
    /// The printing back end: raw jobs to Windows print queues through winspool.drv, raw jobs to
    /// network printers on TCP 9100, and PDFs through SendPDFtoPrinter.exe, directly or through a
    /// staging printer whose captured output gets the user's name put into its PJL header.
    /// </summary>
    internal static class PrinterMarshaller
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, ref PRINTER_DEFAULTS pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        [DllImport("winspool.drv", EntryPoint = "GetPrinterA", SetLastError = true)]
        private static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

        [DllImport("winspool.drv", EntryPoint = "AddPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr AddPrinter(string pName, int level, ref PRINTER_INFO_2 pPrinter);

        [DllImport("winspool.drv", EntryPoint = "XcvDataW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool XcvData(IntPtr hXcv, string pszDataName, byte[] pInputData, int cbInputData,
            IntPtr pOutputData, int cbOutputData, out int pcbOutputNeeded, out int pdwStatus);

        private const int SERVER_ACCESS_ADMINISTER = 0x00000001;
        private const int PrinterPort = 9100;
        private const string StagingSuffix = " (ElraRa staging)";

        private static SemaphoreSlim _sendPdfSemaphore = new SemaphoreSlim(1, 1);

        private static BrinoNo Log => ElraRaService.Log;

        /// <summary>
        /// Limits how many SendPDFtoPrinter.exe processes run at once.
        /// </summary>
        public static void InitializeSendPdfSemaphore(int limit)
        {
            _sendPdfSemaphore = new SemaphoreSlim(limit, limit);
        }

        /// <summary>
        /// Drops what could end or break a quoted PJL value: double quotes and control characters
        /// (CR and LF among them).
        /// </summary>
        public static string SanitizeUserNameForPJL(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return new string(value.Where(c => c != '"' && !char.IsControl(c)).ToArray());
        }

        /// <summary>
        /// Sends a spool file unchanged to a local print queue.
        /// </summary>
        public static void SendFileToPrinter(string queue, string path, string fileName, string userName)
        {
            SendBytesToQueue(queue, File.ReadAllBytes(path), fileName);
            Log?.WriteToLog(BrinoNo.LogLevels.Information, $"Job '{fileName}' for {userName} sent to queue {queue}");
        }

        /// <summary>
        /// Sends spool bytes once to each queue. The spool file carries its own copy count, and the
        /// only caller passes false for applyCopies, so copies and applyCopies go unused.
        /// </summary>
        public static void SendLocalQueue(string[] queues, byte[] bytes, string fileName, string userName, short copies, bool applyCopies)
        {
            foreach (string queue in queues)
            {
                SendBytesToQueue(queue, bytes, fileName);
                Log?.WriteToLog(BrinoNo.LogLevels.Information, $"Job '{fileName}' for {userName} sent to queue {queue}");
            }
        }

        /// <summary>
        /// The PrinterIP wins when it is set.
        /// </summary>
        public static bool UsePrinterIpForPassthrough(string localQueue, string printerIP)
        {
            return !string.IsNullOrWhiteSpace(printerIP);
        }

        /// <summary>
        /// Wraps the PDF in a PJL envelope for the printer's own PDF interpreter and sends it raw to
        /// each local queue, or to port 9100 of each "host:queue" entry when targetsAreIps.
        /// </summary>
        public static void SendPdfPassthrough(string[] targets, byte[] pdf, string fileName, string userName,
            short copies, bool duplex, bool color, string vendor, bool wrapPjl, int paperCode, bool targetsAreIps)
        {
            foreach (string target in targets)
            {
                // A vendor named in the settings wins; otherwise the queue's driver name tells it.
                if (!PdfPassthrough.TryParseVendorKind(vendor, out PrinterVendorKind vendorKind))
                    vendorKind = targetsAreIps ? PrinterVendorKind.Generic : PdfPassthrough.DetectVendor(GetDriverName(target));

                byte[] job = PdfPassthrough.BuildJobStream(pdf, new PdfPassthroughOptions
                {
                    JobName = fileName,
                    UserName = userName,
                    Copies = copies,
                    Duplex = duplex,
                    Color = color,
                    Vendor = vendorKind,
                    PaperKind = paperCode,
                    WrapPjl = wrapPjl
                });

                if (targetsAreIps)
                    SendBytesToIp(target.Split(':')[0], job);
                else
                    SendBytesToQueue(target, job, fileName);
                Log?.WriteToLog(BrinoNo.LogLevels.Information, $"PDF passthrough '{fileName}' ({vendorKind}) sent to {target}");
            }
        }

        /// <summary>
        /// Prints the PDF through the queue's driver with SendPDFtoPrinter.exe; nothing is captured.
        /// </summary>
        public static void SendPdfToPrinterNoCapture(string[] queues, byte[] pdf, string fileName, string userName,
            short copies, bool duplex, bool color, int paperCode)
        {
            SendPdfThroughHelper(queues, pdf, fileName, copies, duplex, color, paperCode);
        }

        /// <summary>
        /// Prints the PDF for an unmanaged queue with SendPDFtoPrinter.exe.
        /// </summary>
        public static void SendPdfToPrinterDirect(string[] queues, byte[] pdf, string fileName, string userName,
            short copies, bool duplex, bool color, int paperCode)
        {
            SendPdfThroughHelper(queues, pdf, fileName, copies, duplex, color, paperCode);
        }

        /// <summary>
        /// Makes, when either PJL option is on, a staging printer per enabled printer's local queue:
        /// the queue's driver on a file port, so the driver's output can be read back.
        /// </summary>
        public static void EnsureStagingPrinters(List<PrinterConfig> printers, bool updateSplUserName, bool equitrac)
        {
            if (!updateSplUserName && !equitrac) return;

            var queues = printers.Where(p => p.Enabled && !string.IsNullOrWhiteSpace(p.LocalPrintQueue))
                .SelectMany(p => p.LocalPrintQueue.Split('|'))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string queue in queues)
            {
                try
                {
                    string staging = queue + StagingSuffix;
                    if (OpenPrinter(staging, out IntPtr existing, IntPtr.Zero))
                    {
                        ClosePrinter(existing);
                        continue;
                    }

                    string port = StagingPortFile(queue);
                    AddFilePort(port);
                    var info = new PRINTER_INFO_2
                    {
                        pPrinterName = staging,
                        pPortName = port,
                        pDriverName = GetDriverName(queue),
                        pPrintProcessor = "WinPrint",
                        pDatatype = "RAW"
                    };
                    IntPtr handle = AddPrinter(null, 2, ref info);
                    if (handle == IntPtr.Zero)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    ClosePrinter(handle);
                    Log?.WriteToLog(BrinoNo.LogLevels.Information, $"Staging printer '{staging}' created on port {port}");
                }
                catch (Exception e)
                {
                    Log?.WriteErrorToLog($"Could not create the staging printer for queue {queue}: {e.Message}", e);
                }
            }
        }

        /// <summary>
        /// Prints the PDF to the queue's staging printer, puts USERNAME and/or HOSTLOGINNAME into
        /// the captured output's PJL header, and sends that raw to the queue.
        /// </summary>
        public static void SendPdfToPrinterViaStagingQueue(string[] queues, byte[] pdf, string fileName, string userName,
            short copies, bool duplex, bool color, bool updateSplUserName, bool equitrac, int paperCode)
        {
            foreach (string queue in queues)
            {
                string port = StagingPortFile(queue);
                File.Delete(port);
                SendPdfThroughHelper(new[] { queue + StagingSuffix }, pdf, fileName, copies, duplex, color, paperCode);
                if (!File.Exists(port))
                    throw new IOException($"The staging printer of queue {queue} captured nothing");

                byte[] job = InjectPjlUserName(File.ReadAllBytes(port), SanitizeUserNameForPJL(userName), updateSplUserName, equitrac);
                SendBytesToQueue(queue, job, fileName);
                File.Delete(port);
                Log?.WriteToLog(BrinoNo.LogLevels.Information, $"Job '{fileName}' for {userName} sent to queue {queue} through its staging printer");
            }
        }

        /// <summary>
        /// Replaces the USERNAME / HOSTLOGINNAME lines of a PJL header with the given name, placing
        /// them before ENTER LANGUAGE (the header's last line); output with no PJL header gets one.
        /// </summary>
        internal static byte[] InjectPjlUserName(byte[] job, string userName, bool updateSplUserName, bool equitrac)
        {
            // Latin-1 maps every byte to one char and back, so the printer data stays unchanged.
            Encoding latin1 = Encoding.GetEncoding(28591);
            string text = latin1.GetString(job);
            string uel = (char)PdfPassthrough.ESC + PdfPassthrough.UEL;
            string lines = (updateSplUserName ? $"@PJL SET USERNAME=\"{userName}\"\r\n" : "") +
                           (equitrac ? $"@PJL SET HOSTLOGINNAME=\"{userName}\"\r\n" : "");

            int enter = text.IndexOf("@PJL ENTER LANGUAGE", StringComparison.OrdinalIgnoreCase);
            if (!text.StartsWith(uel) || enter < 0)
                return latin1.GetBytes(uel + "@PJL\r\n" + lines + (text.StartsWith(uel) ? text.Substring(uel.Length) : text));

            string header = text.Substring(0, enter);
            if (updateSplUserName)
                header = Regex.Replace(header, "@PJL SET USERNAME\\s*=.*\r?\n", "", RegexOptions.IgnoreCase);
            if (equitrac)
                header = Regex.Replace(header, "@PJL SET HOSTLOGINNAME\\s*=.*\r?\n", "", RegexOptions.IgnoreCase);
            return latin1.GetBytes(header + lines + text.Substring(enter));
        }

        private static string StagingPortFile(string queue)
        {
            return Path.Combine(ElraRaService.TempPath, "staging_" + string.Concat(queue.Split(Path.GetInvalidFileNameChars())) + ".prn");
        }

        /// <summary>
        /// Adds a local port whose name is a file path, through the Local Port monitor.
        /// </summary>
        private static void AddFilePort(string port)
        {
            var defaults = new PRINTER_DEFAULTS { DesiredAccess = SERVER_ACCESS_ADMINISTER };
            if (!OpenPrinter(",XcvMonitor Local Port", out IntPtr xcv, ref defaults))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                byte[] name = Encoding.Unicode.GetBytes(port + "\0");
                // A port that exists already answers ERROR_ALREADY_EXISTS, which is fine here.
                if (!XcvData(xcv, "AddPort", name, name.Length, IntPtr.Zero, 0, out _, out int status))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                if (status != 0 && status != 183)
                    throw new Win32Exception(status);
            }
            finally
            {
                ClosePrinter(xcv);
            }
        }

        /// <summary>
        /// The driver name of a local queue (GetPrinter level 2), or null when it can't be read.
        /// </summary>
        private static string GetDriverName(string queue)
        {
            if (!OpenPrinter(queue, out IntPtr handle, IntPtr.Zero))
                return null;
            try
            {
                GetPrinter(handle, 2, IntPtr.Zero, 0, out int needed);
                if (needed <= 0) return null;
                IntPtr buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!GetPrinter(handle, 2, buffer, needed, out needed))
                        return null;
                    return Marshal.PtrToStructure<PRINTER_INFO_2>(buffer).pDriverName;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                ClosePrinter(handle);
            }
        }

        /// <summary>
        /// Writes bytes as one RAW document to a local print queue; throws when the spooler refuses.
        /// </summary>
        private static void SendBytesToQueue(string queue, byte[] bytes, string docName)
        {
            if (!OpenPrinter(queue, out IntPtr handle, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not open print queue '{queue}'");
            try
            {
                var docInfo = new DOCINFOA { pDocName = docName ?? "ElraRa job", pDataType = "RAW" };
                if (!StartDocPrinter(handle, 1, docInfo))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not start a document on '{queue}'");
                try
                {
                    StartPagePrinter(handle);
                    bool written = WritePrinter(handle, bytes, bytes.Length, out int count);
                    int error = Marshal.GetLastWin32Error();
                    EndPagePrinter(handle);
                    if (!written || count != bytes.Length)
                        throw new Win32Exception(error, $"Could not write to '{queue}'");
                }
                finally
                {
                    EndDocPrinter(handle);
                }
            }
            finally
            {
                ClosePrinter(handle);
            }
        }

        private static void SendBytesToIp(string host, byte[] bytes)
        {
            using (var client = new TcpClient(host, PrinterPort))
            using (var stream = client.GetStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Writes the PDF to a temp file and runs SendPDFtoPrinter.exe (beside ElraRa.exe) once per
        /// queue, no more at once than InitializeSendPdfSemaphore allows. A failing run is logged.
        /// </summary>
        private static void SendPdfThroughHelper(string[] queues, byte[] pdf, string fileName,
            short copies, bool duplex, bool color, int paperCode)
        {
            string pdfPath = Path.Combine(ElraRaService.TempPath, Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(pdfPath, pdf);
            try
            {
                foreach (string queue in queues)
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = Path.Combine(ElraRaService.AssemblyPath, "SendPDFtoPrinter.exe"),
                        Arguments = $"\"{pdfPath}\" \"{queue}\" {Math.Max((short)1, copies)} {(duplex ? "duplex" : "simplex")} {(color ? "color" : "mono")} {paperCode}",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    _sendPdfSemaphore.Wait();
                    try
                    {
                        using (var process = Process.Start(startInfo))
                        {
                            process.WaitForExit();
                            if (process.ExitCode == 0)
                                Log?.WriteToLog(BrinoNo.LogLevels.Information, $"'{fileName}' printed to {queue} with SendPDFtoPrinter.exe");
                            else
                                Log?.WriteToLog(BrinoNo.LogLevels.Error, $"SendPDFtoPrinter.exe failed for '{fileName}' on {queue} (exit code {process.ExitCode})");
                        }
                    }
                    finally
                    {
                        _sendPdfSemaphore.Release();
                    }
                }
            }
            finally
            {
                File.Delete(pdfPath);
            }
        }
    }
}
