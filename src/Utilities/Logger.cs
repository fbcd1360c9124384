using System;
using System.IO;

namespace TiaTool.Utilities
{
    /// <summary>
    /// Provides logging functionality with both console and file output
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Fixed once per process, so a run that passes midnight keeps writing to the file for the
        /// day it started.
        /// </summary>
        private static readonly string LogFilePath;

        /// <summary>
        /// Runs on the first Logger call; if the directory cannot be created, the type initializer
        /// fails and every later Logger call throws.
        /// </summary>
        static Logger()
        {
            // Initialize log file path in AppData for better permissions
            LogFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TiaOpennessExample",
                "logs", // Subfolder for logs
                $"log_{DateTime.Now:yyyyMMdd}.txt");

            // Ensure the directory structure exists
            string logDirectory = Path.GetDirectoryName(LogFilePath);
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }
        }

        /// <summary>
        /// Logs an informational message to both console and log file
        /// </summary>
        /// <param name="message">Message to log</param>
        public static void Info(string message)
        {
            // The file write comes first; a failure there is reported on the console and does not
            // stop the console line.
            Log("INFO", message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Logs an error message to both console and log file
        /// </summary>
        /// <param name="message">Error message to log</param>
        public static void Error(string message)
        {
            Log("ERROR", message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Logs a warning message to both console and log file
        /// </summary>
        /// <param name="message">Warning message to log</param>
        public static void Warning(string message)
        {
            Log("WARNING", message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Prints a message wrapped in separator lines for better visibility
        /// </summary>
        /// <param name="message">Message to print</param>
        public static void SeparatedMessage(string message)
        {
            Console.WriteLine(AppConfig.ConsoleSeparator);
            // Goes through Info, so the wrapped message also reaches the log file, while the
            // separator lines appear only on the console.
            Info(message);
            Console.WriteLine(AppConfig.ConsoleSeparator);
        }

        /// <summary>
        /// Internal logging implementation that writes to log file
        /// </summary>
        /// <param name="level">Log level (INFO, ERROR, WARNING)</param>
        /// <param name="message">Message to log</param>
        private static void Log(string level, string message)
        {
            try
            {
                string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
                // Opens and closes the file on every entry. This keeps nothing locked between
                // calls but gives no synchronization across threads.
                File.AppendAllText(LogFilePath, $"{logEntry}{Environment.NewLine}");
            }
            catch (Exception ex)
            {
                // If we can't write to the log file, at least show the error in console
                Console.WriteLine($"Failed to write to log file: {ex.Message}");
            }
        }
    }
}
