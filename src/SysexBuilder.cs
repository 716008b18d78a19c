/*
 * Rebuilds seven-bit system-exclusive messages from 64-bit packets given as two 32-bit words,
 * keeping partial bytes in sysex between calls, and passes single quarter-frame messages straight
 * through.
 */
namespace App;

internal sealed class SysexBuilder
{
private readonly List<byte> sysex=new();
private bool collecting;
internal byte[]? TryBuildMessage(uint command,uint data)
{
int status=(int)(command>>24)&0xF;
if(status!=0) return null;
uint kind=command>>28;
if(kind==1&&((command>>16)&0xFF)==0xF1) return new byte[]{0xF1,(byte)((command>>8)&0x07F)};
if(kind!=3) return null;
// Bits 20-23 select complete (0), start (1), continue (2) or end (3), and bits 16-19 give how many
// of the six payload bytes count. Example: command 0x30027E7F with data 0 yields F0 7E 7F F7.
int packet=(int)command>>>20&0xF,length=(int)command>>>16&0xF;
if(packet>3||length>6)
{
collecting=false;
sysex.Clear();
return null;
}
if(packet is 0 or 1)
{
sysex.Clear();
sysex.Add(0xF0);
collecting=true;
}
if(!collecting) return null;
byte[] bytes={(byte)(command>>8),(byte)command,(byte)(data>>24),(byte)(data>>16),(byte)(data>>8),(byte)data};
for(int i=0;i<length;i++)
{
if(bytes[i]>0x7F)
{
collecting=false;
sysex.Clear();
return null;
}
sysex.Add(bytes[i]);
}
if(sysex.Count>4096)
{
collecting=false;
sysex.Clear();
return null;
}
if(packet is 0 or 3)
{
sysex.Add(0xF7);
var result=sysex.ToArray();
collecting=false;
sysex.Clear();
return result;
}
return null;
}
}
