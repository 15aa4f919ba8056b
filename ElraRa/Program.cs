/*
 * Runs ElraRaService as a Windows service after forcing TLS 1.2, and holds a timer handler that
 * pauses its timer while ElraRaService.DoPrint runs.
 */
using System;
using System.Net;
using System.ServiceProcess;
using System.Timers;

namespace ElraRa
{
    class Program
    {
        private static Timer _timer;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "AllocConsole")]
        static extern bool AllocConsole();

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "FreeConsole")]
        static extern bool FreeConsole();

        static void Main(string[] args)
        {
            // Set before the service starts, so connections made through ServicePointManager use
            // TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Blocks until the service stops.
            ServiceBase.Run(new ServiceBase[] { new ElraRaService() });
        }

        private static void OnTimedEvent(Object sender, ElapsedEventArgs e)
        {
            try
            {
                ElraRaService.Log.WriteToLog(BrinoNo.LogLevels.Information, "Timer event triggered", false, "OnTimedEvent", false, false);
                // Stopping first keeps the timer from firing another print while this one runs; if
                // DoPrint throws, the restart is skipped and the timer stays stopped.
                _timer.Stop();
                ElraRaService.DoPrint();
                _timer.Start();
            }
            catch (Exception ex)
            {
                ElraRaService.Log.WriteToLog(BrinoNo.LogLevels.Error, "Error in timer event: " + ex.Message, false, "OnTimedEvent", false, false);
            }
        }
    }
}
