/*
 * Appends throttled sensor readings to one semicolon-separated CSV file per local day and deletes
 * day files older than the retention window. Append ignores calls while disabled, when no channels
 * are given, or within five seconds of the last accepted call. It binds to the day's file through
 * BindToFile on first use or when the date changes, then writes one row in the fixed column order
 * kept in _columnIds. All file work inside Append, cleanup included, is logged as a warning and
 * swallowed when it fails.
 */
using System.Globalization;
using System.IO;
using System.Text;
using LedProjekt.App.Logging;

namespace LedProjekt.App.Services
{
    /// <summary>
    /// Schreibt Sensorwerte in Tages-CSV-Dateien unter
    /// %LOCALAPPDATA%\LedProjekt\history\verlauf-&lt;date&gt;.csv. Spaltenstabile Kopfzeile: kommt
    /// ein Sensor spaeter hinzu, erscheint er erst in der naechsten Tagesdatei (fehlende Werte
    /// bleiben leer). Alte Dateien werden nach 30 Tagen geloescht.
    /// </summary>
    public sealed class SensorHistoryLogger
    {
        public const int IntervalSeconds = 5;
        public const int RetentionDays = 30;
        /// <summary>
        /// German formatting writes a decimal comma, so 21.46 becomes "21,5" and never clashes with
        /// the ';' separator.
        /// </summary>
        private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
        private string? _currentFilePath;
        private List<string>? _columnIds; // feste Spaltenreihenfolge (Sensor-Ids)
        /// <summary>
        /// MinValue makes the first call after construction always pass the throttle and also
        /// trigger cleanup.
        /// </summary>
        private DateTime _lastWriteUtc = DateTime.MinValue;
        private DateTime _lastCleanupUtc = DateTime.MinValue;

        public string Directory { get; }
        public bool Enabled { get; set; }

        public SensorHistoryLogger()
        {
            Directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LedProjekt", "history");
        }

        /// <summary>Hängt eine gedrosselte Zeile an.</summary>
        public void Append(IReadOnlyList<(string Id, string Label, double? Value)> channels)
        {
            if (!Enabled || channels.Count == 0)
            {
                return;
            }
            var now = DateTime.UtcNow;
            if ((now - _lastWriteUtc).TotalSeconds < IntervalSeconds)
            {
                return;
            }
            // The timestamp is taken before the write, so a failed write still uses up the
            // five-second slot. For example, a call 3 s after an accepted one is dropped whether
            // or not that one succeeded.
            _lastWriteUtc = now;

            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                var local = DateTime.Now;
                var path = Path.Combine(Directory, $"verlauf-{local:yyyy-MM-dd}.csv");

                // The path holds the local date, so it changes after midnight and forces a new
                // bind with a fresh header.
                if (!string.Equals(path, _currentFilePath, StringComparison.OrdinalIgnoreCase) || _columnIds is null)
                {
                    BindToFile(path, channels);
                }

                // If an id appears twice in channels, the later value wins.
                var byId = new Dictionary<string, double?>(StringComparer.Ordinal);
                foreach (var c in channels)
                {
                    byId[c.Id] = c.Value;
                }
                var sb = new StringBuilder(256);
                sb.Append(local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                foreach (var id in _columnIds!)
                {
                    sb.Append(';');
                    // Channels missing from the header are ignored, and header columns with no
                    // value or a null value get an empty cell. For columns [a, b] with only b =
                    // 21.46, the row ends in ";;21,5".
                    if (byId.TryGetValue(id, out var v) && v is { } x)
                    {
                        sb.Append(x.ToString("F1", De));
                    }
                }
                sb.AppendLine();
                File.AppendAllText(path, sb.ToString(), Encoding.UTF8);

                // Cleanup runs at most once per 24 hours of process time, checked only when a row
                // is actually written.
                if ((now - _lastCleanupUtc).TotalHours >= 24)
                {
                    _lastCleanupUtc = now;
                    CleanupOldFiles();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Sensor-Verlauf: Schreiben fehlgeschlagen: " + ex.Message);
            }
        }

        // Datei (neu) an die aktuelle Kanalliste binden: eine vorhandene Kopfzeile wird
        // übernommen, sonst wird eine neue Kopfzeile aus den aktuellen Kanälen geschrieben.
        private void BindToFile(string path, IReadOnlyList<(string Id, string Label, double? Value)> channels)
        {
            if (File.Exists(path))
            {
                using var reader = new StreamReader(path, Encoding.UTF8);
                _ = reader.ReadLine(); // Anzeigenamen
                var idLine = reader.ReadLine();
                var ids = idLine?.Split(';').Skip(1).Where(s => s.Length > 0).ToList();
                if (ids is { Count: > 0 })
                {
                    _currentFilePath = path;
                    _columnIds = ids;
                    return;
                }
            }

            // Sorting ids ordinally gives a stable column order no matter what order the caller
            // passes channels in. A file with no usable id row is overwritten from here.
            var ordered = channels.OrderBy(c => c.Id, StringComparer.Ordinal).ToList();
            var names = new StringBuilder("Zeit");
            var idsRow = new StringBuilder("id");
            foreach (var c in ordered)
            {
                // A ';' in a label would shift the columns, so it is replaced with ','.
                names.Append(';').Append(c.Label.Replace(';', ','));
                idsRow.Append(';').Append(c.Id);
            }
            File.WriteAllText(path, names.AppendLine().ToString() + idsRow.AppendLine().ToString(),
                              new UTF8Encoding(true));
            _currentFilePath = path;
            _columnIds = ordered.Select(c => c.Id).ToList();
            AppLogger.Info($"Sensor-Verlauf: neue Tagesdatei {Path.GetFileName(path)} ({_columnIds.Count} Kanäle, alle {IntervalSeconds}s).");
        }

        private void CleanupOldFiles()
        {
            try
            {
                // With a 30-day retention, a file dated 31 days before today is deleted and one
                // dated exactly 30 days before is kept, because the check is strictly less-than.
                var cutoff = DateTime.Now.Date.AddDays(-RetentionDays);
                foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "verlauf-*.csv"))
                {
                    // Files whose name suffix does not parse as a date are left alone.
                    if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file)["verlauf-".Length..],
                                               "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                        && date < cutoff)
                    {
                        File.Delete(file);
                        AppLogger.Info("Sensor-Verlauf: alte Datei gelöscht: " + Path.GetFileName(file));
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Sensor-Verlauf: Cleanup fehlgeschlagen: " + ex.Message);
            }
        }
    }
}
