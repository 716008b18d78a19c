/*
 * Runs a Windows MIDI round trip: it snapshots the WinMM output names, opens an input, waits for a
 * matching output to appear, sends that output a full-timecode SysEx and eight quarter-frame
 * messages, and checks the seconds reported by the input's decoder. The whole sequence runs twice
 * and logs timestamped steps to a report file. The report ends with OK, or with the exception
 * text, in which case the process exit code is set to 1.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace App;

internal static class WinMmMidi
{
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
private struct MidiOutCaps
{ public ushort mid,pid; public uint version; [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string name; public ushort technology,voices,notes,mask; public uint support; }
/// <summary>
/// Mirrors the WinMM MIDIHDR layout, where flags bit 0x1 (MHDR_DONE) is set once the driver has
/// finished with a long message.
/// </summary>
private struct MidiHeader
{
public nint data; public uint length,recorded; public nuint user; public uint flags; public nint next; public nuint reserved; public uint offset;
[MarshalAs(UnmanagedType.ByValArray,SizeConst=8)] public nuint[] extra;
}
[StructLayout(LayoutKind.Auto)] private struct ReportContext { public string report; }
[DllImport("winmm.dll")] private static extern uint midiOutGetNumDevs();
[DllImport("winmm.dll",CharSet=CharSet.Unicode)] private static extern uint midiOutGetDevCapsW(nuint uDeviceId,out MidiOutCaps caps,uint size);
[DllImport("winmm.dll")] private static extern uint midiOutOpen(out nint handle,uint deviceId,nint callback,nint instance,uint flags);
[DllImport("winmm.dll")] private static extern uint midiOutClose(nint handle);
[DllImport("winmm.dll")] private static extern uint midiOutReset(nint handle);
[DllImport("winmm.dll")] private static extern uint midiOutShortMsg(nint handle,uint message);
[DllImport("winmm.dll")] private static extern uint midiOutPrepareHeader(nint handle,nint header,uint size);
[DllImport("winmm.dll")] private static extern uint midiOutUnprepareHeader(nint handle,nint header,uint size);
[DllImport("winmm.dll")] private static extern uint midiOutLongMsg(nint handle,nint header,uint size);

private static void Require(bool condition,string name){if(!condition)throw new Exception(name);}
private static void Check(uint result) => Require(result==0,"Windows MIDI error "+result);
/// <summary>
/// Maps device IDs to product names, leaving out any device whose capability query fails.
/// </summary>
private static Dictionary<uint,string> NamedOutputs()
{
var named=new Dictionary<uint,string>();
for(uint i=0;i<midiOutGetNumDevs();i++)
if(midiOutGetDevCapsW(i,out var caps,(uint)Marshal.SizeOf<MidiOutCaps>())==0) named[i]=caps.name;
return named;
}

/// <summary>
/// The bytes and the header sit in unmanaged memory because the driver uses them after
/// midiOutLongMsg returns. Both are freed only after reset and unprepare have released them.
/// </summary>
private static void SendFullTimecode(nint handle)
{
byte[] sysEx={0xF0,0x7F,0x7F,1,1,0x61,5,12,0,0xF7};
var packet=Marshal.AllocHGlobal(sysEx.Length);
var header=Marshal.AllocHGlobal(Marshal.SizeOf<MidiHeader>());
bool prepared=false;
try
{
Marshal.Copy(sysEx,0,packet,sysEx.Length);
// extra gets eight elements to match its SizeConst for marshalling.
Marshal.StructureToPtr(new MidiHeader{data=packet,length=(uint)sysEx.Length,extra=new nuint[8]},header,false);
Check(midiOutPrepareHeader(handle,header,(uint)Marshal.SizeOf<MidiHeader>()));
prepared=true;
Check(midiOutLongMsg(handle,header,(uint)Marshal.SizeOf<MidiHeader>()));
var wait=Stopwatch.StartNew();
while((Marshal.PtrToStructure<MidiHeader>(header).flags&0x1)==0&&wait.ElapsedMilliseconds<3000) Thread.Sleep(10);
Require((Marshal.PtrToStructure<MidiHeader>(header).flags&0x1)!=0,"Windows MIDI long message timed out.");
}
finally
{
if(prepared)
{
// Reset returns any buffer still queued so that unprepare can succeed; both steps are skipped when
// preparation failed.
midiOutReset(handle);
midiOutUnprepareHeader(handle,header,(uint)Marshal.SizeOf<MidiHeader>());
}
Marshal.FreeHGlobal(header);
Marshal.FreeHGlobal(packet);
}
}
internal static void RunMidiTests()
{
ReportContext result;
result.report=Path.Combine(Program.Data,"WinMidiV16Result.txt");
File.WriteAllText(result.report,"V16 Windows MIDI inspection"+Environment.NewLine);
using var trace=new TextWriterTraceListener(Path.Combine(Program.Data,"WinMidiTrace.txt"));
Trace.Listeners.Add(trace);Trace.AutoFlush=true;
try
{
Log("Starting V16 MIDI inspection.",ref result);
var existing=NamedOutputs();
Log("Named outputs: "+string.Join("; ",existing.Values),ref result);
for(int suite=0;suite<2;suite++)
{
Log("Running port suite "+suite,ref result);
string? portIn=Environment.GetEnvironmentVariable("PORT_IN"),portOut=Environment.GetEnvironmentVariable("PORT_OUT");
using var input=new MidiInput();
input.Open(portIn??"MSauto");
Log("Opened application MIDI input.",ref result);
uint target=uint.MaxValue;
var search=Stopwatch.StartNew();
while(target==uint.MaxValue&&search.ElapsedMilliseconds<12000)
{
foreach(var output in NamedOutputs())
if(portOut!=null?output.Value==portOut:output.Value.Contains("MP-SD",StringComparison.OrdinalIgnoreCase)&&(!existing.TryGetValue(output.Key,out var previous)||previous!=output.Value))
{target=output.Key;break;}
if(target==uint.MaxValue) Thread.Sleep(100);
}
Require(target!=uint.MaxValue,"New MIDI output did not appear. Outputs now: "+string.Join("; ",NamedOutputs().Values));
Log("Found target output.",ref result);
Check(midiOutOpen(out var handle,target,0,0,0));
try
{
Log("Opened target output.",ref result);
SendFullTimecode(handle);
var wait=Stopwatch.StartNew();
while(!input.Decoder.HasTime&&wait.ElapsedMilliseconds<3000){Thread.Sleep(10);input.Drain();}
// The decoder must report 3912 seconds, to within a millisecond, from the full-timecode message
// alone.
Require(input.Decoder.HasTime&&Math.Abs(input.Decoder.Seconds-3912)<.001,"SysEx LANTEBEX full timecode timed out.");
int[] nibbles={0,0,12,0,5,0,1,6};
// Each short message puts status 0xF1 in the low byte and the piece index and nibble in the next
// byte. For i=2 the data byte is 0x2C and the word is 0x2CF1. Messages are spaced 9 ms apart.
for(int i=0;i<8;i++){Check(midiOutShortMsg(handle,(uint)(0xF1|((i<<4|nibbles[i])<<8)))); Thread.Sleep(9);}
wait.Restart();
while(input.Messages<9&&wait.ElapsedMilliseconds<3000){Thread.Sleep(10);input.Drain();}
Require(input.Messages>=9&&Math.Abs(input.Decoder.Seconds-3912.066666666666)<.001,"LANTEBEX quarter-frame timecode timed out.");
}
finally{midiOutReset(handle);midiOutClose(handle);}
input.Dispose();
Thread.Sleep(500);
}
File.WriteAllText(result.report,"OK: Windows MIDI SysEx, full timecode, and quarter-frame timecode.");
}
catch(Exception error){File.WriteAllText(result.report,error.ToString());Environment.ExitCode=1;}
finally{Trace.Listeners.Remove(trace);}
}
/// <summary>
/// Appends one line prefixed with the local time to the millisecond; the report path travels in the
/// ReportContext passed by reference.
/// </summary>
private static void Log(string message,ref ReportContext result)
{File.AppendAllText(result.report,DateTime.Now.ToString("HH:mm:ss.fff")+"  "+message+Environment.NewLine);}
}
