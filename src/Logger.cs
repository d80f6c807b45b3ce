/*
 * Writes timestamped, level-tagged lines to one log file in the application's base directory. Init
 * must run first: it sets the path and overwrites the file with a header line, and until it does,
 * every Write call returns without output. Info, Error, Log and both LogException overloads all
 * pass through Write. Write appends one line, or, if the file is over the size cap, rewrites the
 * file as a truncation notice followed by that line. Every file error is caught and discarded, so
 * logging never throws to its callers.
 */
using System;
using System.IO;

namespace SolmeLix
{
    internal static class Logger
    {
        private static string _logFilePath = "";
        /// <summary>
        /// The cap is 1,048,576 bytes. It is checked before each write, so the file can end up one
        /// line larger than this.
        /// </summary>
        private static readonly long MaxLogSizeBytes = 1024L * 1024L; // 1 MB

        public static void Init(string fileName)
        {
            try
            {
                _logFilePath = Path.Combine(AppContext.BaseDirectory, fileName);

                // jeśli plik istnieje i jest za duży -> usuń
                if (File.Exists(_logFilePath))
                {
                    var fi = new FileInfo(_logFilePath);
                    if (fi.Length > MaxLogSizeBytes)
                    {
                        File.Delete(_logFilePath);
                    }
                }

                // Zapis zawsze nadpisuje – zaczynamy logowanie od początku
                string header =
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ==== Logger init (OVERWRITE) ===={Environment.NewLine}";

                // The header replaces any earlier content, whatever the file's size.
                File.WriteAllText(_logFilePath, header);
            }
            catch
            {
                // ignore
            }
        }

        public static void Info(string msg) => Write("Info", msg);

        public static void Error(string msg) => Write("Error", msg);

        public static void Log(string msg) => Info(msg);

        public static void LogException(Exception ex) => Error("Exception: " + ex?.ToString());

        public static void LogException(string msg, Exception ex) => Error(msg + ": " + ex?.ToString());

        private static void Write(string level, string msg)
        {
            try
            {
                // An empty path means Init has not run, or failed before the path was assigned.
                if (string.IsNullOrEmpty(_logFilePath)) return;

                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level}: {msg}{Environment.NewLine}";

                // zabezpieczenie przed zbyt dużym plikiem:
                try
                {
                    if (File.Exists(_logFilePath))
                    {
                        var fi = new FileInfo(_logFilePath);
                        if (fi.Length > MaxLogSizeBytes)
                        {
                            // nadpisz plik — zapisujemy komunikat informacyjny i wiadomość
                            string header =
                                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Info: Log truncated due to size > {MaxLogSizeBytes} bytes{Environment.NewLine}";
                            // For example, a file of 1,048,600 bytes is replaced by the notice
                            // line plus the current message, and all older lines are lost.
                            File.WriteAllText(_logFilePath, header + line);
                            return;
                        }
                    }
                }
                catch
                {
                    // ignore
                }

                File.AppendAllText(_logFilePath, line);
            }
            catch
            {
                // ignore
            }
        }
    }
}
