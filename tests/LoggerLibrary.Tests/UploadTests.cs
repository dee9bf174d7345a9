/*
 * Tests Logger's uploads against RecordingService, hosted over BasicHttpBinding on loopback, and
 * wait through TestLog.WaitUntil for the expected calls to arrive. The service keeps each received
 * call in a locked list and reports its own clock shifted by ClockOffset, which lets a test check
 * how the logger corrects times. Each test opens the host in a using block, so the host is closed
 * when the test ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using LoggerLibrary;
using LoggerLibrary.LoggerService;
using SerializeDictionary;
using Xunit;

namespace LoggerLibrary.Tests
{
    /// <summary>
    /// Uploads through the LoggerService client to a service hosted here on loopback, at the
    /// address of App.config. Each waits on the default flush period of 10 s.
    /// </summary>
    public class UploadTests
    {
        /// <summary>
        /// One recorded AddLogEntry call; the user ID is not kept.
        /// </summary>
        public class Received
        {
            public Guid AccountID;
            public DateTime Time;
            public string Type;
            public string ApplicationName;
            public Dictionary<string, string> Parameters;
        }

        /// <summary>
        /// Records what it receives, and answers its clock shifted by ClockOffset.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        public class RecordingService : ILoggerService
        {
            public TimeSpan ClockOffset;
            /// <summary>
            /// ConcurrencyMode.Multiple lets WCF calls run at once on several threads, so every
            /// access to this list takes its lock.
            /// </summary>
            List<Received> received = new List<Received>();

            public void AddLogEntry(Guid accountID, Guid? userID, DateTime time, string type, string applicationName, Dictionary<string, string> parameters)
            {
                lock (this.received)
                {
                    this.received.Add(new Received { AccountID = accountID, Time = time, Type = type, ApplicationName = applicationName, Parameters = parameters });
                }
            }

            public DateTime GetServerTime()
            {
                return DateTime.UtcNow + this.ClockOffset;
            }

            /// <summary>
            /// Returns a filtered copy, so callers can go through it without the lock while more
            /// calls arrive.
            /// </summary>
            public List<Received> From(string applicationName)
            {
                lock (this.received)
                {
                    return this.received.Where(r => r.ApplicationName == applicationName).ToList();
                }
            }

            /// <summary>
            /// Hosts this one instance; the caller disposes the returned host to close it and free
            /// the address.
            /// </summary>
            public ServiceHost Open()
            {
                ServiceHost host = new ServiceHost(this, new Uri("http://localhost:8734/LoggerService"));
                host.AddServiceEndpoint(typeof(ILoggerService), new BasicHttpBinding(), "");
                host.Open();
                return host;
            }

            /// <summary>
            /// Returns whatever has arrived once the wait ends, so a slow or failed upload fails
            /// the test's assertions instead of hanging it.
            /// </summary>
            public List<Received> WaitFor(string applicationName, int count)
            {
                TestLog.WaitUntil(() => this.From(applicationName).Count >= count);
                return this.From(applicationName);
            }
        }

        /// <summary>
        /// xUnit builds a new instance per test, so recorded calls and ClockOffset never carry over
        /// between tests.
        /// </summary>
        RecordingService service = new RecordingService();

        public UploadTests()
        {
            TestLog.UseOwnFolder();
        }

        [Fact]
        public void Upload_SendsEachEntryAndRewritesTheFileWithWhatIsLeft()
        {
            using (this.service.Open())
            {
                Guid account = Guid.NewGuid();
                // No upload flag is given, so the settings default applies, and the first test
                // expects that default to allow uploads.
                Logger logger = new Logger("Upload", account);
                logger.LogError("first");
                logger.LogWarning(new SerializableDictionary<string, string> { { "Source", "Example" } });
                logger.FlushToDisk();

                List<Received> received = this.service.WaitFor("Upload", 2);
                Assert.All(received, r => Assert.Equal(account, r.AccountID));
                Assert.Equal(new[] { "Error", "Warning" }, received.Select(r => r.Type));
                // A text entry arrives with its text under the Description key, while a dictionary
                // entry keeps its own keys.
                Assert.Equal("first", received[0].Parameters["Description"]);
                Assert.Equal("Example", received[1].Parameters["Source"]);
                // After both entries are sent the file is rewritten with what is left, which here
                // is nothing.
                TestLog.WaitUntil(() => TestLog.Read(logger, "Upload.Log").Count == 0);
                Assert.Empty(TestLog.Read(logger, "Upload.Log"));
            }
        }

        [Fact]
        public void Upload_KeepsEntriesWhileNotAllowedOrUnreachable()
        {
            Logger notAllowed = new Logger("NotAllowed", allowUpload: false);
            Logger unreachable = new Logger("Unreachable", allowUpload: true);
            notAllowed.LogError("kept");
            unreachable.LogError("sent later");

            // The file appears at the first tick, which could not reach the service.
            TestLog.WaitUntil(() => TestLog.FindFile("Unreachable.Log") != null);
            Assert.Equal("sent later", TestLog.Read(unreachable, "Unreachable.Log").Single().entry);

            // Only now can the unreachable logger's kept entry be delivered, on a later tick; the
            // logger not allowed to upload must send nothing and keep its entry on disk.
            using (this.service.Open())
            {
                Assert.Equal("sent later", this.service.WaitFor("Unreachable", 1).Single().Parameters["Description"]);
                Assert.Empty(this.service.From("NotAllowed"));
                Assert.Equal("kept", TestLog.Read(notAllowed, "NotAllowed.Log").Single().entry);
            }
        }

        [Fact]
        public void Upload_DropsLoggerSourcesForLoggerTest()
        {
            using (this.service.Open())
            {
                // For the application name LoggerTest, an entry whose Source is LoggerLibrary must
                // not be uploaded.
                Logger logger = new Logger("LoggerTest", allowUpload: true);
                logger.LogInformation(new SerializableDictionary<string, string> { { "Source", "LoggerLibrary" } });
                logger.LogInformation(new SerializableDictionary<string, string> { { "Source", "Example" } });

                // Entries go in order, so the first would have come before the second.
                Assert.Equal("Example", this.service.WaitFor("LoggerTest", 1).Single().Parameters["Source"]);
            }
        }

        [Fact]
        public void Upload_CorrectsTimesByTheServerClockOffset()
        {
            // The service clock runs 30 s ahead. The logger must measure this as
            // ServerTimeDifference and shift the time it sends, so an entry logged 5 minutes ago
            // arrives as 5 minutes ago plus 30 s; the 29 to 31 s ranges allow for call delays.
            this.service.ClockOffset = TimeSpan.FromSeconds(30);
            using (this.service.Open())
            {
                Logger logger = new Logger("Clock", allowUpload: true);
                DateTime logged = DateTime.Now.AddMinutes(-5);
                logger.LogError("late", null, logged);

                Received received = this.service.WaitFor("Clock", 1).Single();
                Assert.InRange(logger.ServerTimeDifference.Value.TotalSeconds, 29, 31);
                Assert.InRange((received.Time.ToUniversalTime() - logged.ToUniversalTime()).TotalSeconds, 29, 31);
            }
        }
    }
}
