/*
 * Sends log messages through one shared instance, reached via the static Log property, to two
 * outputs: the browser console of an attached WebView2 and a text file in the LogPath folder. Each
 * public call funnels into log, which drops messages below Level, formats the text, optionally
 * sends it to the web view, then writes to the file. A null Web or LogPath turns that output off.
 * Before appending, the file output renames the log to a numbered name once it reaches the size
 * limit.
 */
using System.IO;
using System;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Controls;

namespace Obvaro.Desktop.Companion.Utils
{
    public class Logger
    {
        public WebView2? Web { get; set; }
        public LogLevel Level { get; set; } = LogLevel.Info;
        public string? LogPath { get; set; }

        private const long MaxLogFileSize = 1 * 1024 * 1024; // 1MB max log file size
        private const string LogFileName = "New Obvaro";
        private const string LogFileExtension = ".log";

        private Logger() { }

        private void logToWebView(LogLevel level, string message)
        {
            if (Web == null) { return; }
            // WebView2 must be used on the UI thread, so the call is sent there; Invoke blocks the
            // logging thread until it has run.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Web.CoreWebView2 != null)
                {
                    var jsLevel = level switch
                    {
                        LogLevel.Verbose => "log",
                        LogLevel.Info => "log",
                        LogLevel.Warning => "warn",
                        LogLevel.Error => "error",
                        _ => "log"
                    };
                    // Serializing the prefixed text gives a quoted, escaped JavaScript string
                    // literal, so quotes or newlines in the message cannot break the script; the
                    // returned task is not awaited.
                    Web.CoreWebView2.ExecuteScriptAsync($"console.{jsLevel}({JsonSerializer.Serialize("DESKTOP: " + message)});");
                }
            });
        }

        private void rotateLogFile(string logFilePath)
        {
            string? directory = Path.GetDirectoryName(logFilePath);
            int version = 1;
            string rotatedPath;

            // Tries New Obvaro.1.log, then .2.log and so on until a name is free; with .1 and .2
            // already present it picks .3.
            do
            {
                // Introducing a dot before Version number and keeping the .log extension at the end
                rotatedPath = Path.Combine(directory, $"{LogFileName}.{version}{LogFileExtension}");
                version++;
            } while (File.Exists(rotatedPath));

            File.Move(logFilePath, rotatedPath);
        }

        private void logToFile(LogLevel level, string message)
        {
            if (LogPath == null) { return; }
            string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
            string logFile = Path.Combine(LogPath, LogFileName + LogFileExtension);

            // Any IO failure in renaming or writing is swallowed, so logging never throws into the
            // caller.
            try
            {
                // Size is checked before appending, so the file can exceed the limit by one
                // message; after the move, the append creates a new file.
                if (File.Exists(logFile) && new FileInfo(logFile).Length >= MaxLogFileSize)
                {
                    rotateLogFile(logFile);
                }

                File.AppendAllText(logFile, logMessage + Environment.NewLine);
            }
            catch
            {
            }
        }

        public void log(LogLevel level, bool web, string format, params object[] args)
        {
            if (level < Level) { return; }
            // Formatting runs only when arguments are given, so a plain message containing braces
            // is written unchanged.
            string message = args.Length > 0 ? String.Format(format, args) : format;
            if (web) { logToWebView(level, message); }
            logToFile(level, message);
        }

        public void log(LogLevel level, string format, params object[] args)
        {
            log(level, true, format, args);
        }

        public static Logger Log => _instance;

        private static Logger _instance = new Logger();

        public void Verbose(string format, params object[] args) { log(LogLevel.Verbose, format, args); }
        public void Info(string format, params object[] args) { log(LogLevel.Info, format, args); }
        public void Warning(string format, params object[] args) { log(LogLevel.Warning, format, args); }
        public void Error(string format, params object[] args) { log(LogLevel.Error, format, args); }
    }
}
