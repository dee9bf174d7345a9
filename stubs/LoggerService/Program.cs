/*
 * Stands in for the logging service, which cannot be had here. It hosts ILoggerService over
 * BasicHttpBinding, prints one line per entry it receives, and answers its own UTC clock shifted
 * by the given number of seconds, so it can stand for a server whose clock differs.
 * Usage: LoggerService.exe [address] [clock offset in seconds]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;
using System.Threading;
using LoggerLibrary.LoggerService;

namespace LoggerService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class StandInLoggerService : ILoggerService
    {
        TimeSpan clockOffset;

        public StandInLoggerService(TimeSpan clockOffset)
        {
            this.clockOffset = clockOffset;
        }

        public void AddLogEntry(Guid accountID, Guid? userID, DateTime time, string type, string applicationName, Dictionary<string, string> parameters)
        {
            // e.g. "2026-12-18T03:53:00.0000000Z Information LoggerExample {account} Description=started Details="
            string line = string.Format("{0} {1} {2} {3}", time.ToUniversalTime().ToString("o"), type, applicationName, accountID);
            foreach (KeyValuePair<string, string> kvp in parameters)
            {
                line += " " + kvp.Key + "=" + kvp.Value;
            }
            Console.WriteLine(line);
        }

        public DateTime GetServerTime()
        {
            return DateTime.UtcNow + this.clockOffset;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "http://localhost:8733/LoggerService";
            double offsetSeconds = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 0;

            ServiceHost host = new ServiceHost(new StandInLoggerService(TimeSpan.FromSeconds(offsetSeconds)), new Uri(address));
            host.AddServiceEndpoint(typeof(ILoggerService), new BasicHttpBinding(), "");
            host.Open();
            Console.WriteLine("Logging service stand-in listening at {0}, clock offset {1} s", address, offsetSeconds);

            // Runs until the process is stopped.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
