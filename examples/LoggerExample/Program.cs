using System;
using LoggerLibrary;

namespace LoggerExample
{
    /// <summary>
    /// Logs each command-line argument, saves the log, then waits for Enter while the logger
    /// saves and uploads in the background.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Logger logger = new Logger("LoggerExample");

            foreach (string arg in args)
            {
                logger.LogInformation(arg);
            }
            logger.FlushToDisk();

            Console.WriteLine("Logged {0} entries. Press Enter to exit.", args.Length);
            Console.ReadLine();
        }
    }
}
