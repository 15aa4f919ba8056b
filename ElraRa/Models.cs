using System.Runtime.InteropServices;

namespace ElraRa
{
    /// <summary>
    /// The SERVICE_* states of the Win32 SERVICE_STATUS structure.
    /// </summary>
    public enum ServiceState
    {
        SERVICE_STOPPED = 0x00000001,
        SERVICE_START_PENDING = 0x00000002,
        SERVICE_STOP_PENDING = 0x00000003,
        SERVICE_RUNNING = 0x00000004,
        SERVICE_CONTINUE_PENDING = 0x00000005,
        SERVICE_PAUSE_PENDING = 0x00000006,
        SERVICE_PAUSED = 0x00000007,
    }

    /// <summary>
    /// The Win32 SERVICE_STATUS layout that SetServiceStatus takes by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatus
    {
        public int dwServiceType;
        public ServiceState dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    }

    /// <summary>
    /// The cloud server's answer to printjobs/allnew. A struct, so an empty or failed answer
    /// deserializes to default(Response).
    /// </summary>
    public struct Response
    {
        public PrintJob[] PrintJobs { get; set; }
    }

    /// <summary>
    /// One job of the cloud server's job list.
    /// </summary>
    public class PrintJob
    {
        public int JobID { get; set; }
        public string FileName { get; set; }
        public string UserName { get; set; }
        // short, as PdfPassthroughOptions.Copies takes it.
        public short Copies { get; set; }
        public bool Duplex { get; set; }
        public bool Color { get; set; }
    }

    /// <summary>
    /// The vendor profiles PdfPassthrough knows.
    /// </summary>
    public enum PrinterVendorKind
    {
        HP,
        KonicaMinolta,
        Ricoh,
        Xerox,
        Kyocera,
        Canon,
        Lexmark,
        Generic
    }
}
