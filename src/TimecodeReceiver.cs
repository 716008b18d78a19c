namespace App;

/// <summary>
/// Assembles MIDI timecode from quarter-frame pieces or full-frame SysEx messages into a position
/// in seconds, and extrapolates it between messages. Quarter frames are collected into an
/// eight-slot array and a bit mask; a run resets after a gap longer than 0.25 s or a break in
/// sequence. Both paths end in Accept, which validates the fields and stores the new state.
/// Revision is increased whenever the position starts, jumps or is set by a full frame.
/// </summary>
internal sealed class TimecodeReceiver
{
    private readonly int[] parts = new int[8];
    private int previous=-1,mask,direction;
    internal double LastMessage{get;private set;}=-1000;
    internal double LastTime{get;private set;}=-1000;
    internal double Seconds{get;private set;}
    internal int RateCode{get;private set;}
    internal bool HasTime{get;private set;}
    internal bool Running{get;private set;}
    internal long Revision{get;private set;}
    internal int Direction => direction==-1?-1:1;
    internal double Rate => RateCode switch{0=>24,1=>25,2=>30000.0/1001,_=>30};
    internal bool IsRecentlyActive(double now)=>Running && now-LastMessage<0.25;
    /// <summary>
    /// While running, moves the last position forward in the current direction by the time since it
    /// was accepted, capped at 0.12 s and never past LastMessage + 0.12.
    /// </summary>
    internal double EstimateSecondsAt(double now)=>Seconds+(Running?direction*Math.Clamp(Math.Min(now,LastMessage+0.12)-LastTime,0,0.12):0);
    internal void ProcessQuarterFrame(int b,double now)
    {
        int kind=(b>>4)&7;
        if(now-LastMessage>0.25){previous=-1;mask=0;}
        LastMessage=now;
        // Step is +1 when this piece follows the previous one, -1 when it precedes it, and 0 for
        // anything else or for the first piece.
        int step=previous<0?0:kind==((previous+1)&7)?1:kind==((previous+7)&7)?-1:0;
        if(previous>=0&&(step==0||(mask!=0&&direction!=0&&step!=direction))) mask=0;
        if(step!=0)direction=step;
        parts[kind]=b&15;mask|=1<<kind;previous=kind;
        // A set is complete when all eight bits are present and the piece just received is the
        // last one in the direction of travel: 7 going forward, 0 going backward.
        if(mask==255 && (direction==1&&kind==7 || direction==-1&&kind==0)){mask=0;Accept(parts[6]|(parts[7]&1)<<4,parts[4]|parts[5]<<4,parts[2]|parts[3]<<4,parts[0]|parts[1]<<4,(parts[7]>>1)&3,now,true);}
    }
    internal void ProcessFullFrame(byte[] v,double now)
    {
        // Only a 10-byte universal real-time full-frame message is accepted; others are ignored
        // without error.
        if(v.Length!=10||v[0]!=0xf0||v[1]!=0x7f||v[3]!=1||v[4]!=1||v[9]!=0xf7)return;
        mask=0;previous=-1;Accept(v[5]&31,v[6],v[7],v[8],(v[5]>>5)&3,now,false);
    }
    private void Accept(int hh,int mm,int ss,int ff,int rate,double now,bool running)
    {
        int fps=rate switch{0=>24,1=>25,_=>30};
        // Rejects out-of-range fields and, at rate 2, frames 0 and 1 of minutes not divisible by
        // ten, because drop-frame numbering never uses them.
        if(hh>23||mm>59||ss>59||ff>=fps||(rate==2&&ss==0&&mm%10!=0&&ff<2))return;
        double size=rate==2?30000.0/1001:fps;int minute=hh*60+mm;
        // At 00:01:00 frame 02 with rate 2: minute = 1, 60*30 + 2 - 2*1 = 1800 frames, which is
        // 1800 / 29.97 ≈ 60.06 s.
        double total=(hh*3600+mm*60+ss)*fps+ff-(rate==2?2*(minute-minute/10):0);
        // Quarter-frame times gain two frames in the direction of travel, for the two frames the
        // eight pieces take to arrive.
        double next=Math.Max(0,(total+(running?2*direction:0))/size);
        if(!HasTime||Math.Abs(next-EstimateSecondsAt(now))>0.3||!running)Revision++;
        Seconds=next;RateCode=rate;HasTime=true;LastTime=LastMessage=now;Running=running;
    }
}
