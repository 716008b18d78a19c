using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace App;

/// <summary>
/// Reads a subtitle script, a table in a spreadsheet (xlsx, xls) or a CSV file, one cue a row under
/// a row of headings. The source is opened for reading only and shared, so it is never changed.
/// </summary>
internal static class SubtitleLoader {
    static SubtitleLoader() {
        // Legacy spreadsheets and CSV files may use code-page encodings.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    private static IExcelDataReader Open(string path) {
        FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? ExcelReaderFactory.CreateCsvReader(stream, new ExcelReaderConfiguration { AutodetectSeparators = [',', ';', '\t'] }) : ExcelReaderFactory.CreateReader(stream);
    }

    private static string Cell(IDataRecord row, int column) => column >= 0 && column < row.FieldCount ? Convert.ToString(row.GetValue(column), CultureInfo.InvariantCulture)?.Trim() ?? "" : "";

    private static List<string> Headings(IExcelDataReader reader) {
        List<string> headings = [];
        if (reader.Read()) {
            for (int i = 0; i < reader.FieldCount; i++) {
                headings.Add(Cell(reader, i));
            }
        }
        return headings;
    }

    /// <summary> JSON text listing the file's tables with their column headings. </summary>
    internal static string ListTables(string path) {
        using IExcelDataReader reader = Open(path);
        JsonArray tables = [];
        do {
            tables.Add(new JsonObject { ["name"] = reader.Name, ["columns"] = new JsonArray(Headings(reader).Select(heading => (JsonNode)heading).ToArray()) });
        } while (reader.NextResult());
        return tables.ToJsonString();
    }

    /// <summary>
    /// Reads the named table ("" = the first). Columns maps cue fields to headings; with null they are
    /// start, end, speaker, text and colour in that order. Times are frame timecodes at fps, or clock
    /// times in the clock format.
    /// </summary>
    internal static JsonObject Load(string source, string table, string format, double fps, JsonObject columns) {
        using IExcelDataReader reader = Open(source);
        while (table.Length > 0 && reader.Name != table) {
            if (!reader.NextResult()) {
                throw new InvalidOperationException("The table \"" + table + "\" was not found.");
            }
        }
        List<string> headings = Headings(reader);
        string[] fields = [Resources.EO(), Resources.Eo(), Resources.cv(), "text", Resources.EN()];
        int[] index = fields.Select((field, i) => columns == null ? i : headings.IndexOf(columns[field]?.GetValue<string>() ?? "")).ToArray();
        JsonArray cues = [], speakers = [];
        for (int row = 2; reader.Read(); row++) {
            string[] cells = index.Select(column => Cell(reader, column)).ToArray();
            if (cells.All(cell => cell.Length == 0)) {
                continue;
            }
            try {
                double start = format == Resources.dw() ? Clock(cells[0]) : ParseTimecode(cells[0], fps), end = format == Resources.dw() ? Clock(cells[1]) : ParseTimecode(cells[1], fps);
                cues.Add(new JsonObject { [fields[0]] = start, [fields[1]] = end, [fields[2]] = cells[2], [fields[3]] = cells[3], [fields[4]] = cells[4], [Resources.Dy()] = cells[4] });
            } catch (InvalidOperationException e) {
                throw new InvalidOperationException($"Row {row}: {e.Message}", e);
            }
            if (cells[2].Length > 0 && !speakers.Any(speaker => speaker.GetValue<string>() == cells[2])) {
                speakers.Add(cells[2]);
            }
        }
        return new JsonObject { [Resources.dt()] = source, [Resources.dU()] = reader.Name, [Resources.ds()] = cues, [Resources.dT()] = speakers };
    }

    private static double Clock(string time) {
        if (!TimeSpan.TryParseExact(time, @"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture, out TimeSpan value)) {
            throw new InvalidOperationException("Invalid clock time \"" + time + "\".");
        }
        return value.TotalSeconds;
    }

    /// <summary> Converts a frame timecode "HH:MM:SS:FF" at fps frames per second into seconds. </summary>
    /// <exception cref="InvalidOperationException"/>
    internal static double ParseTimecode(string timecode, double fps) {
        if (!double.IsFinite(fps) || fps <= 0) {
            throw new InvalidOperationException("Invalid frame rate.");
        }
        Match match = Regex.Match(timecode ?? "", @"^(\d{1,2}):([0-5]\d):([0-5]\d):(\d{2})$");
        int frame = match.Success ? int.Parse(match.Groups[4].Value) : 0;
        if (!match.Success || frame >= fps) {
            throw new InvalidOperationException("Invalid timecode \"" + timecode + "\".");
        }
        // Whole frames over fps, so 01:01:02:10 at 25 fps gives exactly 3662.4.
        return ((int.Parse(match.Groups[1].Value) * 3600 + int.Parse(match.Groups[2].Value) * 60 + int.Parse(match.Groups[3].Value)) * fps + frame) / fps;
    }
}
