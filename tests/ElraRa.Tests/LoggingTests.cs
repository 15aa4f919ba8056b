/*
 * Checks the BrinoNo logger by what it writes. Each test builds a logger on a fresh folder, writes
 * messages, and reads back the day file or an NLog memory target. Two tests run inside a separate
 * AppDomain made by Rig.WithAppSettings, so that appSettings values reach the logger, and they
 * pass their result back through AppDomain data. One test sets the private file name by reflection
 * so that the next write sees a day change. The masking helpers are called statically through the
 * using static import.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using NLog;
using NLog.Targets;
using Xunit;
using static BrinoNo;

namespace ElraRa.Tests
{
    /// <summary>
    /// BrinoNo: its own day files, NLog mode, and the masking helpers.
    /// </summary>
    public class LoggingTests
    {
        /// <summary>
        /// Each test gets its own folder because the day file's name depends only on date, product
        /// and machine, so tests sharing a root would share a file.
        /// </summary>
        private static string NewRoot() => Path.Combine(Rig.Root, "log-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Rebuilds the logger's file name: the Logs folder under the root, then today's date, the
        /// product and the machine name, for example "Logs/&lt;yyyy-MM-dd&gt; Prod
        /// &lt;machine&gt;.log".
        /// </summary>
        private static string DayFile(string root, string product) =>
            Path.Combine(root, "Logs", $"{DateTime.Now:yyyy-MM-dd} {product} {Environment.MachineName}.log");

        [Fact]
        public void The_days_file_gets_one_line_per_message_at_or_above_the_level()
        {
            string root = NewRoot();
            // At Warning level the Information message is dropped, and the Debug message gets
            // through only because it is forced.
            var log = new BrinoNo(LogLevels.Warning, root, "Prod");

            log.WriteToLog(LogLevels.Information, "hidden");
            // The CR LF inside the message comes out as a single space, as the first expected line
            // shows.
            log.WriteToLog(LogLevels.Error, "first\r\nsecond");
            log.WriteToLog(LogLevels.Debug, "forced", bForceToLog: true);
            // The text parts "a" and "b " come out as "a b": parts are joined with a space and the
            // line end is trimmed.
            log.WriteToLog(LogLevels.Warning, false, "Caller", false, false, "a", "b ");
            // The exception follows the text as "type: message" for it and for each inner
            // exception, joined by ", ".
            log.WriteErrorToLog("Failed", new Exception("outer", new InvalidOperationException("inner")));
            log.WriteErrorToLog("Only text", null);

            string[] lines = File.ReadAllLines(DayFile(root, "Prod"));
            // Five lines, because only the Information message falls below the level.
            Assert.Equal(5, lines.Length);
            // Below Debug level a line holds only the timestamp with milliseconds and the level
            // tag, with no pid, thread or method.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[ERROR\] first second$", lines[0]);
            Assert.EndsWith(" [DEBUG] forced", lines[1]);
            Assert.EndsWith(" [WARNING] a b", lines[2]);
            Assert.EndsWith(" [ERROR] Failed System.Exception: outer, System.InvalidOperationException: inner", lines[3]);
            Assert.EndsWith(" [ERROR] Only text", lines[4]);
        }

        [Fact]
        public void At_debug_level_lines_carry_pid_thread_and_method_and_the_configured_stamp()
        {
            // TimeStampFormat is the quoted literal 'STAMP' followed by a space, so every line
            // starts with "STAMP " instead of a date.
            string line = Rig.WithAppSettings("false", "'STAMP' ", NewRoot(), () =>
            {
                // The lambda runs in the other domain, so it captures nothing and reads its input
                // from domain data.
                string root = (string)AppDomain.CurrentDomain.GetData("root");
                new BrinoNo(LogLevels.Debug, root, "Prod").WriteToLog(LogLevels.Information, "detail", sCallerMemberName: "Caller");
                AppDomain.CurrentDomain.SetData("result", File.ReadAllText(DayFile(root, "Prod")));
            });

            // At Debug level the line gains the process id, the thread id and the caller's method
            // name around the level tag; TrimEnd drops the line end.
            Assert.Matches(@"^STAMP \[PID: \d+\] \[Thread: \d+\] \[INFO\] \[Method: Caller\] detail$", line.TrimEnd());
        }

        [Fact]
        public void Moving_to_a_new_days_file_purges_old_logs_and_tells_subscribers()
        {
            string root = NewRoot();
            // purgeDays 7 sets the age limit that the two files below fall on either side of.
            var log = new BrinoNo(LogLevels.Information, root, "Prod", purgeDays: 7);
            string logs = Path.Combine(root, "Logs"), old = Path.Combine(logs, "old.log"), recent = Path.Combine(logs, "recent.log");
            File.WriteAllText(old, "");
            // Eight days old, past the seven-day limit, so the switch deletes it.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            File.WriteAllText(recent, "");
            // Six days old, inside the limit, so it is kept.
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-6));
            // As if the last message had been written yesterday.
            typeof(BrinoNo).GetField("sLogFilename", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(log, recent);
            LogFilenameChangedEventArgs change = null;
            // The handler keeps the event arguments so the old and new names can be compared
            // afterwards.
            log.LogFilenameChanged += (sender, e) => change = e;

            // A message below the level writes nothing, so the day switch waits for the next one.
            log.WriteToLog(LogLevels.Debug, "below the level");
            // The first write at the level finds the stored name differs from today's, switches
            // files, purges, and raises LogFilenameChanged.
            log.WriteToLog(LogLevels.Information, "today");

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.Equal((recent, log.LogFilename), (change.OldFilename, change.NewFilename));
        }

        [Fact]
        public void With_chkUseNLog_messages_go_through_NLog_instead_of_the_file()
        {
            string root = NewRoot();
            string logged = Rig.WithAppSettings("true", "", root, () =>
            {
                // The layout is level|message, so the expected pattern shows that the message NLog
                // receives is itself pid|thread|method|text, each part possibly quoted.
                var target = new MemoryTarget { Layout = "${level}|${message}" };
                // NLog's configuration is static, so it is set up here in the new domain, where
                // the logger runs.
                LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteTo(target));
                var log = new BrinoNo(LogLevels.Warning, (string)AppDomain.CurrentDomain.GetData("root"), "Prod");
                log.WriteToLog(LogLevels.Error, "through nlog", sCallerMemberName: "Caller");
                // Information is below Warning, so it does not reach the target, which leaves a
                // single line.
                log.WriteToLog(LogLevels.Information, "filtered");
                AppDomain.CurrentDomain.SetData("result", string.Join("\n", target.Logs));
            });

            Assert.Matches("^Error\\|\"?" + Process.GetCurrentProcess().Id + "\"?\\|\"?\\d+\"?\\|\"?Caller\"?\\|\"?through nlog\"?$", logged);
            // Directory.GetFiles throws on a missing folder, so this also shows that the logger
            // creates Logs while writing no day file.
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "Logs")));
        }

        [Fact]
        public void Masking_hides_a_pin_and_all_but_a_cards_last_four()
        {
            // Each PIN character becomes the given mask character, and an empty PIN stays empty.
            Assert.Equal("####", MaskedPIN("1234", '#'));
            Assert.Equal("", MaskedPIN(""));
            // All digits before the last four become '*', while dashes or spaces stay where they
            // are.
            Assert.Equal("****-****-****-3456", MaskedCreditCardNumber("1234-5678-9012-3456"));
            Assert.Equal("**** **** **** 3456", MaskedCreditCardNumber("1234 5678 9012 3456"));
            // A three-digit number comes back unmasked.
            Assert.Equal("123", MaskedCreditCardNumber("123"));
        }
    }
}
