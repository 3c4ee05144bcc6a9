/*
 * Provides one lazily created logger that writes timestamped lines to an optional log file and
 * echoes every message to the console. The constructor reads the settings, trims an oversized log,
 * and opens the file for appending. If any of that fails, only console output remains.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace TeltaVio
{
    class Logger
    {
        private static Logger _logger;

        public static Logger instance {
            get
            {
                if (_logger == null)
                {
                    _logger = new Logger();
                }
                return _logger;
            }
        }
        private TextWriter writer;
        private Logger()
        {
            bool logToFile = ConfigurationManager.AppSettings.Get("Log To File").ToLower() == "true";
            string logPath = ConfigurationManager.AppSettings.Get("Log File");
            if (logToFile)
            {
                try
                {
                    if (File.Exists(logPath))
                    {
                        // 2097152 bytes is 2 MiB. Past that size the first half of the lines is
                        // dropped, so 1000 lines keep the last 500.
                        if (new FileInfo(logPath).Length > 2097152)
                        {
                            var logLines = File.ReadAllLines(logPath);
                            logLines = logLines.Skip(logLines.Count() / 2).ToArray();
                            File.WriteAllLines(logPath, logLines);
                        }
                    }
                    writer = File.AppendText(logPath);
                }
                catch (Exception e)
                {
                    // writer stays null here, so Log still works but writes only to the console.
                    Console.WriteLine($"Couldn't open log file: {e.ToString()}");
                }
            }
        }

        ~Logger()
        {
            if (writer != null)
                writer.Dispose();
        }
        public void Log(string message)
        {
            try
            {
                writer?.Write($"[{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()}] ");
                writer?.WriteLine(message);
                writer?.Flush();
            }
            catch (Exception e)
            {
                Console.WriteLine($"Couldn't log to file: {e.ToString()}");
            }
            // The console copy is written whether or not the file write succeeded, and it has no
            // timestamp prefix.
            Console.WriteLine(message);
        }
    }
}
