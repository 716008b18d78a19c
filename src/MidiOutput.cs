/*
 * Lists the winmm MIDI output devices by name, builds a MIDI Machine Control locate SysEx message
 * from a time in seconds, and sends raw bytes to a named output port. A send looks up the port by
 * name, opens it, hands the bytes to the driver as a prepared long message, waits until the driver
 * marks it done, then resets, unprepares and closes the device. Sends run on a pool thread and are
 * strictly one at a time: a second send that arrives while one is in progress fails at once.
 */
using System.Runtime.InteropServices;

namespace App;

internal static class MidiOutput
{
    /// <summary>
    /// Held for the whole of one send: SendAsync takes it without waiting, and SendNow releases it
    /// in its outer finally, whether the send worked or threw.
    /// </summary>
    private static readonly SemaphoreSlim gate = new(1, 1);

    [DllImport("winmm.dll")] private static extern uint midiOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint midiOutGetDevCapsW(nuint id, out MidiOutCaps caps, uint size);
    [DllImport("winmm.dll")] private static extern uint midiOutOpen(out nint output, uint id, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint midiOutClose(nint output);
    [DllImport("winmm.dll")] private static extern uint midiOutReset(nint output);
    [DllImport("winmm.dll")] private static extern uint midiOutPrepareHeader(nint output, nint header, uint size);
    [DllImport("winmm.dll")] private static extern uint midiOutUnprepareHeader(nint output, nint header, uint size);
    [DllImport("winmm.dll")] private static extern uint midiOutLongMsg(nint output, nint header, uint size);

    internal static string[] ListMidiOutputs()
    {
        List<string> names = [];
        // Devices whose capability query fails are skipped, so a name's position in the returned
        // array need not equal its winmm device id; SendNow looks the port up again by name.
        for (uint i = 0; i < midiOutGetNumDevs(); i++) if (midiOutGetDevCapsW(i, out var caps, (uint)Marshal.SizeOf<MidiOutCaps>()) == 0) names.Add(caps.name);
        return names.ToArray();
    }

    /// <summary>
    /// Accepts seconds in [0, 86400), rate codes 0 to 3 and a device id of 0 to 127, and throws
    /// ArgumentException for anything else, including NaN and infinity.
    /// </summary>
    internal static byte[] BuildFullTimecodeMessage(double seconds, int rate, int device)
    {
        if (!double.IsFinite(seconds) || seconds < 0 || seconds >= 86400 || rate < 0 || rate > 3 || device < 0 || device > 127) throw new ArgumentException("Invalid timecode.");
        int fps = rate switch { 0 => 24, 1 => 25, _ => 30 };
        // Rate 2 counts real frames at 30000/1001 per second; the tiny epsilon keeps a product
        // such as 2.9999999 from flooring one frame short.
        long frame = (long)Math.Floor(seconds * (rate == 2 ? 30_000.0/1001 : fps) + 0.0000001);
        if (rate == 2)
        {
            // Drop-frame renumbering: each 17982-frame block adds 18 skipped labels, plus 2 per
            // started minute past the first. Frame 1800 (one minute) gives step 0, then
            // (1800-2)/1798 = 1, so 1802, which is 00:01:00 frame 02.
            long step = frame/17982;
            frame += step * 18 + (frame%17982 >= 2 ? 2*((frame%17982-2)/1798) : 0);
        }
        long f = frame % fps, total = frame / fps;
        // Hour byte carries the rate code in bits 5-6; the byte after the frame number is a zero
        // subframe, and 0xf7 closes the 13-byte message.
        return [0xf0,0x7f,(byte)device,6,68,6,1,(byte)((total/3600%24)|(rate<<5)),(byte)(total/60%60),(byte)(total%60),(byte)f,0,0xf7];
    }

    /// <summary>
    /// Any non-zero winmm result counts as a failure, and its code is put in the message.
    /// </summary>
    private static void Check(uint result) { if (result != 0) throw new InvalidOperationException("Could not send MIDI. Error "+result); }

    internal static async Task SendAsync(string port, byte[] bytes)
    {
        // A zero timeout means a busy gate throws at once instead of queueing behind the running
        // send.
        if (!await gate.WaitAsync(0)) throw new InvalidOperationException("MIDI is busy.");
        await SendNow(port, bytes);
    }
    private static async Task SendNow(string port, byte[] bytes)
    {
        try { await Task.Run(() =>
        {
            uint id = uint.MaxValue;
            // Takes the first device whose reported name equals the port string exactly;
            // uint.MaxValue marks no match.
            for(uint i=0;i<midiOutGetNumDevs();i++) if(midiOutGetDevCapsW(i,out var caps,(uint)Marshal.SizeOf<MidiOutCaps>())==0&&caps.name==port){id=i;break;}
            if(id==uint.MaxValue)throw new InvalidOperationException("MIDI output is unavailable.");
            Check(midiOutOpen(out var output,id,0,0,0));
            uint size=(uint)Marshal.SizeOf<MidiHeader>();
            // The prepared flag decides the cleanup: once the header is prepared, the device is
            // reset and the header unprepared, and both buffers are freed only if unprepare
            // returns success; otherwise they are left allocated. An unprepared header has its
            // buffers freed directly. The device is closed in both cases.
            var data=Marshal.AllocHGlobal(bytes.Length);var header=Marshal.AllocHGlobal((int)size);var prepared=false;
            try
            {
                Marshal.Copy(bytes,0,data,bytes.Length);Marshal.StructureToPtr<MidiHeader>(new(){data=data,length=(uint)bytes.Length,extra=new nuint[8]},header,false);
                Check(midiOutPrepareHeader(output,header,size));prepared=true;Check(midiOutLongMsg(output,header,size));
                // Polls bit 0 of the header flags, the winmm done flag, every 5 ms for up to two
                // seconds before reporting a timeout.
                long deadline=Environment.TickCount64+2000;
                while((Marshal.PtrToStructure<MidiHeader>(header).flags&1)==0&&Environment.TickCount64<deadline)Thread.Sleep(5);
                if((Marshal.PtrToStructure<MidiHeader>(header).flags&1)==0)throw new TimeoutException("MIDI output timed out.");
            }
            finally{if(prepared){midiOutReset(output);if(midiOutUnprepareHeader(output,header,size)==0){Marshal.FreeHGlobal(header);Marshal.FreeHGlobal(data);}}else{Marshal.FreeHGlobal(header);Marshal.FreeHGlobal(data);}midiOutClose(output);}
        });}
        finally{gate.Release();}
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MidiOutCaps { public ushort mid,pid;public uint version;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string name;public ushort technology,voices,notes,mask;public uint support; }
    /// <summary>
    /// Mirrors the winmm MIDIHDR layout; the eight-element array fills the trailing reserved words,
    /// so it must be set before StructureToPtr.
    /// </summary>
    private struct MidiHeader { public nint data;public uint length,recorded;public nuint user;public uint flags;public nint next;public nuint reserved;public uint offset;[MarshalAs(UnmanagedType.ByValArray,SizeConst=8)] public nuint[] extra; }
}
