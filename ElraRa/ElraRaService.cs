/*
 * Runs as a Windows service that polls a cloud print server for new jobs, one printer
 * configuration at a time, and hands each downloaded file to local print queues, raw printer
 * addresses or helper tools. OnStart loads the configuration, builds the logger and concurrency
 * limits, then starts a feeder thread that keeps pushing enabled printers into a shared queue,
 * plus a set of worker threads that take printers from it. For each printer, GetPrintJob posts the
 * last recorded job ID, reads back a job list and passes each job to ProcessSingleJob, stopping at
 * the first job that is not finished. A per-device text file holds the last finished job ID, so
 * the server request on the next cycle starts after it. OnStop cancels the shared token and
 * completes the queue so every loop can exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Newtonsoft.Json;
using System.Reflection;
using System.Linq;
using ElraRa.Configuration;

namespace ElraRa
{
    /// <summary>
    /// Service host whose static members hold all shared state, so every worker thread and the
    /// DoPrint path see the same configuration, logger, queues and locks.
    /// </summary>
    internal class ElraRaService : ServiceBase
    {
        /// <summary>
        /// P/Invoke to the Win32 status call, used so OnStart can report a pending start with a
        /// long wait hint before the slower setup work runs.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// Stopped and released in OnStop when set; OnTimedEvent pauses it around each DoPrint run.
        /// </summary>
        private System.Timers.Timer _timer;

        private IContainer components = null;

        /// <summary>
        /// Bound to a custom event source in the constructor; it is written to before the file
        /// logger exists.
        /// </summary>
        private EventLog eventLog1 = new EventLog();

        /// <summary>
        /// A single lock for all per-device job files, so reads and rewrites of any Jobs_*.txt file
        /// are serialized across every thread.
        /// </summary>
        static private readonly object _jobsFileLock = new object();
        /// <summary>
        /// Taken with TryEnter in DoPrint so that a second call arriving while one is running
        /// returns at once instead of queuing up.
        /// </summary>
        static private readonly object _doPrintLock = new object();
        /// <summary>
        /// Replaced wholesale by OnStart or InitializeSemaphore; both size it with the same number
        /// for its initial and maximum count.
        /// </summary>
        static private SemaphoreSlim _jobProcessingSemaphore = null;
        static private readonly object _semaphoreLock = new object();
        /// <summary>
        /// Used as a concurrent set of "JobID_PrinterName" keys; the byte value is never read.
        /// </summary>
        static private readonly ConcurrentDictionary<string, byte> _processingJobs = new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// Holds both the worker threads and the feeder thread so StopWorkerThreads can join them
        /// all in one pass.
        /// </summary>
        static private readonly List<Thread> _workerThreads = new List<Thread>();
        /// <summary>
        /// Unbounded queue, so the feeder's Add does not block even if workers fall behind; the
        /// same printer can be queued more than once.
        /// </summary>
        static private readonly BlockingCollection<PrinterConfig> _printerQueue = new BlockingCollection<PrinterConfig>();

        /// <summary>
        /// One single-slot semaphore per lock key, created on first use and kept for the life of
        /// the process; the case-insensitive comparer makes "Queue1" and "queue1" share one lock.
        /// </summary>
        static private readonly ConcurrentDictionary<string, SemaphoreSlim> _localPrintQueueLocks =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replaced with a fresh source each time workers start, and the workers capture its token
        /// at that moment.
        /// </summary>
        static private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        static private bool _workersRunning = false;

        /// <summary>
        /// Null until OnStart builds it, which is why most calls that can run before or after
        /// startup use the null-conditional form.
        /// </summary>
        public static BrinoNo Log { get; set; }

        private static SolviBexConfig _config;

        /// <summary>
        /// Lets code outside OnStart supply the configuration that StartWorkerThreads and
        /// GetPrintJob read.
        /// </summary>
        public static void SetConfiguration(SolviBexConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Swaps in a new job semaphore under a lock, disposing the previous one; a limit below 1
        /// makes the SemaphoreSlim constructor throw.
        /// </summary>
        public static void InitializeSemaphore(int concurrencyLimit)
        {
            lock (_semaphoreLock)
            {
                _jobProcessingSemaphore?.Dispose();
                _jobProcessingSemaphore = new SemaphoreSlim(concurrencyLimit, concurrencyLimit);
            }
        }

        /// <summary>
        /// Joins a base address and a path with exactly one slash, for example "srv/" and "/a/b"
        /// become "srv/a/b"; an empty or null base returns the path unchanged.
        /// </summary>
        private static string CombineUrl(string baseUrl, string path)
        {
            if (string.IsNullOrEmpty(baseUrl))
                return path;

            baseUrl = baseUrl.TrimEnd('/');
            path = path.TrimStart('/');

            return $"{baseUrl}/{path}";
        }

        /// <summary>
        /// Directory of the running assembly, taken from its CodeBase URI and unescaped so that
        /// encoded characters such as %20 in the folder name become real characters again.
        /// </summary>
        public static string AssemblyPath
        {
            get
            {
                UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        /// <summary>
        /// Creates the "temp" folder beside the assembly on first access, so every caller gets a
        /// directory that exists.
        /// </summary>
        public static string TempPath
        {
            get
            {
                var path = Path.Combine(AssemblyPath, "temp");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                return path;
            }
        }

        /// <summary>
        /// The event source must be registered before eventLog1 can write, so it is created here
        /// when missing; registering a new source needs administrative rights.
        /// </summary>
        public ElraRaService()
        {
            InitializeComponent();

            if (!EventLog.SourceExists("MySource"))
            {
                // Create the source, if it does not already exist.
                EventLog.CreateEventSource("MySource", "MyNewLog");
            }
            eventLog1.Source = "MySource";
            eventLog1.Log = "MyNewLog";
        }

        /// <summary>
        /// Order matters here: configuration first, then the logger that depends on it, then the
        /// limits and staging printers, and only then the workers that start fetching jobs.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            eventLog1.WriteEntry("In OnStart.");

            ServiceStatus serviceStatus = new ServiceStatus();
            // The 100000 ms wait hint tells the service manager to allow this much time before
            // treating the start as hung.
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            try
            {
                // Load configuration
                _config = ConfigurationLoader.LoadConfiguration();

                // Initialize logging with configured debug level
                Log = new BrinoNo(
                    (BrinoNo.LogLevels)_config.GlobalSettings.DebugLevel,
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName);

                Log.WriteToLog(BrinoNo.LogLevels.Information, "Starting the application... ");

                Log.WriteToLog(BrinoNo.LogLevels.Information, $"Loaded configuration with {_config.Printers.Count} printer(s)");

                // Initialize job processing concurrency limit
                int concurrencyLimit = _config.GlobalSettings.ConcurrentThreads;
                // A ConcurrentThreads value below 1 makes this constructor throw, which lands in
                // the catch below and stops the service.
                _jobProcessingSemaphore = new SemaphoreSlim(concurrencyLimit, concurrencyLimit);
                Log.WriteToLog(BrinoNo.LogLevels.Information, $"Job processing concurrency limit set to {concurrencyLimit}");

                // Initialize SendPDFtoPrinter.exe concurrency limit
                PrinterMarshaller.InitializeSendPdfSemaphore(concurrencyLimit);
                Log.WriteToLog(BrinoNo.LogLevels.Information, $"SendPDFtoPrinter process concurrency limit set to {concurrencyLimit}");

                // Initialize memory monitoring
                MemoryMonitor.Initialize(_config.GlobalSettings.MaxRamMB);
                // MaxRamMB of zero or less is passed to MemoryMonitor but not announced as an
                // active limit.
                if (_config.GlobalSettings.MaxRamMB > 0)
                {
                    Log.WriteToLog(BrinoNo.LogLevels.Information, $"Memory monitoring enabled with limit: {_config.GlobalSettings.MaxRamMB} MB");
                }

                // Create the staging printers for every enabled printer before any job can arrive.
                PrinterMarshaller.EnsureStagingPrinters(_config.Printers, _config.GlobalSettings.UpdateSPLUserName, _config.GlobalSettings.Equitrac);

                // Without a server address no job can be fetched, so the service stops itself
                // rather than running idle.
                if (!string.IsNullOrEmpty(_config.GlobalSettings.SolviBexCloudServer))
                {
                    // Start worker thread pool
                    StartWorkerThreads();
                }
                else
                {
                    Log.WriteToLog(BrinoNo.LogLevels.Error, "SolviBex server not configured.");
                    Stop();
                    // The service is stopped, so it must not be reported as running below.
                    return;
                }

                // Reached only after the workers are started, so the service manager sees
                // "running" only for a fully initialized service.
                serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
                SetServiceStatus(ServiceHandle, ref serviceStatus);

                Log.WriteToLog(BrinoNo.LogLevels.Information, "Started the application... ");
            }
            catch (Exception e)
            {
                // Log may still be null here if loading the configuration failed, hence the
                // null-conditional call.
                Log?.WriteErrorToLog($"Failed to start service: {e.Message}", e);
                Stop();
            }
        }

        /// <summary>
        /// Workers are stopped first so no job starts while the timer is being released.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                Log?.WriteToLog(BrinoNo.LogLevels.Debug, "Service Stopping");

                // Stop worker threads
                StopWorkerThreads();

                // Stop timer if it was running
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Close();
                    _timer.Dispose();
                }

                Log?.WriteToLog(BrinoNo.LogLevels.Information, "Service stopped successfully.");
            }
            catch (Exception e)
            {
                Log?.WriteErrorToLog("Failed to stop service.", e);
            }
        }

        /// <summary>
        /// The timer is paused for the whole DoPrint run and restarted afterwards, so ticks cannot
        /// pile up behind a long cycle; DoPrint catches its own errors, so the restart is still
        /// reached.
        /// </summary>
        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            _timer.Stop();

            DoPrint();

            _timer.Start();
        }

        /// <summary>
        /// Returns the last line of the device's job file, or "0" when the file is missing or
        /// empty; for a file holding "123\n" ReadAllLines yields one line and "123" is returned.
        /// </summary>
        private static string GetLastJobId(string jobsFileName)
        {
            lock (_jobsFileLock)
            {
                var filePath = Path.Combine(AssemblyPath, jobsFileName);
                if (File.Exists(filePath))
                {
                    string[] jobIdList = File.ReadAllLines(filePath);
                    return jobIdList.Length > 0 ? jobIdList[jobIdList.Length - 1] : "0";
                }
                else
                {
                    return "0";
                }
            }
        }

        /// <summary>
        /// Deletes and rewrites the file, so it only ever holds the latest job ID on one line; a
        /// failure is logged and swallowed, which leaves the previous ID (or none) in place.
        /// </summary>
        private static void UpdateLastJobId(string jobsFileName, int jobId)
        {
            lock (_jobsFileLock)
            {
                var filePath = Path.Combine(AssemblyPath, jobsFileName);

                try
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);

                    File.AppendAllText(filePath, jobId.ToString() + "\n");
                }
                catch (Exception e)
                {
                    Log?.WriteErrorToLog($"Error updating job tracking file {jobsFileName}: {e.Message}", e);
                }
            }
        }

        /// <summary>
        /// Starts worker threads to process printers in parallel.
        /// </summary>
        public static void StartWorkerThreads()
        {
            // Guards against a second start creating another full set of threads on the same
            // queue.
            if (_workersRunning)
            {
                Log?.WriteToLog(BrinoNo.LogLevels.Warning, "Worker threads already running");
                return;
            }

            if (_config == null)
            {
                Log?.WriteToLog(BrinoNo.LogLevels.Error, "Configuration not loaded, cannot start worker threads");
                return;
            }

            // Filtered once here; the feeder keeps using this list, so changes to the
            // configuration after start do not reach it.
            var enabledPrinters = _config.Printers.Where(p => p.Enabled).ToList();

            if (enabledPrinters.Count == 0)
            {
                Log?.WriteToLog(BrinoNo.LogLevels.Warning, "No enabled printers found, no worker threads started");
                return;
            }

            // Bound the job-processing concurrency by distinct LocalPrintQueue values, as well as by
            // the configured ConcurrentThreads - queues that share a LocalPrintQueue are serialized,
            // so there is no point in more concurrent workers than there are independently-queued
            // printers.
            int distinctQueueCount = enabledPrinters
                .Select(p => p.LocalPrintQueue)
                .Where(q => !string.IsNullOrEmpty(q))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            // Takes the smallest of three limits; for example ConcurrentThreads=4, 6 enabled
            // printers and 2 distinct queues gives min(min(4,6),2)=2 workers, while with no
            // LocalPrintQueue set at all the third term falls back to 6 and the result is 4.
            int workerCount = Math.Min(
                Math.Min(
                    _config.GlobalSettings.ConcurrentThreads,
                    enabledPrinters.Count),
                distinctQueueCount > 0 ? distinctQueueCount : enabledPrinters.Count);

            // A fresh source per start, so a token cancelled by an earlier stop does not end the
            // new workers immediately.
            _cancellationTokenSource = new CancellationTokenSource();
            _workersRunning = true;

            Log?.WriteToLog(BrinoNo.LogLevels.Information,
                $"Starting {workerCount} worker thread(s) for {enabledPrinters.Count} enabled printer(s), " +
                $"{distinctQueueCount} unique LocalPrintQueue(s) (concurrent-threads limit: {_config.GlobalSettings.ConcurrentThreads})");

            for (int i = 0; i < workerCount; i++)
            {
                // Copied into a local so each lambda captures its own number rather than the
                // shared loop variable.
                int workerIndex = i + 1;
                // IsBackground lets the process end even if a thread is still blocked when the
                // service exits.
                var t = new Thread(() => PrinterWorkerLoop(workerIndex, _cancellationTokenSource.Token))
                {
                    Name = $"Worker-{workerIndex}",
                    IsBackground = true
                };
                _workerThreads.Add(t);
                t.Start();
                Log?.WriteToLog(BrinoNo.LogLevels.Information, $"Started worker thread 'Worker-{workerIndex}'");
            }

            // Queue feeder thread: periodically pushes every enabled printer into the queue
            var feederThread = new Thread(() => QueueFeederLoop(enabledPrinters, _cancellationTokenSource.Token))
            {
                Name = "QueueFeeder",
                IsBackground = true
            };
            // Added to the same list as the workers so StopWorkerThreads joins it too.
            _workerThreads.Add(feederThread);
            feederThread.Start();

            Log?.WriteToLog(BrinoNo.LogLevels.Information,
                $"Worker thread pool started successfully: {workerCount} workers processing {enabledPrinters.Count} printers");
        }

        /// <summary>
        /// Stops all worker threads gracefully.
        /// </summary>
        public static void StopWorkerThreads()
        {
            if (!_workersRunning)
                return;

            Log?.WriteToLog(BrinoNo.LogLevels.Information, "Stopping worker threads...");

            // Cancelling first lets every loop see the token on its next check; CompleteAdding
            // then makes any further feeder Add throw InvalidOperationException, which ends the
            // feeder.
            _cancellationTokenSource?.Cancel();
            _workersRunning = false;
            _printerQueue.CompleteAdding();

            // Wait for all threads to finish
            foreach (var thread in _workerThreads)
            {
                try
                {
                    if (thread.IsAlive)
                    {
                        // Each join is capped at 10 seconds, so with N threads the stop can take
                        // up to N×10 seconds in the worst case; a thread still running after its
                        // wait is not forced to end.
                        thread.Join(10000); // Wait up to 10 seconds per thread
                    }
                }
                catch (Exception e)
                {
                    Log?.WriteErrorToLog($"Error stopping worker thread {thread.Name}: {e.Message}", e);
                }
            }

            // Cleared so a later start does not join threads from this run.
            _workerThreads.Clear();
            Log?.WriteToLog(BrinoNo.LogLevels.Information, "All worker threads stopped");
        }

        /// <summary>
        /// Periodically feeds every enabled printer into the work queue.
        /// </summary>
        private static void QueueFeederLoop(List<PrinterConfig> printers, CancellationToken cancellationToken)
        {
            Log?.WriteToLog(BrinoNo.LogLevels.Information, "Queue feeder thread started");

            // Read once at start, so the interval does not follow later configuration changes.
            int interval = _config.GlobalSettings.Timer; // ms between enqueue cycles

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Every enabled printer is queued once per cycle, whether or not its previous
                    // entry has been processed yet.
                    foreach (var printer in printers)
                    {
                        if (cancellationToken.IsCancellationRequested) break;
                        try
                        {
                            _printerQueue.Add(printer, cancellationToken);
                        }
                        catch (InvalidOperationException)
                        {
                            // Queue was marked CompleteAdding - shutting down
                            return;
                        }
                    }

                    // Wait for the next cycle (interruptible by cancellation)
                    try
                    {
                        // WaitOne returns as soon as the token is cancelled, so shutdown does not
                        // wait out the full interval.
                        cancellationToken.WaitHandle.WaitOne(interval);
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Log?.WriteErrorToLog($"Error in queue feeder loop: {e.Message}", e);
                }
            }

            Log?.WriteToLog(BrinoNo.LogLevels.Information, "Queue feeder thread stopped");
        }

        /// <summary>
        /// Worker thread main loop - continuously takes printers from the queue and processes them.
        /// </summary>
        private static void PrinterWorkerLoop(int workerIndex, CancellationToken cancellationToken)
        {
            // Log thread start
            Log?.WriteToLog(BrinoNo.LogLevels.Information, $"Worker-{workerIndex} started");

            // The token is checked between takes; the one-second TryTake timeout bounds how long a
            // worker can go without seeing a cancellation.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Try to take a printer from the queue with a 1-second timeout
                    // This allows us to check the cancellation token periodically
                    if (_printerQueue.TryTake(out var printerConfig, 1000, cancellationToken))
                    {
                        // Derive the lock key from the LocalPrintQueue alone, so printers whose configs
                        // point at the same Windows print queue share the same lock. A printer with no
                        // LocalPrintQueue falls back to a per-DeviceID key.
                        string lockKey = string.IsNullOrEmpty(printerConfig.LocalPrintQueue)
                            ? "DeviceID_" + printerConfig.DeviceID
                            : printerConfig.LocalPrintQueue;

                        // Workers taking printers with the same key block on one semaphore, so at
                        // most one of them fetches and prints for that queue at a time, while
                        // other queues run in parallel.
                        var printerLock = _localPrintQueueLocks.GetOrAdd(
                            lockKey,
                            _ => new SemaphoreSlim(1, 1));

                        // Wait for lock on this printer's LocalPrintQueue
                        Log?.WriteToLog(BrinoNo.LogLevels.Debug,
                            $"Worker-{workerIndex} waiting for lock on LocalPrintQueue '{lockKey}' for printer '{printerConfig.PrinterName}' (DeviceID: {printerConfig.DeviceID})");

                        // The wait sits outside the try so that a cancellation while waiting
                        // throws before the lock is held, and the finally never releases a slot it
                        // did not take.
                        printerLock.Wait(cancellationToken);

                        try
                        {
                            Log?.WriteToLog(BrinoNo.LogLevels.Debug,
                                $"Worker-{workerIndex} acquired lock, processing printer '{printerConfig.PrinterName}' (DeviceID: {printerConfig.DeviceID}, LocalPrintQueue: {lockKey})");

                            // Process this printer
                            GetPrintJob(printerConfig);

                            Log?.WriteToLog(BrinoNo.LogLevels.Debug,
                                $"Worker-{workerIndex} completed processing printer '{printerConfig.PrinterName}'");
                        }
                        finally
                        {
                            // Always release the lock
                            printerLock.Release();
                            Log?.WriteToLog(BrinoNo.LogLevels.Debug,
                                $"Worker-{workerIndex} released lock on LocalPrintQueue '{lockKey}'");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Expected when shutdown is requested - exit gracefully
                    break;
                }
                catch (InvalidOperationException)
                {
                    // CompleteAdding was called - queue is being shut down
                    break;
                }
                catch (Exception e)
                {
                    Log?.WriteErrorToLog($"Worker-{workerIndex} error: {e.Message}", e);
                }
            }

            Log?.WriteToLog(BrinoNo.LogLevels.Information, $"Worker-{workerIndex} stopped");
        }

        /// <summary>
        /// Processes print jobs for all enabled printers in parallel.
        /// </summary>
        public static void DoPrint()
        {
            // Prevent overlapping DoPrint cycles - if a previous cycle is still processing,
            // skip this tick entirely
            if (!Monitor.TryEnter(_doPrintLock))
            {
                Log?.WriteToLog(BrinoNo.LogLevels.Warning, "Previous DoPrint cycle still running, skipping this cycle");
                return;
            }

            try
            {
                if (_config == null)
                {
                    Log.WriteToLog(BrinoNo.LogLevels.Error, "Configuration not loaded");
                    return;
                }

                var enabledPrinters = _config.Printers.Where(p => p.Enabled).ToList();

                if (enabledPrinters.Count == 0)
                {
                    Log.WriteToLog(BrinoNo.LogLevels.Debug, "No enabled printers found");
                    return;
                }

                Log.WriteToLog(BrinoNo.LogLevels.Debug, $"Starting parallel processing for {enabledPrinters.Count} printer(s)");

                // One parallel job fetch per printer.
                Task.WaitAll(enabledPrinters.Select(printer => Task.Run(() =>
                {
                    try
                    {
                        Log.WriteToLog(BrinoNo.LogLevels.Debug, $"[{printer.PrinterName}] Starting job fetch and processing");
                        GetPrintJob(printer);
                        Log.WriteToLog(BrinoNo.LogLevels.Debug, $"[{printer.PrinterName}] Completed job fetch and processing");
                    }
                    catch (Exception e)
                    {
                        Log.WriteErrorToLog($"[{printer.PrinterName}] Error processing printer: {e.Message}", e);
                    }
                })).ToArray());

                Log.WriteToLog(BrinoNo.LogLevels.Debug, $"Completed parallel processing for {enabledPrinters.Count} printer(s)");

                // Log memory stats after processing cycle
                MemoryMonitor.LogMemoryStats();
            }
            catch (Exception e)
            {
                Log.WriteErrorToLog($"Error in DoPrint: {e.Message}", e);
            }
            finally
            {
                // Released in finally so an early return for missing configuration or no printers
                // does not leave the cycle locked.
                Monitor.Exit(_doPrintLock);
            }
        }

        /// <summary>
        /// Process print jobs for a specific printer configuration.
        /// </summary>
        public static void GetPrintJob(PrinterConfig printerConfig)
        {
            try

            {
                // FetchPDF selects both the file type and later the delivery path in
                // ProcessSingleJob.
                String extension = printerConfig.FetchPDF ? ".pdf" : ".spl";
                bool fetchPDF = printerConfig.FetchPDF;
                Boolean managingQueue = printerConfig.ManagingQueue;
                String localHostName = Environment.MachineName;
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                string clientBuild = "DA " + version.ToString();

                // These three headers go on the job list request and are passed on to every file
                // download for this printer.
                NameValueCollection headers = new NameValueCollection();
                headers.Add("DeviceID", printerConfig.DeviceID);
                headers.Add("SiteID", printerConfig.SiteCode);
                headers.Add("Credential", _config.GlobalSettings.CustomerID);

                Response response = new Response();

                // One job file per device, for example "Jobs_42.txt" for DeviceID 42, kept beside
                // the assembly.
                string jobsFileName = "Jobs_" + printerConfig.DeviceID + ".txt";
                string lastJobId = GetLastJobId(jobsFileName);

                // The same boundary string must appear in the body separators and in the
                // Content-Type header built below, or the server cannot split the fields.
                string boundary = "----WebKitFormBoundary7MA4YWxkTrZu0gW";

                // Raw multipart body
                var sb = new StringBuilder();
                // Four form fields are written, each as a boundary line, a Content-Disposition
                // header, a blank line and the value; the last boundary carries a trailing "--" to
                // close the body.
                sb.AppendFormat("--{0}\r\n", boundary);
                sb.AppendFormat("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n", "LastJobKey");
                sb.AppendFormat("{0}\r\n", lastJobId);
                sb.AppendFormat("--{0}\r\n", boundary);
                sb.AppendFormat("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n", "Host");
                sb.AppendFormat("{0}\r\n", localHostName);
                sb.AppendFormat("--{0}\r\n", boundary);
                sb.AppendFormat("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n", "Application");
                sb.AppendFormat("{0}\r\n", "Cloud DA");
                sb.AppendFormat("--{0}\r\n", boundary);
                sb.AppendFormat("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n", "Build");
                sb.AppendFormat("{0}\r\n", clientBuild);
                sb.AppendFormat("--{0}--\r\n", boundary);
                string requestBody = sb.ToString();

                Log?.WriteToLog(BrinoNo.LogLevels.Debug,
                    $"Sending form fields - Host: {localHostName}, Application: Cloud DA, Build: {clientBuild}");

                string jobsEndpoint = CombineUrl(_config.GlobalSettings.SolviBexCloudServer, "/netZcom/rest/v4/gtx/printjobs/allnew");

                // WebRequestHelper returns a buffered stream on success, Stream.Null on a request
                // error and null on a non-OK status; reading from Stream.Null yields no JSON and a
                // null result from Deserialize.
                using (var reader = new StreamReader(
                        WebRequestHelper(
                        jobsEndpoint,
                        "multipart/form-data; boundary=" + boundary,
                        "POST",
                        "",
                        "",
                        headers,
                        requestBody), Encoding.UTF8))
                {
                    using (JsonReader jsonReader = new JsonTextReader(reader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        response = serializer.Deserialize<Response>(jsonReader);
                    }
                }

                if (!response.Equals(default(Response)))
                {
                    Log.WriteToLog(BrinoNo.LogLevels.Information, "Number of Jobs Found: " + (response.PrintJobs?.Length ?? 0));

                    // A missing job array is treated as empty, so the loop simply does nothing.
                    foreach (PrintJob data in response.PrintJobs ?? new PrintJob[0])
                    {
                        try
                        {
                            // Check memory before processing each job
                            if (!MemoryMonitor.CheckMemoryLimit())
                            {
                                Log?.WriteToLog(BrinoNo.LogLevels.Warning,
                                    $"[{printerConfig.PrinterName}] Memory limit exceeded, waiting for memory to be available before processing job {data.JobID}");

                                // Wait up to 30 seconds for memory to become available
                                if (!MemoryMonitor.WaitForMemoryAvailable(30000))
                                {
                                    Log?.WriteToLog(BrinoNo.LogLevels.Error,
                                        $"[{printerConfig.PrinterName}] Skipping job {data.JobID} due to memory constraints");
                                    // A job skipped here is not written to the job file, and the
                                    // batch ends here, so no later job advances the last job ID
                                    // past it and it is tried again on the next cycle.
                                    break;
                                }
                            }

                            // A job that fails or is not done ends the batch, so the last job ID
                            // never passes it and it is tried again first on the next cycle.
                            if (!ProcessSingleJob(data, printerConfig, jobsFileName, fetchPDF, managingQueue, extension, headers))
                                break;
                        }
                        catch (Exception jobEx)
                        {
                            Log?.WriteErrorToLog($"[{printerConfig.PrinterName}] Error processing job {data.JobID}: {jobEx.Message}", jobEx);
                            break;
                        }
                    }
                }
                else
                {
                    Log.WriteToLog(BrinoNo.LogLevels.Error, "no response from the server");
                }
            }
            catch (Exception e)
            {
                Log.WriteToLog(BrinoNo.LogLevels.Error, e.Message);
            }
        }

        /// <summary>
        /// Process a single print job. Returns true when the job was handled and recorded.
        /// </summary>
        private static bool ProcessSingleJob(
            PrintJob job,
            PrinterConfig printerConfig,
            string jobsFileName,
            bool fetchPDF,
            bool managingQueue,
            string extension,
            NameValueCollection headers)
        {
            // Create unique job identifier
            string jobKey = $"{job.JobID}_{printerConfig.PrinterName}";

            // Atomically reserve this job - whichever caller gets here first processes it; the other simply skips.
            if (!_processingJobs.TryAdd(jobKey, 0))
            {
                Log.WriteToLog(BrinoNo.LogLevels.Warning, $"[{printerConfig.PrinterName}] Job {job.JobID} is already being processed, skipping duplicate");
                return false;
            }

            try
            {
                Log.WriteToLog(BrinoNo.LogLevels.Information, $"[{printerConfig.PrinterName}] Processing job {job.JobID}: {job.FileName}");

                // PaperSize override; an invalid setting falls back to Auto.
                if (!PdfPassthrough.TryParsePaperSizeSetting(printerConfig.PaperSize, out int paperCode))
                {
                    Log.WriteToLog(BrinoNo.LogLevels.Warning,
                        $"[{printerConfig.PrinterName}] Invalid PaperSize '{printerConfig.PaperSize}' - falling back to Auto");
                    // Zero stands for Auto, the value every send method below receives when the
                    // setting cannot be parsed.
                    paperCode = 0;
                }

                // Determine what the file is based on what mode the system is set
                Stream file = null;
                // PDF downloads use the URL-encoded file name after "PTJ" and the job ID; spool
                // downloads use only the extension, so JobID 123 asks for "PTJ123_.spl".
                if (fetchPDF)
                {
                    extension = ".pdf";
                    file = WebRequestHelper(
                        CombineUrl(_config.GlobalSettings.SolviBexCloudServer,
                            "/patron/cloudjob/PTJ" + job.JobID + "_" + WebUtility.UrlEncode(job.FileName)),
                        "multipart/form-data",
                        "GET",
                        "",
                        "",
                        headers,
                        "");
                }
                else
                {

                    file = WebRequestHelper(
                        CombineUrl(_config.GlobalSettings.SolviBexCloudServer,
                            "/patron/cloudjob/PTJ" + job.JobID + "_" + extension),
                        "multipart/form-data",
                        "GET",
                        "",
                        "",
                        headers,
                        "");
                }


                //file is the file that was retrived from the SolviBex cloud for sending directly to the printer
                // WebRequestHelper gives Stream.Null when the download failed.
                if (file == null || file == Stream.Null)
                {
                    Log.WriteErrorToLog("Could not fetch file " + job.FileName + " from netZcore PRINT cloud", new ArgumentNullException());
                    return false;
                }

                // The four branches below cover every combination of ManagingQueue and FetchPDF;
                // the non-short-circuit & gives the same result as && on these bools.
                if (managingQueue & !fetchPDF)
                {

                    Log.WriteToLog(BrinoNo.LogLevels.Debug, $"[{printerConfig.PrinterName}] Sending Job to queue: " + printerConfig.LocalPrintQueue);

                    // The temp name is JobID, underscore and extension, for example "123_.spl".
                    string tempFilePath = Path.Combine(TempPath, job.JobID + "_" + extension);
                    using (var stream = File.Create(tempFilePath))
                    {
                        file.CopyTo(stream);
                    }
                    // Only the first name in a "|" separated LocalPrintQueue is used in this
                    // branch, while the PDF branches pass every name.
                    PrinterMarshaller.SendFileToPrinter(printerConfig.LocalPrintQueue.Split('|')[0], tempFilePath, job.FileName, job.UserName);

                    // Clean up temp file after delay
                    Task.Run(async () =>
                    {
                        await Task.Delay(5000);
                        try { File.Delete(tempFilePath); } catch { }
                    });

                }
                else if (managingQueue & fetchPDF)
                {

                    Log.WriteToLog(BrinoNo.LogLevels.Debug, $"[{printerConfig.PrinterName}] Start of sending PDF to Managing Queue");
                    //Get Pdf stream into byte array
                    byte[] printFile;
                    using (var memoryStream = new MemoryStream())
                    {
                        file.CopyTo(memoryStream);
                        printFile = memoryStream.ToArray();
                    }
                    if (printerConfig.PdfPassthrough)
                    {
                        Log.WriteToLog(BrinoNo.LogLevels.Information,
                            $"[{printerConfig.PrinterName}] PdfPassthrough enabled - sending PDF directly to printer's PDF interpreter " +
                            $"Copies={job.Copies}, Duplex={job.Duplex}, Color={job.Color}, UserName={job.UserName}");
                        // The final false marks the targets as local queue names rather than
                        // printer addresses.
                        PrinterMarshaller.SendPdfPassthrough(printerConfig.LocalPrintQueue.Split('|'), printFile,
                             job.FileName, job.UserName, job.Copies, job.Duplex, job.Color,
                            printerConfig.PrinterVendor, printerConfig.PdfPassthroughWrapPjl, paperCode, false);
                    }
                    else
                    {
                        bool updateSplUserName = _config.GlobalSettings.UpdateSPLUserName;
                        bool equitrac = _config.GlobalSettings.Equitrac;
                        // With neither PJL option set there is nothing to inject, so the staging
                        // queue route is skipped.
                        if (!updateSplUserName && !equitrac)
                        {
                            // No PJL injection needed - print directly without spool capture
                            Log.WriteToLog(BrinoNo.LogLevels.Information,
                                $"[{printerConfig.PrinterName}] No PJL injection needed - printing directly (no spool capture) " +
                                $"Copies={job.Copies}, Duplex={job.Duplex}, Color={job.Color}, UserName={job.UserName}");
                            PrinterMarshaller.SendPdfToPrinterNoCapture(printerConfig.LocalPrintQueue.Split('|'), printFile,
                                job.FileName, job.UserName, job.Copies, job.Duplex, job.Color, paperCode);
                        }
                        else
                        {
                            // ***** Here the printing to the Local Print Queue via the staging queue ****
                            string pjlFields = updateSplUserName ? "USERNAME" : "";
                            if (equitrac)
                                pjlFields = pjlFields + (pjlFields.Length > 0 ? "+" : "") + "HOSTLOGINNAME";

                            Log.WriteToLog(BrinoNo.LogLevels.Information,
                                $"[{printerConfig.PrinterName}] PJL injection ({pjlFields}) via staging queue " +
                                $"Copies={job.Copies}, Duplex={job.Duplex}, Color={job.Color}, UserName={job.UserName}");
                            PrinterMarshaller.SendPdfToPrinterViaStagingQueue(printerConfig.LocalPrintQueue.Split('|'), printFile,
                                job.FileName, job.UserName, job.Copies, job.Duplex, job.Color, updateSplUserName, equitrac, paperCode);
                        }
                    }
                }

                else if (!managingQueue & fetchPDF)
                {
                    //If the local queue is not set, use the PrinterIP
                    Log.WriteToLog(BrinoNo.LogLevels.Debug, $"[{printerConfig.PrinterName}] Start of sending PDF to Printer (direct print, no queue management)");
                    //Get Pdf stream into byte array
                    byte[] printFile;
                    using (var memoryStream = new MemoryStream())
                    {
                        file.CopyTo(memoryStream);
                        printFile = memoryStream.ToArray();
                    }
                    if (printerConfig.PdfPassthrough)
                    {
                        //We will send the PDF file directly to the printer's PDF interpriter
                        // If Printer IP is set, use it to send the PDF, otherwise the local queue
                        if (PrinterMarshaller.UsePrinterIpForPassthrough(printerConfig.LocalPrintQueue, printerConfig.PrinterIP))
                        {
                            Log.WriteToLog(BrinoNo.LogLevels.Information,
                                $"[{printerConfig.PrinterName}] PdfPassthrough enabled - sending PDF directly to printer's PDF interpreter via PrinterIP " +
                                $"Copies={job.Copies}, Duplex={job.Duplex}, Color={job.Color}, UserName={job.UserName}");
                            PrinterMarshaller.SendPdfPassthrough(printerConfig.PrinterIP.Split('|'), printFile,
                                job.FileName, job.UserName, job.Copies, job.Duplex, job.Color,
                                printerConfig.PrinterVendor, printerConfig.PdfPassthroughWrapPjl, paperCode, true);
                        }
                        else
                        {
                            Log.WriteToLog(BrinoNo.LogLevels.Information,
                                $"[{printerConfig.PrinterName}] PdfPassthrough enabled - sending PDF directly to printer's PDF interpreter " +
                                $"Copies={job.Copies}, Duplex={job.Duplex}, Color={job.Color}, UserName={job.UserName}");
                            PrinterMarshaller.SendPdfPassthrough(printerConfig.LocalPrintQueue.Split('|'), printFile,
                                job.FileName, job.UserName, job.Copies, job.Duplex, job.Color,
                                printerConfig.PrinterVendor, printerConfig.PdfPassthroughWrapPjl, paperCode, false);
                        }
                    }
                    else
                    {
                        // A job skipped here still reaches UpdateLastJobId below and returns true,
                        // so it is recorded as done and not fetched again.
                        if (string.IsNullOrWhiteSpace(printerConfig.LocalPrintQueue))
                        {
                            // Without a LocalPrintQueue this job has no valid target - skip it.
                            Log.WriteToLog(BrinoNo.LogLevels.Error,
                                $"[{printerConfig.PrinterName}] Job {job.JobID}: FetchPDF=true without PdfPassthrough requires a LocalPrintQueue " +
                                $"(prints via SumatraPDF through a Windows driver) - PrinterIP alone is only usable when PdfPassthrough=true " +
                                $"or FetchPDF=false; job skipped");
                        }
                        else
                        {
                            Log.WriteToLog(BrinoNo.LogLevels.Information,
                                $"[{printerConfig.PrinterName}] Printing directly with sendPDFtoPrinter.exe for Copies={job.Copies}, " +
                                $"Duplex={job.Duplex}, Color={job.Color}, UserName={job.UserName}");

                            PrinterMarshaller.SendPdfToPrinterDirect(
                                printerConfig.LocalPrintQueue.Split('|'), printFile,
                                job.FileName, job.UserName, job.Copies, job.Duplex, job.Color,
                                paperCode);
                        }
                    }
                }
                else if (!managingQueue & !fetchPDF)
                {

                    Log.WriteToLog(BrinoNo.LogLevels.Debug, $"[{printerConfig.PrinterName}] Start of sending SPL to Printer");

                    // The spool file is written to disk because lpr takes a file path, then read
                    // back into memory for the local queue send further down.
                    string tempFilePath = Path.Combine(TempPath, job.JobID + "_" + extension);
                    byte[] printFile;
                    using (var stream = File.Create(tempFilePath))
                    {
                        file.CopyTo(stream);
                    }
                    printFile = System.IO.File.ReadAllBytes(tempFilePath);

                    var printingprocess = new Process();
                    if (!string.IsNullOrEmpty(printerConfig.PrinterIP))
                    {
                        // Each PrinterIP entry must be "host:queue"; for "printhost:RAW" lpr is
                        // run as "-S printhost -P RAW -d" with the temp file, and an entry without
                        // a colon throws, which GetPrintJob catches and which ends the batch.
                        foreach (string printerIP in printerConfig.PrinterIP?.Split('|'))
                        {
                            ProcessStartInfo processStartInfo = new ProcessStartInfo
                            {
                                FileName = @"lpr.exe",
                                WorkingDirectory = @"C:\Windows\Sysnative",
                                Arguments = string.Format("-S {0} -P {1} -d \"{2}\"", printerIP.Split(':')[0], printerIP.Split(':')[1], tempFilePath),
                                WindowStyle = ProcessWindowStyle.Normal,
                            };
                            printingprocess.StartInfo = processStartInfo;
                            printingprocess.Start();
                            // Each lpr run is awaited before the next address, so the same Process
                            // object can be reused for every entry.
                            printingprocess.WaitForExit();

                            // The exit code is only logged; a failed lpr run does not stop the job
                            // from being recorded below.
                            if (printingprocess.ExitCode == 0)
                                Log.WriteToLog(BrinoNo.LogLevels.Information, $"[{printerConfig.PrinterName}] Print Job {job.JobID} sent to printer: {printerIP.Split(':')[0]}");
                            else
                                Log.WriteToLog(BrinoNo.LogLevels.Information, $"[{printerConfig.PrinterName}] Print Job {job.JobID} failed at printer: {printerIP.Split(':')[0]}");
                        }
                        printingprocess.Close();
                    }

                    //Clean up temp file
                    Task.Run(async () =>
                    {
                        await Task.Delay(5000);
                        try { File.Delete(tempFilePath); } catch { }
                    });

                    // A job can go both to the printer addresses above and to the local queue here
                    // when both are configured; this send uses the in-memory bytes, so it does not
                    // depend on the temp file surviving.
                    if (!string.IsNullOrEmpty(printerConfig.LocalPrintQueue))
                    {
                        Log.WriteToLog(BrinoNo.LogLevels.Debug, $"[{printerConfig.PrinterName}] Sending Job to queue: " + printerConfig.LocalPrintQueue);
                        PrinterMarshaller.SendLocalQueue(printerConfig.LocalPrintQueue.Split('|'), printFile,
                            job.FileName, job.UserName, job.Copies, false);
                    }
                }

                // Reached for every branch that completes, so the next request to the server
                // carries this job ID as the last key.
                UpdateLastJobId(jobsFileName, job.JobID);
                return true;
            }
            finally
            {
                // Always remove from processing dictionary, even if there was an error
                _processingJobs.TryRemove(jobKey, out _);
            }
        }
        /// <summary>
        /// Returns the first IPv4 address of this host in DNS order, or "Unknown" when there is
        /// none or the lookup fails.
        /// </summary>
        private static string GetLocalIPAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
                return "Unknown";
            }
            catch (Exception e)
            {
                Log?.WriteToLog(BrinoNo.LogLevels.Warning, $"Failed to get local IP address: {e.Message}");
                return "Unknown";
            }
        }
        /// <summary>
        /// Builds the request, copies every custom header and, for POST only, writes the body as
        /// text; any other method sends no body.
        /// </summary>
        public static Stream WebRequestHelper(string url, string contentType, string method, string authorizationType, string authorizationToken, NameValueCollection headers, string body = "")
        {
            HttpWebRequest webRequest =
                 WebRequest.Create(url) as HttpWebRequest;
            webRequest.ContentType = contentType;
            webRequest.Method = method;

            foreach (string key in headers)
            {
                webRequest.Headers.Add(key, headers[key]);
            }

            try

            {
                // StreamWriter writes UTF-8 without a byte order mark by default, and disposing it
                // closes the request stream, which must happen before GetResponse.
                if (method == "POST")
                {
                    using (StreamWriter streamWriter =
                        new StreamWriter(webRequest.GetRequestStream()))
                    {
                        streamWriter.Write(body);
                    }
                }

                // Error statuses such as 404 or 500 make GetResponse throw a WebException, so the
                // non-OK branch below only sees success codes other than 200.
                var webResponse = (HttpWebResponse)webRequest.GetResponse();
                Log.WriteToLog(BrinoNo.LogLevels.Debug, "Server Response: " + webResponse.StatusDescription);
                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    // The body is copied into memory and the response disposed, so the connection
                    // is released before the caller reads and the returned stream starts at
                    // position 0.
                    var memoryStream = new MemoryStream();
                    using (var stream = webResponse.GetResponseStream())
                    {
                        stream.CopyTo(memoryStream);
                    }
                    webResponse.Dispose();
                    memoryStream.Position = 0;
                    return memoryStream;
                }
                else
                {

                    webResponse.Dispose();
                    return null;
                }
            }

            catch (WebException ex)
            {
                // An error status carries its response, which holds the connection until disposed.
                ex.Response?.Dispose();
                Log.WriteErrorToLog("Print Server: " + ex.Status.ToString(), ex);
            }
            catch (Exception e)
            {
                Log.WriteErrorToLog("Print Server: " + e.Message, e);
            }

            // Both catch blocks end here, giving callers a readable empty stream rather than null
            // on a request error.
            return Stream.Null;
        }

        protected override void Dispose(bool disposing)
        {
            // Releases designer-created components only on an explicit dispose, then lets
            // ServiceBase release its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name the service manager uses to identify this service; it has to match the
        /// name the service was installed under.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "ElraRaService";
        }
    }
}
