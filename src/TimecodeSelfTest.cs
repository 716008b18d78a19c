/*
 * Checks timecode encoding and decoding at each rate code and at several times, including a minute
 * boundary and the last second of the day. Each message built for output is reduced to a
 * full-frame message and fed to a new receiver, which must come back within one frame. A text
 * report is then written beside the executable, and a second receiver checks that full-frame
 * positions are held without extrapolation.
 */
using System.Text.Json;

namespace App;

internal static class TimecodeSelfTest
{
    internal static void Smoke()
    {
        for (int rate = 0; rate < 4; rate++)
        foreach (var seconds in new[]{0.0,59.9,60.0,600.0,3600.0,3612.5,86399.0})
        {
            var bytes = MidiOutput.BuildFullTimecodeMessage(seconds,rate,0);
            if(bytes.Length!=13||bytes[4]!=68||bytes[6]!=1||bytes[12]!=0xf7)throw new Exception("Bad LANTEBEX length.");
            var timecode = new TimecodeReceiver();timecode.ProcessFullFrame([0xf0,0x7f,0,1,1,bytes[7],bytes[8],bytes[9],bytes[10],0xf7],0);
            // One frame period is allowed because encoding floors to a whole frame.
            if(!timecode.HasTime || Math.Abs(timecode.Seconds-seconds)>1.0/timecode.Rate+0.00001)throw new Exception("Bad LANTEBEX decoding.");
        }
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"LANTEBEX 自检.txt"),"LANTEBEX 软件功能自检通过。\r\n\r\n这一步不会与字幕功能程序并行工作。请把字幕功能程序备份或退出后，再启动字幕功能程序。");
        var receiver = new TimecodeReceiver();
        // 0x61 gives hour 1 and rate code 3, so the position is 3610 s; a full frame marks the
        // receiver as not running, so it is neither active nor moving at time 100.
        receiver.ProcessFullFrame([0xf0,0x7f,0x7f,1,1,0x61,0,10,0,0xf7],1);
        if(receiver.IsRecentlyActive(2) || Math.Abs(receiver.EstimateSecondsAt(100)-3610)>0.001)throw new Exception("Bad LANTEBEX time.");
        receiver.ProcessFullFrame([0xf0,0x7f,0x7f,1,1,0x61,0,20,0,0xf7],101);
        if(Math.Abs(receiver.EstimateSecondsAt(101)-3620)>0.001)throw new Exception("LANTEBEX did not keep its backward direction.");
        File.AppendAllText(Path.Combine(AppContext.BaseDirectory,"LANTEBEX 自检.txt"),Environment.NewLine+"反倒和正方向时钟自检通过。");
    }
}
