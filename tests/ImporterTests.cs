/*
 * Tests SubtitleLoader against a spreadsheet shipped with the tests and against temporary CSV
 * files. It covers listing tables, reading a named table through a column map in clock time, the
 * default column order, speakers in first-seen order, errors carrying their row number, and
 * rejected timecodes or frame rates.
 */
using System.Text.Json.Nodes;
using App;
using Xunit;

namespace Program.Tests;

public class ImporterTests
{
    private static readonly string Xlsx = Path.Combine(AppContext.BaseDirectory, "data", "script.xlsx");

    private static string Csv(string text)
    {
        // The ".csv" extension is what makes the loader choose its CSV reader.
        string path = Path.Combine(Path.GetTempPath(), $"script-{Guid.NewGuid()}.csv");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ListsEachTableWithItsHeadings()
    {
        var tables = JsonNode.Parse(SubtitleLoader.ListTables(Xlsx))!.AsArray();
        Assert.Equal(["Script", "Clock"], tables.Select(table => table!["name"]!.GetValue<string>()));
        Assert.Equal("[\"Line\",\"Who\",\"Out\",\"In\"]", tables[1]!["columns"]!.ToJsonString());
    }

    [Fact]
    public void ReadsANamedTableThroughAColumnMapInClockTime()
    {
        var columns = new JsonObject { [qa.Resources.EO()] = "In", [qa.Resources.Eo()] = "Out", [qa.Resources.cv()] = "Who", ["text"] = "Line" };
        // Passing Resources.dw() as the format selects clock parsing. The colour field is not
        // mapped, so its index is -1 and its cell reads "".
        var document = SubtitleLoader.Load(Xlsx, "Clock", qa.Resources.dw(), 25, columns);
        var cue = document[qa.Resources.ds()]![0]!;
        Assert.Equal("Clock", document[qa.Resources.dU()]!.GetValue<string>());
        Assert.Equal((1.5, 3.25, "CHORUS", "Good evening."), (cue[qa.Resources.EO()]!.GetValue<double>(), cue[qa.Resources.Eo()]!.GetValue<double>(), cue[qa.Resources.cv()]!.GetValue<string>(), cue["text"]!.GetValue<string>()));
        Assert.Equal("[\"CHORUS\",\"HOST\"]", document[qa.Resources.dT()]!.ToJsonString());
        // An unknown table name throws once NextResult runs out of tables.
        Assert.Throws<InvalidOperationException>(() => SubtitleLoader.Load(Xlsx, "Missing", "", 25, null));
    }

    [Fact]
    public void TakesColumnsInOrderAndKeepsSpeakersInFirstSeenOrder()
    {
        // With null columns the first five columns are taken by position, whatever their headings.
        // 00:00:01:12 at 24 fps gives (1 × 24 + 12) / 24 = 1.5.
        var document = SubtitleLoader.Load(Csv("a,b,c,d,e\n00:00:01:12,00:00:02:00,B,Hi,#FF0000\n00:00:03:00,00:00:04:00,A,Yes,\n00:00:05:00,00:00:06:00,B,No,\n"), "", null, 24, null);
        var cue = document[qa.Resources.ds()]![0]!;
        Assert.Equal((1.5, "B", "Hi", "#FF0000"), (cue[qa.Resources.EO()]!.GetValue<double>(), cue[qa.Resources.cv()]!.GetValue<string>(), cue["text"]!.GetValue<string>(), cue[qa.Resources.EN()]!.GetValue<string>()));
        // B comes first because it is seen first, though A sorts earlier.
        Assert.Equal("[\"B\",\"A\"]", document[qa.Resources.dT()]!.ToJsonString());
    }

    [Fact]
    public void ARowThatCannotBeReadFailsTheImportWithItsRowNumber()
    {
        // The second data row's end frame 30 is not below 25 fps. Data rows are numbered from 2,
        // so it is reported as Row 3.
        string path = Csv("a,b\n00:00:01:00,00:00:02:00\n00:00:03:00,00:00:04:30\n");
        var error = Assert.Throws<InvalidOperationException>(() => SubtitleLoader.Load(path, "", null, 25, null));
        Assert.StartsWith("Row 3:", error.Message);
        // In clock format, "00:00:01:00" lacks the ".fff" part, so the first data row already
        // fails.
        Assert.Throws<InvalidOperationException>(() => SubtitleLoader.Load(path, "", qa.Resources.dw(), 25, null));
    }

    [Theory]
    [InlineData("00:00:01:00", 0)]
    [InlineData("00:00:01:00", double.NaN)]
    [InlineData("00:60:00:00", 25)]
    public void RejectsABadTimecodeOrFrameRate(string timecode, double fps)
    {
        // Zero and NaN fail the frame-rate check before parsing; minutes of 60 fail the [0-5]\d
        // pattern.
        Assert.Throws<InvalidOperationException>(() => SubtitleLoader.ParseTimecode(timecode, fps));
    }
}
