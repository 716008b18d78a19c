using System.Text;
using App;
using Xunit;

namespace Program.Tests;

/// <summary>
/// The jobs that Program.Main hands a switch to, called on the real assembly.
/// </summary>
public class JobTests
{
    [Fact]
    public void WriteVersionRunsTheTimecodeSelfTestAndWritesItsReport()
    {
        TimecodeSelfTest.Smoke();
        Assert.Contains("自检通过", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "LANTEBEX 自检.txt")));
    }

    [Fact]
    public void WriteWordlistPlaysSeeksAndResumesAClip()
    {
        // Ten seconds of 64x48 YUV 4:2:0 at 10 frames a second.
        string clip = Path.Combine(Path.GetTempPath(), $"clip-{Environment.ProcessId}.y4m");
        using (var file = File.Create(clip))
        {
            file.Write(Encoding.ASCII.GetBytes("YUV4MPEG2 W64 H48 F10:1 Ip A1:1 C420jpeg\n"));
            for (int frame = 0; frame < 100; frame++)
            {
                file.Write(Encoding.ASCII.GetBytes("FRAME\n"));
                file.Write(Enumerable.Repeat((byte)(frame * 2), 64 * 48 * 3 / 2).ToArray());
            }
        }
        string ok = Path.Combine(AppContext.BaseDirectory, "vlc-ok.txt");
        File.Delete(ok);
        PlaybackTest.PlayFile(clip);
        Assert.Equal("ok", File.ReadAllText(ok));
    }

    [Fact]
    public void CleanupSpeechUpdatesChecksTimecodeAccessAndImportThenWritesItsSummary()
    {
        Directory.CreateDirectory(App.Program.Data);
        string summary = Path.Combine(App.Program.Data, "errors.txt");
        File.Delete(summary);
        SelfTest.RunSuite([Path.Combine(AppContext.BaseDirectory, "data", "script.csv"), Path.Combine(AppContext.BaseDirectory, "data", "script.xlsx")]);
        string text = File.ReadAllText(summary);
        Assert.Contains("script.csv: 3 Data Tracks, 2 Areas, 3601 first", text);
        Assert.Contains("script.xlsx: 2 Data Tracks, 2 Areas, 3601 first", text);
    }
}
