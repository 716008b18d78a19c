/*
 * Runs a self-check of the caption window and writes either "OK" or the exception text to
 * result.txt in an output folder beside the executable, setting exit code 1 on failure. It first
 * requires the thread to be per-monitor DPI aware (v2). It then renders a serialized sample
 * subtitle style into bitmap snapshots at two physical resolutions and checks chosen pixels' alpha
 * values. It repeats this with only the time shown, checks click-through, and finally opens an
 * invisible caption window on every screen to check its bounds. The DPI check is repeated at the
 * end to catch WPF changing the thread context.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Windows.Threading;
using Dialogue;
namespace App;

internal static class ScreenCaptureTest
{
    [DllImport("user32.dll")] private static extern nint GetThreadDpiAwarenessContext();
    [DllImport("user32.dll")] private static extern bool AreDpiAwarenessContextsEqual(nint left,nint right);
    internal static void Run()
    {
        string output=Path.Combine(AppContext.BaseDirectory,"远程预览测试");
        Directory.CreateDirectory(output);
        try
        {
            // -4 is the per-monitor-aware v2 DPI context handle; pixel checks at physical sizes
            // rely on no DPI scaling being applied.
            if(!AreDpiAwarenessContextsEqual(GetThreadDpiAwarenessContext(),new(-4))) throw new Exception("The preview worker must run per-monitor DPI-aware.");
            var color=new SpeakerColor<string,string,string>("中文へ","中文","中文へ");
            // The sample style goes to the window as a JSON node, the same shape a serialized
            // style would have.
            JsonNode sample=JsonSerializer.SerializeToNode(new SubtitleStyle<SpeakerColor<string,string,string>,SpeakerColor<string,string,string>,SpeakerColor<string,string,string>,string,int,int,int,string,string,string,string,double>(color,color,color,"10:15:30.5",42,30,18,"演员","中文对白","",Resources.DQ(),0.4))!;
            var screen=Screen.PrimaryScreen!;
            var caption=new CaptionWindow(screen);
            var physical=new (int Width,int Height)[]{(1366,768),(1920,1080)};
            foreach(var size in physical)
            {
                string file=Path.Combine(output,$"{size.Width}.bmp");
                caption.SaveSnapshot(file,size.Width,size.Height,sample);
                using var bitmap=new Bitmap(file);
                // The centre pixel lies outside the subtitle area, so any alpha there means the
                // background was painted.
                if(bitmap.GetPixel(size.Width/2,size.Height/2).A!=0)throw new Exception("The empty caption area must be fully transparent.");
                // A pixel 20 rows above the bottom edge must have alpha 128 with one step of
                // rounding allowed, so that it lies inside the half-transparent mask.
                if(Math.Abs(bitmap.GetPixel(20,size.Height-20).A-128)>1)throw new Exception("The subtitle mask must cover the exact bottom scanlines.");
            }
            caption.OnlyTime=true;
            string timeOnly=Path.Combine(output,"only-time.png");
            caption.SaveSnapshot(timeOnly,1366,768,sample);
            // Row 748 is 20 rows above the bottom of the 768-row snapshot, the same spot that held
            // the mask above; with OnlyTime set it must be fully transparent.
            using(var bitmap=new Bitmap(timeOnly)){if(bitmap.GetPixel(20,748).A!=0)throw new Exception("HDR mode must suppress SDR subtitles.");}
            caption.VerifyClickThrough();
            caption.Close();
            foreach(var display in Screen.AllScreens)
            {
                var window=new CaptionWindow(display){Opacity=0};
                // Draining the dispatcher to ApplicationIdle lets the shown window finish layout
                // and placement before its bounds are checked.
                try{window.Show();window.Dispatcher.Invoke(()=>{},DispatcherPriority.ApplicationIdle);window.VerifyScreenBounds(display);}
                finally{window.Close();}
            }
            if(!AreDpiAwarenessContextsEqual(GetThreadDpiAwarenessContext(),new(-4))) throw new Exception("WPF changed the thread DPI context.");
            File.WriteAllText(Path.Combine(output,"result.txt"),"OK");
        }
        catch(Exception error)
        {
            File.WriteAllText(Path.Combine(output,"result.txt"),error.ToString());
            Environment.ExitCode=1;
        }
    }
}
