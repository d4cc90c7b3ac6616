/*
 * Sends each log message to two places: a Serilog file logger that Init creates, and any number of
 * in-process line callbacks added through Subscribe. Info, Warn and Debug go through Write, which
 * logs to the file and then broadcasts a level-prefixed line. Error does the same, but it hands an
 * exception to the file logger and adds the exception's message to the broadcast line. Until Init
 * has run, messages reach only subscribers. Gate guards the subscriber list across threads, and
 * Shutdown disposes the file logger.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace LedProjekt.App.Logging
{
    /// <summary>
    /// Datei-Log für Hardwareprobleme. Einträge landen in
    /// %LOCALAPPDATA%\LedProjekt\logs\app-&lt;datum&gt;.log im Format
    /// (Timestamp [LEVEL] message). Über
    /// <see cref="Subscribe"/> live abonnierbar (Info-Seite).
    /// </summary>
    public static class AppLogger
    {
        /// <summary>
        /// Empty until Init sets it.
        /// </summary>
        public static string LogFilePath { get; private set; } = string.Empty;

        private static readonly List<Action<string>> Sinks = new();
        private static readonly object Gate = new();
        private static Logger? _logger;

        public static void Init()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LedProjekt", "logs");
            Directory.CreateDirectory(dir);
            // The start time is in the name down to the second, so each app start writes its own
            // file rather than appending to an earlier one.
            LogFilePath = Path.Combine(dir, $"app-{DateTime.Now:yyyyMMdd-HHmmss}.log");

            // The minimum level is Debug, so all four levels reach the file. The file is flushed
            // every second, so up to about a second of entries can still be buffered.
            _logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(
                    LogFilePath,
                    outputTemplate: "{Timestamp:HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    formatProvider: CultureInfo.InvariantCulture,
                    flushToDiskInterval: TimeSpan.FromSeconds(1))
                .CreateLogger();

            Info($"=== Auralis App start, log file: {LogFilePath} ===");
        }

        /// <summary>Zeilenempfänger (z. B. Info-Seite-Textfeld).</summary>
        public static void Subscribe(Action<string> sink)
        {
            lock (Gate)
            {
                Sinks.Add(sink);
            }
        }

        public static void Unsubscribe(Action<string> sink)
        {
            lock (Gate)
            {
                Sinks.Remove(sink);
            }
        }

        public static void Info(string message) => Write(LogEventLevel.Information, message);
        public static void Warn(string message) => Write(LogEventLevel.Warning, message);

        public static void Error(string message, Exception? ex = null)
        {
            if (ex is not null) _logger?.Error(ex, "{Message}", message);
            else _logger?.Error("{Message}", message);
            // Error does not use Write because the file logger needs the exception overload, so it
            // builds its own "[ERR]" prefix here.
            Broadcast("[ERR] " + message + (ex is null ? string.Empty : " — " + ex.Message));
        }
        public static void Debug(string message) => Write(LogEventLevel.Debug, message);

        private static void Write(LogEventLevel level, string message)
        {
            // Before Init or after a failed Init, _logger is null and the message reaches
            // subscribers only.
            _logger?.Write(level, "{Message}", message);
            var prefix = level switch
            {
                LogEventLevel.Debug => "[DBG]",
                LogEventLevel.Information => "[INF]",
                LogEventLevel.Warning => "[WRN]",
                _ => "[?]",
            };
            Broadcast(prefix + " " + message);
        }

        private static void Broadcast(string line)
        {
            Action<string>[] sinks;
            lock (Gate)
            {
                // The list is copied under the lock so callbacks run outside it, and a sink that
                // subscribes or unsubscribes cannot change the list while it is being walked.
                sinks = Sinks.ToArray();
            }
            var stamped = $"{DateTime.Now:HH:mm:ss} {line}";
            foreach (var s in sinks)
            {
                try { s(stamped); } catch { /* ein kaputter Sink killt das Logging nicht */ }
            }
        }

        /// <summary>
        /// Disposing flushes the one-second file buffer, so this belongs at app exit.
        /// </summary>
        public static void Shutdown() => _logger?.Dispose();
    }
}
