using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Data.Odbc; // reference the System.Data namespace (not a NuGet package, just part of the .NET Framework)

using NLog;
using NLog.Config;
using Microsoft.ApplicationInsights.NLogTarget;

public class BrinoNo
{
    #region Member Variables
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly string sLogsDirectory = String.Empty;    //the directory to store log files in
    
    private readonly string sProductName = String.Empty;      //the name of the software that is using BrinoNo

    private readonly object oLock = new object();             //thread synchronization object

    string sLogFilename = "";

    private readonly bool useNLog = false;  // if true use NLOG to capture logging, else use BrinoNo
    #endregion // Member Variables

    public class LogFilenameChangedEventArgs : EventArgs
    {
        public string OldFilename { get; set; }
        public string NewFilename { get; set; }

        public LogFilenameChangedEventArgs(string sOldFilename, string sNewFilename)
        {
            OldFilename = sOldFilename;
            NewFilename = sNewFilename;
        }
    }   // LogFilenameChangedEventArgs

    public event EventHandler<LogFilenameChangedEventArgs> LogFilenameChanged;

    public string LogFilename
    {
        get
        {
            return sLogFilename;
        }
    }

    protected virtual void OnRaiseLogFilenameChanged(LogFilenameChangedEventArgs e)
    {
        // If any subscribers, call the event.
        LogFilenameChanged?.Invoke(this, e);
    }   //  OnRaiseLogFilenameChanged


    /// <summary>
    /// Defined log levels
    /// </summary>
    public enum LogLevels : ushort
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Information = 4,
        Debug = 5,
        Trace = 6
    }

    #region Properties
    /// <summary>
    /// The logging level, higher levels are a superset of lower levels
    /// </summary>
    /// <bpmhomepage>ErrorsAndLogs#LogLevel</bpmhomepage>
    public BrinoNo.LogLevels LogLevel { get; set; }

    /// <summary>
    /// Specifies the number of days old a log file should be before it's automatically purged. Default is 0 meaning disabled.
    /// </summary>
    public int PurgeLogFile { get; set; }
    #endregion // Properties

    #region Constructors
    /// <summary>
    /// Initializes ITCLogging to log into the Logs directory below the application root with a given LogLevel and purge age
    /// </summary>
    /// <param name="LogLevel">The log level</param>
    /// <param name="sApplicationRootDirectory">The application root directory, the log files are stored in its Logs subdirectory</param>
    /// <param name="sProductName">Product name to use in log</param>
    /// <param name="purgeDays">Number of days after which log files are purged, 0 disables purging</param>
    public BrinoNo(BrinoNo.LogLevels LogLevel, string sApplicationRootDirectory, string sProductName, int purgeDays = 0)
    {
        try
        {
            // A missing or invalid setting makes this throw, which skips the target registration
            // below and leaves useNLog false.
            useNLog = Convert.ToBoolean(ConfigurationManager.AppSettings["chkUseNLog"]);

            // Registers the Application Insights target by name so NLog configuration can refer to
            // it as "ApplicationInsightsTarget".
            LogManager.Setup().SetupExtensions(s => s.RegisterTarget<ApplicationInsightsTarget>("ApplicationInsightsTarget"));
        }
        catch
        {
            // ignore if there is a problem, use default of false.
        }

        PurgeLogFile = purgeDays;

        this.LogLevel = LogLevel;

        this.sLogsDirectory = Path.Combine(sApplicationRootDirectory, "Logs");

        this.sProductName = sProductName;

        Directory.CreateDirectory(this.sLogsDirectory);
    }

    /// <summary>
    /// Initializes ITCLogging to log into the Logs directory below the application root with a given LogLevel
    /// </summary>
    /// <param name="LogLevel">The log level</param>
    /// <param name="sApplicationRootDirectory">The application root directory, the log files are stored in its Logs subdirectory</param>
    /// <param name="sProductName">Product name to use in log</param>
    public BrinoNo(BrinoNo.LogLevels LogLevel, string sApplicationRootDirectory, string sProductName)
    {

        try
        {
            useNLog = Convert.ToBoolean(ConfigurationManager.AppSettings["chkUseNLog"]);

            LogManager.Setup().SetupExtensions(s => s.RegisterTarget<ApplicationInsightsTarget>("ApplicationInsightsTarget"));
        }
        catch
        {
            // ignore if there is a problem, use default of false.
        }

        this.LogLevel = LogLevel;

        this.sLogsDirectory = Path.Combine(sApplicationRootDirectory, "Logs");

        this.sProductName = sProductName;

        Directory.CreateDirectory(this.sLogsDirectory);
    }
    #endregion // Constructors

    /// <summary>
    /// Write to a specified log file, default is this programs log file 
    /// </summary>
    /// <param name="sLogText">The String to write to the log file.</param>
    /// <param name="bForceToLog">Force log to capture this log even if log level is wrong</param>
    /// <param name="sCallerMemberName">Name of calling method</param>
    /// <param name="bAllowCarriageReturns">Should carriage returns be allowed in the log</param>
    /// <param name="bPrependNewLine">Start the string with a carriage return</param>      
    /// <returns>True if the log was written, false if not (login problem)</returns>
    public bool WriteToLog(LogLevels LogLevelMinimum, string sLogText, bool bForceToLog = false, [CallerMemberName] string sCallerMemberName = "", bool bAllowCarriageReturns = false, bool bPrependNewLine = false)
    {
        /*
        * If Application Insights is enabled then send log messages to Azure App Insights Analytics. Also if app settings for NLog are uncommented
        * then log messages will be logged to file unless also forced.
        * More Info: Application Insights - https://github.com/microsoft/ApplicationInsights-dotnet-logging/tree/develop/src/ApplicationInsights.NLogTarget
        * Note: BrinoNo.LogFilename will not be updated ONLY IF the NLog file logging is enabled in app settings.
        * FYI: In case you were wondering...NLog 'Logger.Trace()' method has the [CallerMemberName] attribute by default,
        * along with [CallerFilePath "_.cs"]. Since we set them 100% the same here, the methods/path shown in AI will be good.
        */
        if (useNLog)
        {
            string processId, threadId, outputFormat;
            processId= Process.GetCurrentProcess().Id.ToString();
            threadId = Thread.CurrentThread.ManagedThreadId.ToString();
            outputFormat = @"{PID}|{Thread}|{Method}|{Message}";
            // Fatal is 1 and Trace is 6, so a message passes when its level is at or below the
            // configured one; with LogLevel Warning (3), Error (2) passes and Debug (5) does not.
            if (bForceToLog || LogLevelMinimum <= LogLevel)
            {
                switch(LogLevelMinimum)
                {
                    case LogLevels.Fatal: Logger.Fatal(outputFormat, processId, threadId, sCallerMemberName, sLogText); break;
                    case LogLevels.Error: Logger.Error(outputFormat, processId, threadId, sCallerMemberName, sLogText); break;
                    case LogLevels.Warning: Logger.Warn(outputFormat, processId, threadId, sCallerMemberName, sLogText); break;
                    case LogLevels.Information: Logger.Info(outputFormat, processId, threadId, sCallerMemberName, sLogText); break;
                    case LogLevels.Debug: Logger.Debug(outputFormat, processId, threadId, sCallerMemberName, sLogText); break;
                    case LogLevels.Trace: Logger.Trace(outputFormat, processId, threadId, sCallerMemberName, sLogText); break;
                    default: break;
                }
            }
            // With NLog on, this returns true whether or not the level let the message through,
            // and LogFilename is never updated.
            return (true);
        }

        // The lock serialises filename checks, purging and appends from several threads on this
        // instance.
        lock (this.oLock)
        {
            string sLogTextToWrite = string.Empty;
            bool bOldLogRaiseEvent = false;
            DateTime dtToday = DateTime.Now;
            string sPreviousLogFilename = "";
            //We need to update the LogFilename to the current day before we can write the log text
            string sCurrentLogFilename = this.sLogsDirectory + "\\" + dtToday.ToString("yyyy-MM-dd") + " " + sProductName + " " + Environment.MachineName + ".log";

            // The empty check skips the first write after construction, so that write never purges
            // or raises LogFilenameChanged; only a later write that lands in a different day's
            // file does.
            if (this.sLogFilename != "" && this.sLogFilename != sCurrentLogFilename)
            {
                bOldLogRaiseEvent = true;
                sPreviousLogFilename = this.sLogFilename;
                //Purge previous Log File
                if (this.PurgeLogFile > 0)
                {
                    string[] fileEntries = System.IO.Directory.GetFiles(this.sLogsDirectory);
                    foreach (string fileName in fileEntries)
                    {
                        FileInfo f = new FileInfo(fileName);
                        // Files last written more than PurgeLogFile days before now are deleted;
                        // with 7, a file last written 8 days ago goes. Every file in the Logs
                        // directory is checked, whatever its product or machine.
                        if (f.LastWriteTime < dtToday.AddDays(this.PurgeLogFile * (-1)))
                        {
                            f.Delete();
                        }
                    }
                }
            }

            if (bForceToLog || LogLevelMinimum <= LogLevel)
            {
                // The filename moves to today's file only for a message that is written, so a
                // message the level rejects leaves the day switch, and its change event, to the
                // next one.
                this.sLogFilename = sCurrentLogFilename;

                //TimeStampFormat override?
                if (!String.IsNullOrEmpty(sLogText))
                {
                    string sTimeStampFormat = ConfigurationManager.AppSettings["TimeStampFormat"];
                    if (!String.IsNullOrEmpty(sTimeStampFormat))
                    {
                        try
                        {
                            // An invalid custom format throws FormatException and falls back to
                            // the default; the custom format gets no trailing space unless it
                            // contains one.
                            sLogTextToWrite = (DateTime.Now.ToString(sTimeStampFormat));
                        }
                        catch
                        {
                            sLogTextToWrite = (DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ")); // format failed, just use the default
                        }
                    }
                    else
                    {
                        sLogTextToWrite = (DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ")); // no format given, just use the default
                    }

                    // PID, thread and method are added only when the configured level is Debug or
                    // Trace, not by the message's own level.
                    if (LogLevel == LogLevels.Debug || LogLevel == LogLevels.Trace)
                    {
                        sLogTextToWrite += "[PID: " + Process.GetCurrentProcess().Id + "] ";
                        sLogTextToWrite += "[Thread: " + Thread.CurrentThread.ManagedThreadId + "] ";
                    }

                    if (LogLevelMinimum == LogLevels.Warning)
                    {
                        sLogTextToWrite += "[WARNING] ";
                    }
                    else if (LogLevelMinimum == LogLevels.Information)
                    {
                        sLogTextToWrite += "[INFO] ";
                    }
                    else if (LogLevelMinimum == LogLevels.Error)
                    {
                        sLogTextToWrite += "[ERROR] ";
                    }
                    else if (LogLevelMinimum == LogLevels.Fatal)
                    {
                        sLogTextToWrite += "[FATAL] ";
                    }
                    else if (LogLevelMinimum == LogLevels.Debug)
                    {
                        sLogTextToWrite += "[DEBUG] ";
                    }
                    else if (LogLevelMinimum == LogLevels.Trace)
                    {
                        sLogTextToWrite += "[TRACE] ";
                    }

                    if (LogLevel == LogLevels.Debug || LogLevel == LogLevels.Trace)
                    {
                        sLogTextToWrite += "[Method: " + sCallerMemberName + "] ";
                    }
                    
                    sLogText = sLogTextToWrite + sLogText;

                    if (!bAllowCarriageReturns)
                    {
                        // Windows line breaks become a space first; any lone "\n" or "\r" left
                        // after that is dropped, so "a\r\nb" gives "a b" but "a\nb" gives "ab".
                        if (sLogText.Contains(Environment.NewLine))
                        {
                            sLogText = sLogText.Replace(Environment.NewLine, " ");
                        }
                        if (sLogText.Contains("\n"))
                        {
                            sLogText = sLogText.Replace("\n", "");
                        }
                        if (sLogText.Contains("\r"))
                        {
                            sLogText = sLogText.Replace("\r", "");
                        }
                    }
                    if (bPrependNewLine)
                    {
                        // The leading blank line is added only when the file already exists, so a
                        // new day's file never starts with one.
                        if (File.Exists(this.sLogFilename))
                        {
                            sLogText = Environment.NewLine + sLogText;
                        }
                    }
                }

                try
                {
                    // The file is opened and closed for every message, so it is never held open
                    // between writes.
                    using (StreamWriter swLog = new StreamWriter(this.sLogFilename, true))
                    {
                        swLog.WriteLine(sLogText);
                    }
                }
                catch (Exception)
                {
                    // On a failed write the change event is not raised; the old name is put back
                    // so the next successful write raises it.
                    if (bOldLogRaiseEvent)
                        this.sLogFilename = sPreviousLogFilename;
                    return (false);
                }

                if (bOldLogRaiseEvent)
                {
                    OnRaiseLogFilenameChanged(new BrinoNo.LogFilenameChangedEventArgs(sPreviousLogFilename, this.sLogFilename));

                }
            }
            return (true);
        }

        
    }   // WriteToLog

    /// <summary>
    /// Writes with a given log level and writes only if the log level is the minimum log level or higher(more verbose)
    /// </summary>
    /// <param name="enumLogLevel">The minimum log level under which this string should be logged</param>
    /// <param name="sLogTextArray">The list of strings to write to the log file with a space after each string</param>
    /// <param name="bForceToLog">Force log to capture this log even if log level is wrong</param>
    /// <param name="sCallerMemberName">Name of calling method</param>
    /// <param name="bAllowCarriageReturns">Should carriage returns be allowed in the log</param>
    /// <param name="bPrependNewLine">Start the string with a carriage return</param>      
    /// <returns>True if the log was written, false if not (login problem)</returns>
    public bool WriteToLog(LogLevels LogLevelMinimum, bool bForceToLog = false, [CallerMemberName] string sCallerMemberName = "", bool bAllowCarriageReturns = false, bool bPrependNewLine = false, params string[] sLogTextArray)
    {
        string sLogText = "";
        // Each part is followed by a space and the final one trimmed, so {"a","b"} gives "a b";
        // trailing spaces in the last part are trimmed too.
        sLogTextArray.ToList().ForEach(sText => { sLogText += (sText + " "); });
        sLogText = sLogText.TrimEnd(' ');
        return WriteToLog(LogLevelMinimum, sLogText, bForceToLog, sCallerMemberName, bAllowCarriageReturns, bPrependNewLine);
    }   // WriteToLog

    /// <summary>
    /// Writes an error to BrinoNo in a conveninet format
    /// </summary>
    /// <param name="sLogText">The text of the log entry</param>
    /// <param name="exError">The exception. If exception is of type OdbcException, some additional ADO.NET/ODBC driver information will be inlcuded</param>
    /// <param name="bForceToLog">Force log to capture this log even if log level is wrong</param>
    /// <param name="sCallerMemberName">Name of calling method</param>
    /// <param name="bAllowCarriageReturns">Should carriage returns be allowed in the log</param>
    /// <returns>True if the log was written, false if not (login problem)</returns>
    public bool WriteErrorToLog(string sLogText, Exception exError, bool bForceToLog = false, [CallerMemberName] string sCallerMemberName = "", bool bAllowCarriageReturns = false)
    {
        // When an OdbcException carries exactly two errors with the same native code, only the
        // first error is logged and the inner exception chain is skipped.
        if (exError is OdbcException && (exError as OdbcException).Errors.Count == 2 && (exError as OdbcException).Errors[0].NativeError == (exError as OdbcException).Errors[1].NativeError) // MySQL ODBC driver has this problem
        {
            return (WriteToLog(LogLevels.Error, sLogText + " " + (exError as OdbcException).Errors[0].GetType()?.ToString() + ": " + (exError as OdbcException).Errors[0]?.ToString(), bForceToLog, sCallerMemberName, bAllowCarriageReturns));
        }

        else
        {
            if (exError != null)
            {
                // Inner exceptions are joined with ", ", or with line breaks when carriage returns
                // are allowed, from outermost to innermost.
                StringBuilder sbLog = new StringBuilder(sLogText + " " + exError.GetType()?.ToString() + ": " + exError.Message.ToString());

                while (exError.InnerException != null)
                {
                    exError = exError.InnerException;
                    sbLog.Append((bAllowCarriageReturns ? Environment.NewLine : ", ") + exError.GetType()?.ToString() + ": " + exError.Message);
                }

                return (WriteToLog(LogLevels.Error, sbLog.ToString(), bForceToLog, sCallerMemberName, bAllowCarriageReturns));

            }
            else
            {
                // With no exception only the message is written, at Error level.
                return (WriteToLog(LogLevels.Error, sLogText, bForceToLog, sCallerMemberName, bAllowCarriageReturns));
            }
        }
    }   // WriteErrorToLog

    /// <summary>
    /// Returns as many mask characters as the length of the input PIN string.
    /// </summary>
    /// <param name="sPIN">This string will be returned as masked.</param>
    /// <param name="cMask">This is the masking character, pass it to change the default which is *.</param>
    /// <returns>Masked pin number.</returns>
    public static string MaskedPIN(string sPIN, char cMask = '*')
    {
        string sMask = "";
        // The mask has the same length as the input, so an empty PIN gives an empty string; a null
        // PIN throws.
        for( int i = 0; i < sPIN.Length; i++ )
        {
            sMask += cMask;
        }
        return ( sMask );
    }   // MaskedPIN

    /// <summary>
    /// Returns a masked version of a credit card number, only the last 4 characters stay visible,
    /// e.g., 1234-5678-9012-3456 returns ****-****-****-3456
    /// e.g., 1234569012345678 returns ************5678
    /// Original intent of this function was so CCPAY (mass tender) and ACCOUNTCU (account create/update)
    /// could hide payment information in logs. Of course this can be used elsewhere as needed.
    /// </summary>
    /// <param name="sCreditCardNumber">A 16-digit string, with or without dashes or spaces.</param>
    /// <param name="cMask">This is the masking character, pass it to change the default which is *.</param>
    /// <returns>Masked CC#.</returns>
    public static string MaskedCreditCardNumber(string sCreditCardNumber, char cMask = '*')
    {
        StringBuilder sbCreditCardNumber = new StringBuilder( sCreditCardNumber );
        for( int i = 0; i < sCreditCardNumber.Length; i++ )
        {
            // Only characters before the last four are masked, and dashes and spaces keep their
            // place; a string of four or fewer characters comes back unchanged.
            if( i < ( sCreditCardNumber.Length - 4 ) && sCreditCardNumber[i] != '-' && sCreditCardNumber[i] != ' ' ) // ignore spaces and dashes
            {
                // Removing and inserting at the same index keeps the length and the positions of
                // the later characters unchanged.
                sbCreditCardNumber.Remove(i, 1);
                sbCreditCardNumber.Insert(i, cMask);
            }   
        }
        return ( sbCreditCardNumber.ToString() );
    }
}   // BrinoNo
