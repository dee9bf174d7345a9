using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using LoggerLibrary;
using Xunit;

// The tests share one log folder and one service address, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoggerLibrary.Tests
{
    /// <summary>
    /// Gives the tests their own log folder and reads back the files the loggers write there.
    /// </summary>
    static class TestLog
    {
        static readonly string root = Path.Combine(Path.GetTempPath(), "LoggerLibrary.Tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Under Mono, LocalApplicationData follows XDG_DATA_HOME; call before creating a logger.
        /// </summary>
        public static void UseOwnFolder()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        }

        public static string FindFile(string fileName)
        {
            return Directory.GetFiles(root, fileName, SearchOption.AllDirectories).SingleOrDefault();
        }

        /// <summary>
        /// Reads a logger's file under the logger's own lock, so no write of its is half done.
        /// </summary>
        public static Logger.LogEntryList Read(Logger logger, string fileName)
        {
            lock (logger)
            {
                using (StreamReader reader = new StreamReader(FindFile(fileName)))
                {
                    return (Logger.LogEntryList)new XmlSerializer(typeof(Logger.LogEntryList)).Deserialize(XmlReader.Create(reader, new XmlReaderSettings { CheckCharacters = false }));
                }
            }
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Two flush periods of the default 10 s, and some room.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(25))
            {
                Thread.Sleep(100);
            }
        }
    }
}
