/*
 * Drives the MIDI code against a winmm library whose port names come from WINMM_PORTS, a
 * semicolon-separated list that each test sets first. The self-test takes PORT_IN and PORT_OUT and
 * writes its result file under App.Program.Data, and the input tests read back SysEx sent through
 * MidiOutput.
 */
using System.Runtime.InteropServices;
using App;
using Xunit;

namespace Program.Tests;

/// <summary>
/// MIDI through the winmm stand-in, whose ports come from WINMM_PORTS. The stand-in reads the
/// process environment, which Environment.SetEnvironmentVariable does not change on Linux.
/// </summary>
public class MidiTests
{
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Overwrite is 1, so each test replaces the list that an earlier test left in the shared
    /// process environment.
    /// </summary>
    private static void Ports(string ports) => setenv("WINMM_PORTS", ports, 1);

    private static string RunMidiTests(string port)
    {
        Directory.CreateDirectory(App.Program.Data);
        Environment.SetEnvironmentVariable("PORT_IN", port);
        Environment.SetEnvironmentVariable("PORT_OUT", port);
        WinMmMidi.RunMidiTests();
        return File.ReadAllText(Path.Combine(App.Program.Data, "WinMidiV16Result.txt"));
    }

    [Fact]
    public void ResetSpeechModelsPassesOnALoopedPort()
    {
        Ports("Other;Loop");
        Assert.StartsWith("OK:", RunMidiTests("Loop"));
    }

    [Fact]
    public async Task PrepareSpeechModelsHandsTheBridgePortToTheMidiSelfTest()
    {
        Ports(LantebexBridge.SendPort + ";" + LantebexBridge.ReceivePort);
        string first = await LantebexBridge.RunBridgeAsync(), second = await LantebexBridge.RunBridgeAsync();
        Assert.Equal(LantebexBridge.ReceivePort, first);
        Assert.Equal(first, second);
        Assert.StartsWith("OK:", RunMidiTests(first));
    }

    [Fact]
    public async Task BridgeWithoutLoopMidiOrItsPortIsNotInstalled()
    {
        Ports("Other");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(LantebexBridge.RunBridgeAsync);
        Assert.Contains("not installed", error.Message);
    }

    [Fact]
    public async Task SentSysExArrivesAtAnInputOnTheSamePort()
    {
        Ports("Loop");
        using var input = new MidiInput();
        input.Open("Loop");
        Assert.Equal("Loop", input.Port);
        // 01:05:12:00 at rate code 3.
        await MidiOutput.SendAsync("Loop", [0xf0, 0x7f, 0x7f, 1, 1, 0x61, 5, 12, 0, 0xf7]);
        // Drain takes in what has arrived before Messages and Decoder are read.
        input.Drain();
        Assert.Equal(1, input.Messages);
        // 0x61 holds rate code 3 in bits 5–6 and hour 1 in the low bits. So 1×3600 + 5×60 + 12 =
        // 3912 seconds with frame 0, compared to three decimals.
        Assert.Equal(3912, input.Decoder.Seconds, 3);
    }

    [Fact]
    public void OpeningAnUnknownInputFailsAndLeavesNoPort()
    {
        Ports("Loop");
        using var input = new MidiInput();
        input.Open("Loop");
        // The failed open also drops the Loop port opened above, which the empty Port then
        // confirms.
        Assert.Throws<InvalidOperationException>(() => input.Open("Missing"));
        Assert.Equal("", input.Port);
        input.Open("");
        Assert.Equal("", input.Port);
    }
}
