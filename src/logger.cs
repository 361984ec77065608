/*
 * Static logger that stamps each message with the local time and sends it to every registered
 * callback and every registered file. Messages above the current level are dropped. Initialize
 * adds console output, makes sure the logs directory exists and sets the level. Files are only
 * written after AddLogFile registers them. Each LogX method adds a fixed-width tag and passes its
 * level to the shared filter in Log.
 */
using System;
using System.IO;
using System.Collections.Generic;


namespace LFS_Layout_Streamer
{
    internal static class Logger
    {
        public enum LogLevel
        {
            /// <summary>
            /// Order matters, because Log drops any level that compares greater than the current
            /// one: FATAL always passes and TRACE only passes at TRACE.
            /// </summary>
            FATAL, ERROR, WARN, INFO, DEBUG, TRACE
        }
        private static LogLevel logLevel = LogLevel.INFO;
        /// <summary>
        /// Every callback here is called for every message that passes the filter.
        /// </summary>
        private static List<Action<DateTime, string>> logCallbacks = new List<Action<DateTime, string>>();
        private static List<string> logFiles = new List<string>();


        public static void Initialize(string logsDir, LogLevel newLogLevel = LogLevel.INFO)
        {
            EnableConsoleOutput();

            // Create the logs directory if it doesn't exist
            if (!Directory.Exists(logsDir))
            {
                try
                {
                    Directory.CreateDirectory(logsDir);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error creating directory: " + ex.Message);
                }
            }
            SetLogLevel(newLogLevel);
        }

        public static void EnableConsoleOutput()
        {
            AddLogCallback((timestamp, message) =>
            {
                Console.WriteLine(timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": " + message);
            });
        }

        public static void AddLogCallback(Action<DateTime, string> callback)
        {
            logCallbacks.Add(callback);
        }

        public static void AddLogFile(string filePath)
        {
            logFiles.Add(filePath);
        }

        private static void Log(LogLevel level, string message)
        {
            // For example, with INFO set, DEBUG and TRACE return here while WARN passes.
            if (level > logLevel)
                return;

            // One timestamp per message, so every callback and every file shows the same time.
            var timestamp = DateTime.Now;

            foreach (var callback in logCallbacks)
            {
                callback(timestamp, message);
            }

            foreach (var filePath in logFiles)
            {
                LogToFile(filePath, timestamp, message);
            }
        }

        private static void LogToFile(string filePath, DateTime timestamp, string message)
        {
            try
            {
                // The file is opened, appended to and closed for each message, so nothing stays
                // open between calls.
                using (StreamWriter writer = File.AppendText(filePath))
                {
                    writer.WriteLine(timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": " + message);
                }
            }
            catch (IOException e)
            {
                // Told on the console alone: logging it to the same failing file would recurse.
                Console.WriteLine("Error writing to file " + filePath + ": " + e.Message);
            }
        }

        public static void SetLogLevel(LogLevel newLogLevel)
        {
            logLevel = newLogLevel;
        }

        public static void LogFatal(string message)
        {
            // The tags are padded to one width so messages line up after the prefix.
            Log(LogLevel.FATAL, "FATAL:   " + message);
        }

        public static void LogError(string message)
        {
            Log(LogLevel.ERROR, "ERROR:   " + message);
        }

        public static void LogWarning(string message)
        {
            Log(LogLevel.WARN, "WARNING: " + message);
        }

        public static void LogInfo(string message)
        {
            Log(LogLevel.INFO, "INFO:    " + message);
        }

        public static void LogDebug(string message)
        {
            Log(LogLevel.DEBUG, "DEBUG:   " + message);
        }

        public static void LogTrace(string message)
        {
            Log(LogLevel.TRACE, "TRACE:   " + message);
        }
    }
}
