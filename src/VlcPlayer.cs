/*
 * Wraps a LibVLC media player that draws into a given window handle, with keyboard and mouse input
 * turned off. Playback errors are raised through the Error event, and LibVLC error-level log lines
 * are appended to a log file, with write failures ignored. Open must succeed before SeekAndSync
 * does anything. SeekAndSync then keeps the playhead and pause state close to an outside time
 * source. ApplyAspectCrop sets a crop geometry for the output size and only pushes it to VLC when
 * it changes.
 */
using LibVLCSharp.Shared;

namespace App;

internal sealed class VlcPlayer : IDisposable
{
    private readonly LibVLC engine;
    private readonly MediaPlayer player;
    /// <summary>
    /// TickCount64 of the last seek, used to keep seeks at least 100 ms apart.
    /// </summary>
    private long lastSeek;
    private bool started;
    /// <summary>
    /// Last crop geometry sent to VLC; reset by Open so the next crop is always applied.
    /// </summary>
    private string? crop;
    internal string? FilePath{get;private set;}
    internal double Duration => Math.Max(0,player.Length/1000.0);
    internal double Aspect
    {
        get
        {
            uint w=0,h=0;
            player.Size(0,ref w,ref h);
            // Width over height of video track 0, or 0 while the size is not yet known.
            return h>0?(double)w/h:0;
        }
    }

    internal event Action<string>? Error;

    internal VlcPlayer(IntPtr handle)
    {
        Core.Initialize();
        engine=new("--no-video-title-show","--quiet","--play-and-pause");
        player=new(engine){Hwnd=handle,EnableHardwareDecoding=true};
        player.EnableKeyInput=player.EnableMouseInput=false;
        player.EncounteredError+=(_,_)=>Error?.Invoke("视频无法播放。请检查视频文件是否存在、未被占用，并建议使用 Matroska (.mkv) 格式的视频。");
        engine.Log+=(_,e)=>{if(e.Level==LogLevel.Error)try{File.AppendAllText(Path.Combine(Program.Data,"视点视差播放器日志.log"),DateTime.Now+" "+e.Message+Environment.NewLine);}catch{}};
    }

    internal void Open(string path)
    {
        // State is cleared before playing so a failed Play leaves the player marked as not started
        // with no file.
        player.Stop();started=false;FilePath=null;
        using var media=new Media(engine,new Uri(path));player.Media=media;
        if(!player.Play())throw new InvalidOperationException("无法打开视频。");
        started=true;lastSeek=0;FilePath=path;crop=null;
    }

    internal void ApplyAspectCrop(string mode,int width,int height)
    {
        uint sourceWidth=0,sourceHeight=0;
        player.Size(0,ref sourceWidth,ref sourceHeight);
        // Does nothing until the source size is known; any other mode leaves geometry empty, which
        // clears the crop.
        if(sourceWidth==0||sourceHeight==0||width<=0||height<=0)return;
        string geometry="";
        if(mode=="填满并裁切四边"||mode=="填满并裁切上下")
        {
            double output=(double)width/height;
            // Crops the source to the output aspect, given as the borders left+top+right+bottom. A
            // 1920x1080 source in a 1024x768 output gives 240+0+240+0.
            int cropWidth=Math.Min((int)sourceWidth,Math.Max(1,(int)Math.Round(sourceHeight*output)));
            // When the output is wider than the source, height is cut instead: 1920x1080 into
            // 2560x1080 keeps width 1920 and height round(1920/2.37) = 810, giving 0+135+0+135.
            int cropHeight=Math.Min((int)sourceHeight,Math.Max(1,(int)Math.Round(sourceWidth/output)));
            // In the second mode top stays 0, so all removed rows come from the bottom.
            long left=((long)sourceWidth-cropWidth)/2,top=mode=="填满并裁切上下"?0:((long)sourceHeight-cropHeight)/2;
            geometry=$"{left}+{top}+{sourceWidth-cropWidth-left}+{sourceHeight-cropHeight-top}";
        }
        if(crop!=geometry){player.CropGeometry=geometry;crop=geometry;}
    }

    internal void SeekAndSync(double seconds,bool target,bool available)
    {
        if(!started)return;
        // Unavailable, non-finite, negative or past-the-end times pause the player instead of
        // seeking.
        if(!available||!double.IsFinite(seconds)||seconds<0){player.SetPause(true);return;}
        long mediaTime=(long)(seconds*1000);
        if(player.Length>0&&mediaTime>=player.Length){player.SetPause(true);return;}
        // An ended player must be stopped and played again before it can seek.
        if(player.State==VLCState.Ended){player.Stop();player.Play();lastSeek=0;}
        long now=Environment.TickCount64;
        // Drift allowed is 180 ms while playing and 20 ms while paused: at target time 10.150 s
        // with the player at 10.000 s, a playing player is not moved, but a paused one is.
        if(player.IsSeekable&&now-lastSeek>100&&Math.Abs(player.Time-mediaTime)>(target?180:20)){player.Time=mediaTime;lastSeek=now;}
        if(player.State==VLCState.Playing&&!target)player.SetPause(true);
        else if(player.State==VLCState.Paused&&target)player.SetPause(false);
    }

    public void Dispose(){player.Stop();player.Dispose();engine.Dispose();}
}
