using System;
using System.Diagnostics;

namespace ElraRa
{
    /// <summary>
    /// Monitors service memory usage and enforces RAM limits for spooling.
    /// </summary>
    public static class MemoryMonitor
    {
        /// <summary>
        /// Limit in bytes. It is only read as a limit while _isEnabled is true, and it stays 0
        /// while monitoring is off.
        /// </summary>
        private static long _maxRamBytes = 0; // 0 = disabled
        private static bool _isEnabled = false;
        private static readonly object _lock = new object();
        /// <summary>
        /// This is shared by every caller of WaitForMemoryAvailable, so a forced collection by one
        /// waiter holds off collections by all other waiters for _minGCInterval.
        /// </summary>
        private static DateTime _lastGCTime = DateTime.MinValue;
        private static readonly TimeSpan _minGCInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Initialize memory monitoring with specified limit.
        /// </summary>
        /// <param name="maxRamMB">Maximum RAM in MB. 0 = disabled (no limit).</param>
        public static void Initialize(int maxRamMB)
        {
            // The lock covers only the two fields written here. The readers below take no lock.
            lock (_lock)
            {
                // Zero or negative disables the limit, so every check and wait below returns at
                // once with success.
                if (maxRamMB <= 0)
                {
                    _isEnabled = false;
                    _maxRamBytes = 0;
                    ElraRaService.Log?.WriteToLog(BrinoNo.LogLevels.Information, "Memory monitoring DISABLED (max-ram-mb = 0)");
                }
                else
                {
                    _isEnabled = true;
                    // The cast to long comes before the multiply, so limits of 2048 MB and above
                    // do not overflow int. For example, 4096 MB gives 4,294,967,296 bytes.
                    _maxRamBytes = (long)maxRamMB * 1024 * 1024;
                    ElraRaService.Log?.WriteToLog(BrinoNo.LogLevels.Information, 
                        $"Memory monitoring ENABLED with limit: {maxRamMB} MB ({_maxRamBytes:N0} bytes)");
                }
            }
        }

        /// <summary>
        /// Get current memory usage in bytes.
        /// </summary>
        public static long GetCurrentMemoryUsage()
        {
            // This measures the working set, meaning physical pages now resident, not managed heap
            // size. Paging or trimming can move it without any change in allocations.
            using (var process = Process.GetCurrentProcess())
            {
                return process.WorkingSet64;
            }
        }

        /// <summary>
        /// Get current memory usage in MB.
        /// </summary>
        public static int GetCurrentMemoryUsageMB()
        {
            // Integer division truncates, so 1,610,612,735 bytes reports as 1535 MB.
            return (int)(GetCurrentMemoryUsage() / (1024 * 1024));
        }

        /// <summary>
        /// Get memory usage percentage of limit.
        /// </summary>
        public static int GetMemoryUsagePercentage()
        {
            if (!_isEnabled || _maxRamBytes == 0) return 0;
            // The multiply is done in long before the divide, so the result is a truncated integer
            // percentage. For example, 768 MB used against a 1024 MB limit gives 75. Usage over
            // the limit gives values above 100.
            return (int)((GetCurrentMemoryUsage() * 100) / _maxRamBytes);
        }

        /// <summary>
        /// Check if memory limit is exceeded. Returns true if OK to proceed.
        /// Returns false if limit exceeded.
        /// </summary>
        public static bool CheckMemoryLimit()
        {
            if (!_isEnabled) return true; // Disabled = always OK

            long currentUsage = GetCurrentMemoryUsage();
            // Usage exactly equal to the limit counts as exceeded.
            if (currentUsage < _maxRamBytes)
            {
                return true; // Within limit
            }

            // Limit exceeded - log warning
            int currentMB = (int)(currentUsage / (1024 * 1024));
            int maxMB = (int)(_maxRamBytes / (1024 * 1024));
            
            ElraRaService.Log?.WriteToLog(BrinoNo.LogLevels.Warning,
                $"Memory limit exceeded: {currentMB} MB / {maxMB} MB ({GetMemoryUsagePercentage()}%)");
            
            return false;
        }

        /// <summary>
        /// Wait for memory to become available.
        /// Polls memory usage and forces GC if needed.
        /// </summary>
        /// <param name="timeoutMs">Maximum time to wait in milliseconds</param>
        /// <returns>True if memory became available, false if timeout</returns>
        public static bool WaitForMemoryAvailable(int timeoutMs = 30000)
        {
            // When monitoring is disabled, this returns true without waiting, whatever timeoutMs
            // is.
            if (!_isEnabled) return true;

            var stopwatch = Stopwatch.StartNew();
            int attempts = 0;

            // The elapsed time is checked only before each poll, so the total wait can pass
            // timeoutMs by up to one sleep plus any collection time. If timeoutMs is zero or
            // negative, the loop never runs and the method returns false without checking usage.
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                // Check if we're under the limit
                if (GetCurrentMemoryUsage() < _maxRamBytes)
                {
                    // Log the recovery only when at least one over-limit poll came first, so the
                    // common already-under-limit path stays silent.
                    if (attempts > 0)
                    {
                        ElraRaService.Log?.WriteToLog(BrinoNo.LogLevels.Information,
                            $"Memory now available: {GetCurrentMemoryUsageMB()} MB / {_maxRamBytes / (1024 * 1024)} MB");
                    }
                    return true;
                }

                attempts++;

                // Force GC periodically to free up memory
                if (DateTime.Now - _lastGCTime > _minGCInterval)
                {
                    ElraRaService.Log?.WriteToLog(BrinoNo.LogLevels.Warning,
                        $"Forcing garbage collection to free memory (attempt {attempts})");
                    
                    // The full blocking collection runs on the calling thread and can take a
                    // noticeable time on a large heap.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect(); // Second pass to clean up finalized objects
                    // The timestamp is taken after the collection finishes, so the 10 s spacing
                    // runs from the end of one forced collection to the start of the next.
                    _lastGCTime = DateTime.Now;
                }

                // Wait before checking again
                System.Threading.Thread.Sleep(1000);
            }

            ElraRaService.Log?.WriteToLog(BrinoNo.LogLevels.Error,
                $"Timeout waiting for memory to be available after {timeoutMs}ms. " +
                $"Current: {GetCurrentMemoryUsageMB()} MB, Limit: {_maxRamBytes / (1024 * 1024)} MB");
            
            return false;
        }

        /// <summary>
        /// Log current memory statistics for monitoring/debugging.
        /// </summary>
        public static void LogMemoryStats()
        {
            // There is no output when monitoring is disabled, because the limit and the percentage
            // would be meaningless.
            if (!_isEnabled) return;
            
            int currentMB = (int)(GetCurrentMemoryUsage() / (1024 * 1024));
            int maxMB = (int)(_maxRamBytes / (1024 * 1024));
            int percent = GetMemoryUsagePercentage();
            
            ElraRaService.Log?.WriteToLog(BrinoNo.LogLevels.Debug,
                $"Memory usage: {currentMB} MB / {maxMB} MB ({percent}%)");
        }
    }
}
