/*
 * Buffers log entries in memory, filters them by a severity threshold, drops rapid repeats, and
 * saves the buffer as one XML document on disk. The constructor first reloads earlier log files.
 * It then starts a timer whose callback runs a background worker that sends entries one at a time
 * to the logging service and rewrites the file as it goes. A separate thread started at
 * construction measures the offset between the local and server clocks, and the upload step
 * applies that offset to every timestamp. The logging calls, the upload loop and the disk writer
 * all share the in-memory list and serialize access by locking the Logger instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using LoggerLibrary.LoggerService;
using System.ComponentModel;
using System.Threading;
using System.ServiceModel;
using SerializeDictionary;


namespace LoggerLibrary
{
    public class Logger
    {
        #region constructors
        /// <summary>
        /// Easy constructor
        /// </summary>
        /// <param name="applicationName"></param>
        /// <param name="multiInstance"></param>
        public Logger(String applicationName, bool multiInstance = false)
            : this(applicationName, null, Properties.Settings.Default.DefaultAccountID, multiInstance)
        { }

        public Logger(String applicationName, bool? allowUpload, bool multiInstance = false) 
            : this(applicationName, allowUpload, Properties.Settings.Default.DefaultAccountID, multiInstance)
        { }

        public Logger(String applicationName, Guid accountID, bool multiInstance = false)
            : this(applicationName, null, accountID, multiInstance)
        { }

        #endregion

        /// <summary>
        /// Size threshold in kilobytes, checked against the file on disk (not the in-memory list)
        /// each time FlushToDisk runs.
        /// </summary>
        public int LogSizeKB_Max { get; set; }

        public Logger(string applicationName, bool? allowUpload, Guid accountID, bool multiInstance = false)
        {

            // Set first, because Trace reads it and Trace is called later in this constructor.
            this.ShowTraceOutput = (Properties.Settings.Default.ShowTraceWindow != 0);

            this.logEntryList = new LogEntryList();


            this.stopwatch = new Stopwatch();

            // Keyed by an entry's text without its timestamp, so identical messages share one
            // RateWindow.
            this.seenEntries = new Dictionary<string, RateWindow>();


            this._applicationName = applicationName;
            this._accountID = accountID;
            this._multiInstance = multiInstance;



            //set up default parameters
            this.LogSizeKB_Max = Properties.Settings.Default.LogSizeKB_Max;
            this.AllowUpload = (Properties.Settings.Default.AllowUpload != 0);
            this.CompressDuplicates = (Properties.Settings.Default.CompressDuplicates != 0);

            // An explicit allowUpload argument overrides the configured default; null leaves the
            // setting in force.
            if (allowUpload != null)
            {
                this.AllowUpload = (bool)allowUpload;
            }
            


            // Reloading happens before the timer starts, so entries recovered from earlier runs
            // are in the list when the first upload tick fires.
            loadLogFiles();

            periodicTimer = new System.Threading.Timer(new System.Threading.TimerCallback(flushLogs));
            // Due time and period are the same value, so the first flush comes one full period
            // after construction and then repeats at that interval.
            periodicTimer.Change(Properties.Settings.Default.LogFlushPeriodMilliseconds, Properties.Settings.Default.LogFlushPeriodMilliseconds);
            


            this.LogLevel = (LogType)Properties.Settings.Default.DefaultLogLevel;


            uploadWorker = new BackgroundWorker();


            uploadWorker.DoWork += new DoWorkEventHandler(uploadWorker_DoWork);
        
            
            Trace("Log folder: " + GetLogFolder());

            // Runs PingServer off the calling thread so the blocking service call does not delay
            // construction and ServerTimeDifference is usually known before the first upload.
            new Thread(new ThreadStart(pingServerThread)).Start();

        }



        private void uploadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument passed to RunWorkerAsync is not read here; every run does the full
            // upload and disk write.
            doUploadLogs();
        }

        /// <summary>
        /// Entries whose LogType number is greater than this are dropped in Log; for example, at
        /// Information (2) Verbose (3) calls are ignored.
        /// </summary>
        public LogType LogLevel { get; set; }

        /// <summary>
        /// Raises the minimum level to log in the log mechanism so that everything is logged.
        /// </summary>
        [Obsolete("Use LogLevel to set the logging threshold")]
        public bool verbose
        {
            get { return this.LogLevel >= LogType.Verbose; }
            // This setter only ever raises the level: assigning false does nothing and never
            // lowers LogLevel.
            set
            {
                if (this.LogLevel < LogType.Verbose)
                    this.LogLevel = LogType.Verbose;
            }
        }


        private void flushLogs(object c)
        {
            // Timer callbacks can run on overlapping thread-pool threads; the lock makes the
            // IsBusy check and the start one step, because RunWorkerAsync throws if the worker is
            // already running.
            lock (this.uploadWorker)
            {
                if (!this.uploadWorker.IsBusy)
                    this.uploadWorker.RunWorkerAsync(false);
            }
        }

        XmlSerializer loggerSerializer;
        /// <summary>
        /// Created on first use and cached, because building an XmlSerializer for a type is costly
        /// and the same instance serves both reading and writing.
        /// </summary>
        private XmlSerializer GetLoggerSerializer()
        {
            //wire up objects to serialize the log entries
            if (loggerSerializer == null)
            {
                loggerSerializer = new XmlSerializer(typeof(LogEntryList));
            }

            return loggerSerializer;
        }

        /// <summary>
        /// numRetries is the total number of write attempts, not extra ones: the do-while always
        /// writes once, so 0 and 1 both mean one attempt and 3 means up to three attempts with 100
        /// ms pauses between them.
        /// </summary>
        public void FlushToDisk(int numRetries = 0)
        {
            lock (this)
            {
                int attempt;

                try
                {
                    FileInfo baseLogFile = new FileInfo(GetLogFolder() + baseLogName);

                    if (baseLogFile.Exists)
                    {
                        // Ratio of the current file size to the limit, e.g. a 120 KB file with
                        // LogSizeKB_Max 100 gives 1.2; with a limit of 0 and a non-empty file the
                        // ratio is infinite and every entry is removed.
                        double logFileSizeRatio = (double)baseLogFile.Length / (double)(this.LogSizeKB_Max * 1024);

                        if (logFileSizeRatio >= 1.0)
                        {
                            // Keeps a fraction (5/6)/ratio of the entries. For 1000 entries at
                            // ratio 1.2 that is 1 - 0.694 = 0.306, so 305 are cut (the int cast
                            // drops the fraction).
                            int numberOfEntriesToTruncate = (int)((1.0 - (5.0 / 6.0) / logFileSizeRatio) * this.logEntryList.Count);

                            var numberOfEntriesLeft = this.logEntryList.Count - numberOfEntriesToTruncate;

                            // Continuing the example, 695 remain and 695 / 3 = 231 more are added,
                            // so 536 of the oldest entries go.
                            numberOfEntriesToTruncate += numberOfEntriesLeft / 3; //get another 1/3rd of remaining logs                       



                            // The list is in insertion order, so removing from index 0 drops the
                            // earliest entries.
                            this.logEntryList.RemoveRange(0, numberOfEntriesToTruncate);


                            // A warning is appended so the saved log records how many entries were
                            // dropped and under which limit.
                            LogEntry le = new LogEntry();
                            le.time = DateTime.Now;
                            le.type = LogType.Warning;
                            le.entry = "Number of log entries exceeded.";
                            le.details = string.Format("Earliest {0} removed. Log_Max_Size_KB: {1}", numberOfEntriesToTruncate, this.LogSizeKB_Max);
                            this.logEntryList.Add(le);
                        }
                    }
                }
                catch
                {

                }

                attempt = 0;
                do
                {
                    try
                    {
                        if (attempt > 0)
                            Thread.Sleep(100);

                        Directory.CreateDirectory(GetLogFolder());
                        // The whole list is written over the existing file each time, so the file
                        // always mirrors the current in-memory list, including entries already
                        // removed by uploads.
                        // Closed even when Serialize throws, so the next attempt can open the file.
                        using (TextWriter writer = new StreamWriter(GetLogFolder() + baseLogName))
                        {
                            GetLoggerSerializer().Serialize(writer, this.logEntryList);
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        Trace("Exception: Logger.FlushToDisk:\n" + ex.Message);
                        attempt++;
                    }
                } while (attempt < numRetries);

                // Reached only after every attempt failed; the entries stay in memory for the next
                // flush.
                Trace("Logger.FlushToDisk: log file not written.");
            }
        }

        private void loadLogFiles()
        {
            try
            {
                //capture all of the log files
                List<string> logList = new List<string>();

                // In multi-instance mode every process writes its own "<app>-<pid>.Log"; leftover
                // files from finished processes are collected here so their entries are adopted.
                if (this._multiInstance)
                {
                    //in multi-instance mode, only capture logs from instances that are no longer running

                    FileInfo[] fileList = new DirectoryInfo(GetLogFolder()).GetFiles(this._applicationName + "-*.Log");

                    for (int i = 0; i < fileList.Length; i++)
                    {
                        FileInfo f = fileList[i];

                        try
                        {
                            //try to extract process ID out of the filename..
                            string name = f.Name;
                            // The text between "<app>-" and ".Log" is the process ID, e.g. 1234 in
                            // "My-App-1234.Log"; if parsing fails, the catch below is empty and the
                            // file is still collected.
                            int pid = Int32.Parse(Path.GetFileNameWithoutExtension(name).Substring(this._applicationName.Length + 1));

                            //now see if that process is out there...

                            System.Diagnostics.Process process = System.Diagnostics.Process.GetProcesses().SingleOrDefault(c => c.Id == pid);

                            // A file is skipped only when its process is found and still running;
                            // a missing process or one that has exited lets the file be loaded.
                            if (process != null)
                            {
                                //skip the files of processes that are still running
                                if (!process.HasExited)
                                {
                                    continue;
                                }
                            }
                        }
                        catch (Exception ex)
                        {                            
                        }


                        logList.Add(f.FullName);
                    }
                    
                }
                else
                {

                    // Single-instance mode reads only "<app>.Log", the same file FlushToDisk later
                    // overwrites, so that file is kept rather than deleted.
                    if (File.Exists(GetLogFolder() + this._applicationName + ".Log"))
                        logList.Add(GetLogFolder() + this._applicationName + ".Log");
                }

                foreach (string file in logList)
                {
                    TextReader reader = new StreamReader(file);
              
                    try
                    {
                        // Entries from every file are appended in file order to the shared list,
                        // so they are uploaded and saved by this instance from now on.
                        // FlushToDisk saves control characters as character references, which the
                        // reader accepts only without character checking.
                        LogEntryList fileList = (LogEntryList)GetLoggerSerializer().Deserialize(XmlReader.Create(reader, new XmlReaderSettings { CheckCharacters = false }));
                        logEntryList.AddRange(fileList);
                        reader.Close();

                        if (this._multiInstance)
                        {                                                        
                            //delete the file so we don't upload it next time...
                            File.Delete(file);                            
                        }

                    }
                    catch (Exception serializeException)
                    {
                        // A file that cannot be read as a LogEntryList is closed and deleted, so
                        // it is not retried on every start.
                        reader.Close();

                        File.Delete(file);
                    }

                }
            }
            catch
            { }

            
        }

        private void doUploadLogs()
        {
            // Without a network connection, or with uploads disabled, the method only saves the
            // list to disk.
            if (SystemInformation.Network)
            {
                if (this.AllowUpload)
                {
                    LoggerService.ILoggerService client = getClient();
                    try
                    {
                        // For this one application name, entries whose "Source" parameter contains
                        // "Logger" are removed and the file rewritten before uploading.
                        if (string.Equals(this._applicationName, "LoggerTest"))
                        {
                            lock (this)
                            {
                                this.logEntryList.RemoveAll(c => c.kvpParams.ContainsKey("Source") ? c.kvpParams["Source"].Contains("Logger") : false);
                            }
                            FlushToDisk(3);
                        }

                        int uploaded = 0;
                        while (this.logEntryList.Count > 0)
                        {
                            // The lock is held for one entry at a time, so logging calls on other
                            // threads can add entries between sends.
                            lock (this)
                            {
                                LogEntry le = this.logEntryList[0];
                                // The entry is removed only after the service call returns, so an
                                // entry whose send throws stays at the front of the list for the
                                // next run.
                                client.AddLogEntry(this._accountID, null, adjustForServerTimeDelta(le.time), le.type.ToString(), this._applicationName, le.dictionaryParams);
                                this.logEntryList.Remove(le);
                            }

                            Thread.Sleep(TimeSpan.FromMilliseconds(100));

                            // Writing to disk every 10 sends keeps the file close to what is left;
                            // entries sent since the last write would still be in the file if the
                            // process stopped.
                            if (++uploaded % 10 == 0)
                                FlushToDisk(3);
                        }
                        ((ICommunicationObject)client).Close();
                    }
                    catch (Exception ex)
                    {
                        ((ICommunicationObject)client).Abort();
                        // Any failure ends the loop for this run; the remaining entries are kept
                        // and the next timer tick starts again.
                        Trace("Exception: Logger.doUploadLogs:\n" + ex.Message);
                    }
                }
            }

            // Always runs, even after a failed upload, so the file matches what remains in memory.
            FlushToDisk(3);
        }



        /// <summary>
        /// server->local time implies localtime = servertime - this offset
        /// .. or servertime = localtime + this offset.
        /// to examine from time X on the server, translate into localtime
        /// and request data from that timestamp. (multiple local timestamps may be
        /// covered by this- in which case results will need to be consolidated
        /// to prevent duplicates)
        /// </summary>
        public TimeSpan? ServerTimeDifference;

        /// <summary>
        /// Local clock reading taken at the last successful ping; paired with the stopwatch to
        /// notice jumps in the local clock.
        /// </summary>
        private DateTime? lastPing;

        /// <summary>
        /// Example: a difference of +4.1 s moves a local 09:59:00 entry to 09:59:04.1, which is
        /// then converted to UTC.
        /// </summary>
        private DateTime adjustForServerTimeDelta(DateTime localtime)
        {

            // Called for every uploaded entry, but PingServer returns at once unless the clock
            // looks like it jumped or no ping has succeeded yet.
            PingServer();
            DateTime dt = localtime + (System.TimeSpan)ServerTimeDifference;
            return dt.ToUniversalTime();

        }


        private LoggerService.ILoggerService getClient()
        {
            return new LoggerServiceClient();
        }

        private void PingServer()
        {
            ILoggerService client = null;
            try
            {
                if (this.lastPing != null)
                {
                    // lastPing plus the stopwatch time is where the local clock should be now; a
                    // gap of more than 300 seconds means it was changed, so the offset is measured
                    // again.
                    TimeSpan drift = ((DateTime)this.lastPing + this.stopwatch.Elapsed) - DateTime.Now;
                    if (Math.Abs(drift.TotalSeconds) <= 300)
                    {
                        return; //the local clock has not jumped since the last ping.
                    }
                }


                Stopwatch RTTWatch = new Stopwatch();
                client = getClient();
                RTTWatch.Start();
                System.DateTime t = client.GetServerTime();
                RTTWatch.Stop();
                //assume latency on the server->local side is the same as the local->server side..
                System.DateTime servertime = t.Add(TimeSpan.FromMilliseconds(RTTWatch.ElapsedMilliseconds / 2));
                System.DateTime localtime = DateTime.UtcNow;
                ((ICommunicationObject)client).Close();

                // The network call is made outside the lock; only the update of the shared offset
                // and ping state is locked.
                lock (this)
                {
                    this.ServerTimeDifference = servertime - localtime;

                    this.lastPing = DateTime.Now;

                    // Restarting the stopwatch here makes the drift check above measure time since
                    // this ping.
                    this.stopwatch.Reset();
                    this.stopwatch.Start();


                    Trace(string.Format("PingServer(), server time difference: {0}", this.ServerTimeDifference));
                }

            }
            catch (Exception e)
            {
                if (client != null)
                    ((ICommunicationObject)client).Abort();
                // After a failure lastPing and ServerTimeDifference keep their earlier values, so
                // the next call tries the server again.
                Trace(string.Format("Exception: Logger.PingServer:\n{0}", e.ToString()));
            }
        }



        public bool CompressDuplicates { get; set; }

        /// <summary>
        /// A struct that only holds a List reference: copies taken out of seenEntries share the
        /// same list, so adding a timestamp to a copy updates the stored window.
        /// </summary>
        struct RateWindow
        {
            public List<DateTime> Timestamps;
        }



        /// <summary>
        /// Entries more verbose than LogLevel are dropped before locking. Every accepted call is
        /// traced, including repeats that are later suppressed. Under CompressDuplicates only some
        /// repeats reach the list.
        /// </summary>
        protected virtual void Log(LogType type, SerializableDictionary<String, String> values, DateTime logTime)
        {
            if (type > this.LogLevel)
                return;

            lock (this)
            {

                
                //add entry to our list

                LogEntry le = new LogEntry();
                le.time = logTime;

                le.type = type;
                // The kvpParams setter copies the keys into the entry's own dictionary, so the
                // details prefix added below does not change the caller's dictionary.
                le.kvpParams = values;

                Trace(le.ToString(false));

                //check for previous instances of this entry to condense the logs...
                String logHash = le.ToString(true); //nodate=true

                bool logIt;                    

                
                // Every sighting is recorded, even when compression is off, and the timestamps use
                // the current time rather than logTime.
                if (this.seenEntries.ContainsKey(logHash))
                {
                    //this message has been seen...
                    RateWindow entry = this.seenEntries[logHash];


                    //add this one...
                    entry.Timestamps.Add(DateTime.Now);
                }
                else
                {

                    RateWindow entry = new RateWindow();

                    entry.Timestamps = new List<DateTime>();
                    entry.Timestamps.Add(DateTime.Now);
                    this.seenEntries.Add(logHash, entry);
                }



                logIt = true;
                //see if it's time to log its occurrance...
                if (this.CompressDuplicates)
                {
                    DateTime now = DateTime.Now;

                    //now see if we should record
                    RateWindow entry = this.seenEntries[logHash];

                   
                    //count the sightings in the last 60 secs
                    int recentSightings = entry.Timestamps.FindAll(c => (now - c) < TimeSpan.FromSeconds(60)).Count;

                    if (recentSightings > 1) //this message has been seen within the last 60 secs
                    {
                        // Timestamps.Count is every sighting ever recorded, not only recent ones.
                        // Entries are kept on the 2nd, 12th, 22nd and later sightings, e.g. the
                        // 12th gives (12 - 2) % 10 = 0 and records "RepeatsIn60s: 11"; the 3rd
                        // through 11th are dropped.
                        if ((entry.Timestamps.Count - 2) % 10 == 0) //...every 10 times starting at the 2nd time...
                        {
                            if (le.details == null)
                            {
                                le.details = string.Format("RepeatsIn60s: {0}", entry.Timestamps.Count - 1);
                            }
                            else
                                le.details = string.Format("RepeatsIn60s: {0} {1}", entry.Timestamps.Count - 1, le.details);
                        }
                        else
                        {
                            logIt = false; //...else within the compression period, the logging isn't needed.
                        }
                    }
                }




                if (logIt)
                {
                    this.logEntryList.Add(le);
                }

            }
        }

        /// <summary>
        /// Both keys are always added, even with null details, so every entry built here has a
        /// "Details" key and the repeat check sees the same key set.
        /// </summary>
        private void Log(LogType type, string entry, string details, DateTime logTime)
        {
            SerializableDictionary<string, string> values = new SerializableDictionary<string, string>();
            values.Add("Description", entry);
            values.Add("Details", details);
            Log(type, values, logTime);
        }

        public void LogError(string entry)
        {
            Log(LogType.Error, entry, null, DateTime.Now);
        }

        public void LogWarning(string entry)
        {
            Log(LogType.Warning, entry, null, DateTime.Now);
        }

        public void LogInformation(string entry)
        {
            Log(LogType.Information, entry, null, DateTime.Now);
        }

        public void LogVerbose(string entry)
        {
            Log(LogType.Verbose, entry, null, DateTime.Now);
        }

        /// <summary>
        /// Debug logging call- only writes to the trace output.
        /// </summary>
        /// <param name="entry"></param>
        public void LogDebug(string entry)
        {
            // Sent only to the trace output, whatever LogLevel is; nothing is stored or uploaded.
            Trace(entry);
        }


        /// <summary>
        /// Records an event into the log...
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="details"></param>
        public void LogError(string entry, string details)
        {
            Log(LogType.Error, entry, details, DateTime.Now);
        }

        public void LogWarning(string entry, string details)
        {
            Log(LogType.Warning, entry, details, DateTime.Now);
        }

        public void LogInformation(string entry, string details)
        {
            Log(LogType.Information, entry, details, DateTime.Now);
        }

        public void LogVerbose(string entry, string details)
        {
            Log(LogType.Verbose, entry, details, DateTime.Now);
        }





        public void LogError(string entry, string details, DateTime timestamp)
        {
            Log(LogType.Error, entry, details, timestamp);
        }

        public void LogWarning(string entry, string details, DateTime timestamp)
        {
            Log(LogType.Warning, entry, details, timestamp);
        }

        public void LogInformation(string entry, string details, DateTime timestamp)
        {
            Log(LogType.Information, entry, details, timestamp);
        }

        public void LogVerbose(string entry, string details, DateTime timestamp)
        {
            Log(LogType.Verbose, entry, details, timestamp);
        }



        public void LogError(SerializableDictionary<string, string> KVPParams, DateTime timestamp)
        {
            Log(LogType.Error, KVPParams, timestamp);
        }

        public void LogWarning(SerializableDictionary<string, string> KVPParams, DateTime timestamp)
        {
            Log(LogType.Warning, KVPParams, timestamp);
        }

        public void LogInformation(SerializableDictionary<string, string> KVPParams, DateTime timestamp)
        {
            Log(LogType.Information, KVPParams, timestamp);
        }

        public void LogVerbose(SerializableDictionary<string, string> KVPParams, DateTime timestamp)
        {
            Log(LogType.Verbose, KVPParams, timestamp);
        }

        public void LogError(SerializableDictionary<string, string> KVPParams)
        {
            Log(LogType.Error, KVPParams, DateTime.Now);
        }

        public void LogWarning(SerializableDictionary<string, string> KVPParams)
        {
            Log(LogType.Warning, KVPParams, DateTime.Now);
        }

        public void LogInformation(SerializableDictionary<string, string> KVPParams)
        {
            Log(LogType.Information, KVPParams, DateTime.Now);
        }

        public void LogVerbose(SerializableDictionary<string, string> KVPParams)
        {
            Log(LogType.Verbose, KVPParams, DateTime.Now);
        }



        private void Trace(string str)
        {
            try
            {

                // Debug.WriteLine only takes effect when the code is compiled with DEBUG defined,
                // so this flag alone does not guarantee output.
                if (ShowTraceOutput)
                {
                    // Produces lines such as "{time} [MyApp] - message".
                    Debug.WriteLine("{" + DateTime.Now.ToString() + "} [" + this._applicationName + "] - " + str);
                }
            }
            catch
            {
            }
        }



        private void pingServerThread()
        {
            PingServer();
        }



        /// <summary>
        /// The serializable log list
        /// </summary>
        [XmlRoot("Logs")]
        public class LogEntryList : List<LogEntry>
        {

        }

        /// <summary>
        /// The log entry itself
        /// </summary>
        public class LogEntry 
        {
        

            DateTime _time;
            public DateTime time
            {
                get 
                {
                    return _time;
                }
                set
                {
                    _time = value;
                }
            }

            LogType _type;
            public LogType type
            {
                get
                {
                    return _type;
                }
                set
                {
                    _type = value;
                }
            }




            /// <summary>
            /// Reads and writes the "Description" key of kvpParams; both setter branches assign by
            /// indexer, which adds the key or overwrites it.
            /// </summary>
            public string entry
            {
                get
                {
                    if (kvpParams.ContainsKey("Description"))
                    {
                        return kvpParams["Description"];
                    }
                    else
                        return null;
                }
                set
                {
                    if (kvpParams.ContainsKey("Description"))
                    {
                        kvpParams["Description"] = value;
                    }
                    else
                    {
                        kvpParams["Description"] = value;
                    }
                }
            }

            /// <summary>
            /// Same pattern as entry, for the "Details" key; Log uses it to add the repeat count.
            /// </summary>
            public string details
            {
                get
                {
                    if (kvpParams.ContainsKey("Details"))
                    {
                        return kvpParams["Details"];
                    }
                    else
                        return null;
                }
                set
                {
                    if (kvpParams.ContainsKey("Details"))
                    {
                        kvpParams["Details"] = value;
                    }
                    else
                    {
                        kvpParams["Details"] = value;
                    }
                }
            }






            SerializableDictionary<string, string> _kvpParams = new SerializableDictionary<string, string>();
            public SerializableDictionary<string, string> kvpParams
            {
                get
                {
                    return _kvpParams;
                }
                // Merges rather than replaces: keys from the new dictionary are added or
                // overwritten, and keys already present but absent from the new value remain.
                set
                {
                    foreach (var key in value.Keys)
                    {
                        if (kvpParams.ContainsKey(key))
                        {
                            kvpParams[key] = value[key];
                        }
                        else
                        {
                            kvpParams[key] = value[key];
                        }
                    }
                }
            }

            /// <summary>
            /// Copies the parameters into a plain Dictionary for the service call; XmlIgnore keeps
            /// this copy out of the saved file.
            /// </summary>
            [XmlIgnore]
            public Dictionary<string, string> dictionaryParams
            {
                get
                {
                    Dictionary<string, string> output = new Dictionary<string, string>();

                    foreach (KeyValuePair<string, string> kvp in this.kvpParams)
                    {
                        output[kvp.Key] = kvp.Value;
                    }

                    return output;
                }
            }

            /// <summary>
            /// With noDate true the result depends only on type and parameters, e.g. "Type: Error
            /// Parameters: Description: disk full, Details: ", which is why Log uses it as the
            /// duplicate key.
            /// </summary>
            public string ToString(bool noDate)
            {
                string logEntry = string.Empty;

                if (!noDate)
                {
                    logEntry += string.Format("Timestamp: {0} ", this.time);

                }

                logEntry += string.Format("Type: {0} ", this.type);


                var parameters = this.kvpParams.Select(c => (c.Key + ": " + c.Value)).ToArray();

                logEntry += string.Format("Parameters: {0} ", string.Join(", ", parameters));

                return logEntry;

            }

            public override string ToString()
            {
                return ToString(false);
            }

        }

        /// <summary>
        /// Lower numbers are more severe; Log compares these values against LogLevel.
        /// </summary>
        public enum LogType : int
        {
            Error = 0,
            Warning = 1,
            Information = 2,
            Verbose = 3,
        }



        /// <summary>
        /// The serializable list of items that have been traced out;
        /// </summary>
        LogEntryList logEntryList;



        public bool ShowTraceOutput;



        Guid _accountID;
        bool _multiInstance; //if true, the process ID is added to the log file name.



        /// <summary>
        /// Whether or not to upload logs.
        /// </summary>
        public bool AllowUpload { get; set; }



        /// <summary>
        /// Kept in a field so the timer stays referenced for the lifetime of the Logger.
        /// </summary>
        System.Threading.Timer periodicTimer;

        BackgroundWorker uploadWorker;

        private string _applicationName;



        #region Logger Helper Members



        /// <summary>
        /// Measures time since the last successful ping; PingServer compares it with the clock to
        /// detect jumps.
        /// </summary>
        Stopwatch stopwatch;



        /// <summary>
        /// Example: "MyApp-4321.Log" in multi-instance mode and "MyApp.Log" otherwise; the pattern
        /// must match what loadLogFiles searches for and parses.
        /// </summary>
        string baseLogName
        {
            get
            {
                if (this._multiInstance)
                {
                    return this._applicationName + "-" + Process.GetCurrentProcess().Id + ".Log";
                }
                else
                    return this._applicationName + ".Log";
            }
        }



        private string GetLogFolder()
        {
            // Application.CompanyName comes from the assembly's company attribute, so applications
            // from the same company share this folder and are told apart by file name; the
            // trailing backslash lets callers append a file name directly.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + string.Format(@"\{0}\Logs\", Application.CompanyName);
        }



        /// <summary>
        /// prevent massive amounts of duplicated event logging by holding on to a log has we bump into it "recently"
        /// </summary>
        Dictionary<String, RateWindow> seenEntries;



        #endregion
    }
}
