using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using App;
using LibVLCSharp.Shared;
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
        string clip = WriteClip("clip", (frame, _) => (byte)(frame * 2));
        string ok = Path.Combine(AppContext.BaseDirectory, "vlc-ok.txt");
        File.Delete(ok);
        PlaybackTest.PlayFile(clip);
        Assert.Equal("ok", File.ReadAllText(ok));
    }

    [Fact]
    public void MainWindowVideoFillsAndCropsFromTheTopEdgeOrTheCentre()
    {
        // A bright top quarter over a dark rest, in every frame, shown in a 64x24 output.
        string clip = WriteClip("crop", (_, offset) => (byte)(offset < 64 * 12 ? 235 : 16));
        using var video = new VlcPlayer(IntPtr.Zero);
        // On Linux the window handle turns video output off, so frames go to memory instead.
        var player = (MediaPlayer)typeof(VlcPlayer).GetField("player", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(video)!;
        byte[] frames = GC.AllocateArray<byte>(64 * 48 * 4, pinned: true);
        player.SetVideoFormat("RV32", 64, 48, 64 * 4);
        player.SetVideoCallbacks((_, planes) => { Marshal.WriteIntPtr(planes, Marshal.UnsafeAddrOfPinnedArrayElement(frames, 0)); return IntPtr.Zero; }, null, null);
        video.Open(clip);
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (player.Time < 500 && DateTime.UtcNow < deadline) Thread.Sleep(50);
        byte[] Snapshot(string mode)
        {
            video.ApplyAspectCrop(mode, 64, 24);
            Thread.Sleep(500);
            string png = Path.Combine(Path.GetTempPath(), $"crop-{Environment.ProcessId}.png");
            Assert.True(player.TakeSnapshot(0, png, 0, 0));
            byte[] image = File.ReadAllBytes(png);
            // A PNG holds its width and height at bytes 16 and 20; both fill modes must fill 64x24.
            Assert.Equal((64, 24), (BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(20))));
            return image;
        }
        Assert.NotEqual(Snapshot("填满并裁切上下"), Snapshot("填满并裁切四边"));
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

    /// <summary>
    /// Ten seconds of 64x48 YUV 4:2:0 at 10 frames a second, each byte given by its frame and offset.
    /// </summary>
    private static string WriteClip(string name, Func<int, int, byte> value)
    {
        string clip = Path.Combine(Path.GetTempPath(), $"{name}-{Environment.ProcessId}.y4m");
        using var file = File.Create(clip);
        file.Write(Encoding.ASCII.GetBytes("YUV4MPEG2 W64 H48 F10:1 Ip A1:1 C420jpeg\n"));
        for (int frame = 0; frame < 100; frame++)
        {
            file.Write(Encoding.ASCII.GetBytes("FRAME\n"));
            file.Write(Enumerable.Range(0, 64 * 48 * 3 / 2).Select(offset => value(frame, offset)).ToArray());
        }
        return clip;
    }
}
