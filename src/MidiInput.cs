/*
 * Opens a Windows MIDI input device by name through winmm and collects its messages on the
 * driver's callback thread, stamping each with Stopwatch seconds and queueing it. Drain later runs
 * on the caller's thread and hands full-frame SysEx (0xF0) and quarter-frame (0xF1) messages to
 * Decoder, counting them in Messages. The callback and Drain share only the concurrent queue and
 * the volatile closing flag. Open always disposes any earlier device first, and Dispose stops,
 * resets, unprepares and closes the handle before it frees the native buffers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace App;

internal sealed class MidiInput : IDisposable
{
    private delegate void MidiInProc(nint input, uint message, nint instance, nint param1, nint param2);

    [DllImport("winmm.dll")] private static extern uint midiInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint midiInGetDevCapsW(nuint id, out MidiInCaps caps, uint size);
    [DllImport("winmm.dll")] private static extern uint midiInOpen(out nint input, uint id, MidiInProc callback, nint instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint midiInClose(nint input);
    [DllImport("winmm.dll")] private static extern uint midiInStart(nint input);
    [DllImport("winmm.dll")] private static extern uint midiInStop(nint input);
    [DllImport("winmm.dll")] private static extern uint midiInReset(nint input);
    [DllImport("winmm.dll")] private static extern uint midiInPrepareHeader(nint input, nint header, uint size);
    [DllImport("winmm.dll")] private static extern uint midiInUnprepareHeader(nint input, nint header, uint size);
    [DllImport("winmm.dll")] private static extern uint midiInAddBuffer(nint input, nint header, uint size);

    /// <summary>
    /// CallbackFunction tells midiInOpen that the callback is a function pointer. Data and LongData
    /// are the message ids for short messages and for completed SysEx buffers.
    /// </summary>
    private const uint CallbackFunction = 0x30000, Data = 0x3C3, LongData = 0x3C4;
    private static readonly uint HeaderSize = (uint)Marshal.SizeOf<MidiHeader>();
    /// <summary>
    /// Kept in a field so the delegate outlives the native handle that calls it.
    /// </summary>
    private readonly MidiInProc callback;
    /// <summary>
    /// Filled on the driver's thread and emptied by Drain, so it needs no lock.
    /// </summary>
    private readonly ConcurrentQueue<(byte[] bytes, double time)> arrived = new();
    /// <summary>
    /// Each pointer is a native MidiHeader that owns a 1024-byte data block; both are freed in
    /// Dispose.
    /// </summary>
    private readonly List<nint> headers = [];
    private nint input;
    /// <summary>
    /// Volatile so the callback thread sees Dispose set it and stops copying and re-adding buffers
    /// during close.
    /// </summary>
    private volatile bool closing;

    internal TimecodeReceiver Decoder { get; set; } = new();
    internal string Port { get; private set; } = "";
    internal long Messages { get; private set; }
    internal double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    internal MidiInput() { callback = OnMessage; }

    internal static string[] ListDevices()
    {
        List<string> names = [];
        // Devices whose capability query fails are skipped, so a name's position in the list need
        // not equal its device id.
        for (uint i = 0; i < midiInGetNumDevs(); i++) if (midiInGetDevCapsW(i, out var caps, (uint)Marshal.SizeOf<MidiInCaps>()) == 0) names.Add(caps.name);
        return names.ToArray();
    }

    private static void Check(uint result) { if (result != 0) throw new InvalidOperationException("Could not open MIDI input. Error " + result); }

    internal void Open(string name)
    {
        // Reopening releases the previous handle and buffers first. An empty name then leaves the
        // input closed with Port "".
        Dispose();
        if (string.IsNullOrEmpty(name)) return;
        uint id = uint.MaxValue;
        // Takes the first device whose name matches exactly; uint.MaxValue marks not found.
        for (uint i = 0; i < midiInGetNumDevs(); i++) if (midiInGetDevCapsW(i, out var caps, (uint)Marshal.SizeOf<MidiInCaps>()) == 0 && caps.name == name) { id = i; break; }
        if (id == uint.MaxValue) throw new InvalidOperationException("MIDI input \"" + name + "\" is unavailable.");
        Check(midiInOpen(out input, id, callback, 0, CallbackFunction));
        // Dispose above set closing, so it is cleared only once the handle is open.
        closing = false;
        try
        {
            // Four buffers of 1 KiB take SysEx messages; each is added back once its bytes are copied.
            for (int i = 0; i < 4; i++)
            {
                var header = Marshal.AllocHGlobal((int)HeaderSize);
                // extra gets eight elements to match the ByValArray size the struct declares. The
                // false argument is there because the block is fresh and holds nothing to release.
                Marshal.StructureToPtr(new MidiHeader { data = Marshal.AllocHGlobal(1024), length = 1024, extra = new nuint[8] }, header, false);
                headers.Add(header);
                Check(midiInPrepareHeader(input, header, HeaderSize));
                Check(midiInAddBuffer(input, header, HeaderSize));
            }
            Check(midiInStart(input));
        }
        catch { Dispose(); throw; }
        Port = name;
    }

    private void OnMessage(nint handle, uint message, nint instance, nint param1, nint param2)
    {
        // param1 packs the status byte low and the first data byte next; keeping two bytes puts a
        // quarter-frame's data byte at index 1.
        if (message == Data) arrived.Enqueue(([(byte)param1, (byte)(param1 >> 8)], Now));
        if (message != LongData || closing) return;
        // For LongData, param1 is the header pointer, and recorded is how many bytes the driver
        // filled.
        var header = Marshal.PtrToStructure<MidiHeader>(param1);
        var bytes = new byte[header.recorded];
        Marshal.Copy(header.data, bytes, 0, bytes.Length);
        if (bytes.Length > 0) arrived.Enqueue((bytes, Now));
        // Returning the buffer after copying lets the four buffers cycle indefinitely.
        midiInAddBuffer(handle, param1, HeaderSize);
    }

    /// <summary>
    /// Hands what arrived to the decoder in arrival order, on the caller's thread.
    /// </summary>
    internal void Drain()
    {
        while (arrived.TryDequeue(out var item))
        {
            // Only messages starting 0xF0 or 0xF1 are decoded and counted; others, such as note
            // messages, are dropped uncounted.
            if (item.bytes[0] == 0xF0) Decoder.ProcessFullFrame(item.bytes, item.time);
            else if (item.bytes[0] == 0xF1) Decoder.ProcessQuarterFrame(item.bytes[1], item.time);
            else continue;
            Messages++;
        }
    }

    public void Dispose()
    {
        // Set before stopping so buffers the reset returns are not added back while they are being
        // unprepared.
        closing = true;
        if (input != 0)
        {
            midiInStop(input);
            midiInReset(input);
            foreach (var header in headers) midiInUnprepareHeader(input, header, HeaderSize);
            midiInClose(input);
            input = 0;
        }
        // Reads each header's data pointer back from native memory to free its block, then frees
        // the header. This runs even if midiInOpen failed.
        foreach (var header in headers) { Marshal.FreeHGlobal(Marshal.PtrToStructure<MidiHeader>(header).data); Marshal.FreeHGlobal(header); }
        headers.Clear();
        arrived.Clear();
        Port = "";
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MidiInCaps { public ushort mid,pid;public uint version;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string name;public uint support; }
    /// <summary>
    /// Field order follows the winmm MIDIHDR layout.
    /// </summary>
    private struct MidiHeader { public nint data;public uint length,recorded;public nuint user;public uint flags;public nint next;public nuint reserved;public uint offset;[MarshalAs(UnmanagedType.ByValArray,SizeConst=8)] public nuint[] extra; }
}
