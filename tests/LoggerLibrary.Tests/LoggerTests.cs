/*
 * Tests of Logger with uploads turned off. Each test builds loggers, logs, calls FlushToDisk and
 * reads the saved XML back through TestLog.Read to check entries, types, details and times. The
 * tests cover the level filter, duplicate compression, trace-only debug output, file names per
 * instance mode, the size limit, and reloading earlier files, including files left by ended
 * processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LoggerLibrary;
using SerializeDictionary;
using Xunit;

namespace LoggerLibrary.Tests
{
    /// <summary>
    /// Logging, the file on disk and the reload, with uploads turned off.
    /// </summary>
    public class LoggerTests
    {
        /// <summary>
        /// The process ID forms part of multi-instance file names, as in Flush-&lt;pid&gt;.Log.
        /// </summary>
        static readonly string pid = Process.GetCurrentProcess().Id.ToString();

        /// <summary>
        /// xUnit creates a new instance for each test, so the folder is set before any test builds
        /// a logger.
        /// </summary>
        public LoggerTests()
        {
            TestLog.UseOwnFolder();
        }

        [Fact]
        public void Constructors_TakeTheSettingsAndAnExplicitAllowUpload()
        {
            // Three constructor overloads, none given an upload flag, so each must take the values
            // of the settings defaults, such as the 1024 KB limit.
            Logger[] fromSettings = { new Logger("Settings"), new Logger("Settings", Guid.NewGuid(), true), new Logger("Settings", null, Guid.NewGuid()) };

            foreach (Logger logger in fromSettings)
            {
                Assert.Equal(Logger.LogType.Information, logger.LogLevel);
                Assert.True(logger.AllowUpload);
                Assert.True(logger.CompressDuplicates);
                Assert.Equal(1024, logger.LogSizeKB_Max);
            }
            // The named argument overrides the AllowUpload setting.
            Assert.False(new Logger("Settings", allowUpload: false).AllowUpload);
        }

        [Fact]
        public void Log_KeepsEveryFormUpToTheLevel()
        {
            Logger logger = new Logger("Levels", allowUpload: false);
            DateTime earlier = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Local);

            logger.LogError("error");
            logger.LogWarning("warning", "why");
            logger.LogInformation("information", "when", earlier);
            // At the Information level this call is not kept, which is why the expected list has
            // no "dropped".
            logger.LogVerbose("dropped");
            // The dictionary forms carry no description, so their entry reads back as null.
            logger.LogError(new SerializableDictionary<string, string> { { "Source", "now" } });
            logger.LogWarning(new SerializableDictionary<string, string> { { "Source", "then" } }, earlier);
#pragma warning disable 618
            // Warning 618 is the obsolete-member warning; setting the verbose field lets this
            // Verbose entry through.
            logger.verbose = true;
            logger.LogVerbose("verbose");
            logger.verbose = false;
#pragma warning restore 618
            // The expected list requires this entry to be kept even though verbose has been set
            // back to false.
            logger.LogVerbose("still verbose");
            logger.FlushToDisk();

            Logger.LogEntryList entries = TestLog.Read(logger, "Levels.Log");
            Assert.Equal(new[] { "error", "warning", "information", null, null, "verbose", "still verbose" }, entries.Select(e => e.entry));
            Assert.Equal(new[] { "Error", "Warning", "Information", "Error", "Warning", "Verbose", "Verbose" }, entries.Select(e => e.type.ToString()));
            // A null Details survives the file.
            Assert.True(entries[0].kvpParams.ContainsKey("Details"));
            Assert.Null(entries[0].details);
            Assert.Equal("why", entries[1].details);
            // A time passed in is kept as given, not replaced by the time of the call.
            Assert.Equal(earlier, entries[2].time);
            Assert.Equal("now", entries[3].kvpParams["Source"]);
            Assert.Equal(earlier, entries[4].time);
        }

        [Fact]
        public void CompressDuplicates_KeepsTheFirstSecondAndTwelfthOfTwelveRepeats()
        {
            Logger compressing = new Logger("Repeats", allowUpload: false);
            Logger keepingAll = new Logger("AllRepeats", allowUpload: false);
            keepingAll.CompressDuplicates = false;

            for (int i = 0; i < 12; i++)
            {
                compressing.LogWarning("disk full");
                keepingAll.LogWarning("disk full");
            }
            compressing.FlushToDisk();
            keepingAll.FlushToDisk();

            // Of twelve identical warnings only three remain: the first with null details, the
            // second counting 1 repeat and the last counting the other 11, since 12 minus the
            // first leaves 11; with compression off, all 12 are kept.
            Assert.Equal(new[] { null, "RepeatsIn60s: 1", "RepeatsIn60s: 11" }, TestLog.Read(compressing, "Repeats.Log").Select(e => e.details));
            Assert.Equal(12, TestLog.Read(keepingAll, "AllRepeats.Log").Count);
        }

        [Fact]
        public void LogDebug_WritesOnlyToTheTraceOutput()
        {
            Logger logger = new Logger("Debug", allowUpload: false);
            StringWriter output = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(output);
            // Trace.Listeners is global, so the listener is removed in finally and later tests are
            // unaffected.
            Trace.Listeners.Add(listener);
            try
            {
                logger.LogDebug("shown");
                // With ShowTraceOutput off, "hidden" must not reach the listener.
                logger.ShowTraceOutput = false;
                logger.LogDebug("hidden");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            logger.FlushToDisk();

            Assert.Contains("[Debug] - shown", output.ToString());
            Assert.DoesNotContain("hidden", output.ToString());
            // FlushToDisk must still create the file, which Read needs to find, but no debug entry
            // may be in it.
            Assert.Empty(TestLog.Read(logger, "Debug.Log"));
        }

        [Fact]
        public void FlushToDisk_WritesOneFileNamedForTheInstanceMode()
        {
            Logger single = new Logger("Flush", allowUpload: false);
            // The overload with two flags gives the multi-instance logger, whose file name adds
            // the process ID.
            Logger multi = new Logger("Flush", false, true);
            single.LogError("single");
            multi.LogError("multi");
            single.FlushToDisk();
            multi.FlushToDisk();

            Assert.Equal("single", TestLog.Read(single, "Flush.Log").Single().entry);
            Assert.Equal("multi", TestLog.Read(multi, "Flush-" + pid + ".Log").Single().entry);
        }

        [Fact]
        public void FlushToDisk_CutsTheOldestEntriesOnceTheFileExceedsTheLimit()
        {
            Logger logger = new Logger("Limit", allowUpload: false);
            logger.LogSizeKB_Max = 1;
            for (int i = 0; i < 40; i++)
            {
                logger.LogInformation("entry " + i);
            }
            logger.FlushToDisk();
            logger.FlushToDisk();

            Logger.LogEntryList entries = TestLog.Read(logger, "Limit.Log");
            Logger.LogEntry warning = entries.Last();
            Assert.Equal(Logger.LogType.Warning, warning.type);
            Assert.Equal("Number of log entries exceeded.", warning.entry);
            // The details report how many of the earliest entries were cut. For example, if 25
            // were removed, 40 - 25 = 15 entries remain before the warning, and the newest of them
            // is entry 39.
            Match removed = Regex.Match(warning.details, @"^Earliest (\d+) removed. Log_Max_Size_KB: 1$");
            Assert.True(removed.Success, warning.details);
            Assert.Equal(40 - int.Parse(removed.Groups[1].Value), entries.Count - 1);
            Assert.Equal("entry 39", entries[entries.Count - 2].entry);
        }

        [Fact]
        public void NewLogger_ReloadsTheEarlierFile()
        {
            Logger earlier = new Logger("Reload", allowUpload: false);
            earlier.LogError("earlier");
            // A control character, as in coloured console output, is saved as a character reference.
            earlier.LogWarning("red \u001b[31m");
            earlier.FlushToDisk();

            Logger later = new Logger("Reload", allowUpload: false);
            later.LogError("later");
            later.FlushToDisk();

            // TestLog.Read turns character checking off, so the escape character reads back
            // unchanged, after the first logger's entries and before the new one.
            Assert.Equal(new[] { "earlier", "red \u001b[31m", "later" }, TestLog.Read(later, "Reload.Log").Select(e => e.entry));
        }

        [Fact]
        public void NewMultiInstanceLogger_AdoptsOnlyTheFilesOfEndedProcesses()
        {
            // This file is written under the current process ID, then renamed to an ID no process
            // has, so the next logger meets it as the file of an ended process.
            Logger earlier = new Logger("Multi", false, true);
            earlier.LogError("ended");
            earlier.FlushToDisk();
            string running = TestLog.FindFile("Multi-" + pid + ".Log");
            // No process has such an ID, so these files stand for ended ones.
            string ended = Path.Combine(Path.GetDirectoryName(running), "Multi-99999999.Log");
            string unreadable = Path.Combine(Path.GetDirectoryName(running), "Multi-99999998.Log");
            File.Move(running, ended);
            // A file that does not parse as a log must also be removed rather than stop the new
            // logger.
            File.WriteAllText(unreadable, "not a log");
            earlier.LogError("running");
            earlier.FlushToDisk();

            Logger later = new Logger("Multi", false, true);
            later.FlushToDisk();

            Assert.False(File.Exists(ended));
            Assert.False(File.Exists(unreadable));
            // Only "ended" may remain: the new logger takes in and deletes both ended files, but
            // not the entry the running logger wrote under this process's name.
            Assert.Equal(new[] { "ended" }, TestLog.Read(later, "Multi-" + pid + ".Log").Select(e => e.entry));
        }
    }
}
