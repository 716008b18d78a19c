/*
 * Draws a caption overlay over one screen from JSON frames. Update rebuilds the previous, current
 * and next panels through Paint only when the frame's content key changes. Otherwise it only
 * recolors words, updates the countdown and scrolls. RefreshLayout sizes root to the client area
 * and clears the key, which forces a rebuild. SaveSnapshot renders the same layout to a PNG, and
 * the Verify methods throw when the style bits or the placement are wrong.
 */
namespace App;

using Microsoft.Win32; using System;using System.Collections.Generic;using System.Globalization;using System.IO;using System.Linq;using System.Net.NetworkInformation;using System.Net;using System.Reflection;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text.Json;using System.Text.Json.Nodes;using System.Text.RegularExpressions;using System.Threading.Tasks;using System.Windows.Controls;using System.Windows.Documents;using System.Windows.Input;using System.Windows.Media.Imaging;using System.Windows.Media;using System.Windows.Threading;using System.Windows.Interop;using System.Windows;using wf=System.Windows.Forms;

sealed class CaptionWindow:Window{
/// <summary>
/// words keeps only the non-blank Runs of the current cue, in order, so progress coloring can index
/// them. An empty contentKey forces the next Update to rebuild. nextTopmostRefresh is a TickCount64
/// deadline.
/// </summary>
[DllImport("user32.dll")]static extern int GetWindowLong(IntPtr h,int i);[DllImport("user32.dll")]static extern int SetWindowLong(IntPtr h,int i,int v);[DllImport("user32.dll")]static extern bool SetWindowPos(IntPtr h,IntPtr a,int x,int y,int w,int ht,uint f);[DllImport("user32.dll")]static extern bool GetClientRect(IntPtr h,out NativeRect r);[DllImport("user32.dll")]static extern uint GetDpiForWindow(IntPtr h);Grid root;StackPanel bottom;Border previous,current,next;TextBlock time,currentText,countdown;ScrollViewer currentScroll;List<Run>words=new();string contentKey="";long nextTopmostRefresh;
/// <summary>
/// CueScale, ShowPrevious and OnlyTime all go into the content key, so changing any of them
/// rebuilds the panels. TimeScale is applied on every Update.
/// </summary>
internal bool OnlyTime{get;set;}internal bool ShowPrevious{get;set;}internal double CueScale{get;set;}internal double TimeScale{get;set;}
internal string Monitor{get;}
/// <summary>
/// A borderless, transparent, topmost window for one screen, not in the taskbar and never activated: the
/// time sits at the top of root and the previous, current and next panels at the bottom. Once its handle
/// exists it is made click-through and layered and is placed over the screen's bounds in device pixels.
/// </summary>
internal CaptionWindow(wf::Screen screen){Monitor=screen.DeviceName;CueScale=TimeScale=1;WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;Topmost=true;ShowInTaskbar=false;ShowActivated=false;ResizeMode=ResizeMode.NoResize;time=new TextBlock{Foreground=Brushes.White,FontWeight=FontWeights.Bold,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Top};previous=new Border();current=new Border();next=new Border();bottom=new StackPanel{VerticalAlignment=VerticalAlignment.Bottom};bottom.Children.Add(previous);bottom.Children.Add(current);bottom.Children.Add(next);root=new Grid();root.Children.Add(time);root.Children.Add(bottom);Content=root;
// The handler ORs bits into the existing extended style (index -20) rather than replacing it. It
// then places the window at the screen's bounds in device pixels and sizes root to the resulting
// client area.
SourceInitialized+=(_,_)=>{var h=new WindowInteropHelper(this).Handle;SetWindowLong(h,-20,GetWindowLong(h,-20)|0x080800A0);var b=screen.Bounds;SetWindowPos(h,IntPtr.Zero,b.Left,b.Top,b.Width,b.Height,0x0014);RefreshLayout();};}
/// <summary>
/// Converts the client size from device pixels to WPF units; for example, 3840x2160 at 150% scaling
/// gives 2560x1440. Root is resized only when unset (NaN) or more than half a unit off, so the 250
/// ms calls from Update rarely force a rebuild.
/// </summary>
void RefreshLayout(){IntPtr h=new WindowInteropHelper(this).Handle;if(h==IntPtr.Zero||!GetClientRect(h,out var r))return;var t=HwndSource.FromHwnd(h)?.CompositionTarget;if(t==null)return;var m=t.TransformFromDevice.Transform(new Vector(r.Right-r.Left,r.Bottom-r.Top));if(m.X<=0||m.Y<=0)return;if(double.IsNaN(root.Width)||Math.Abs(root.Width-m.X)>.5||Math.Abs(root.Height-m.Y)>.5){root.Width=m.X;root.Height=m.Y;root.HorizontalAlignment=HorizontalAlignment.Left;root.VerticalAlignment=VerticalAlignment.Top;root.Measure(new Size(m.X,m.Y));root.Arrange(new Rect(0,0,m.X,m.Y));contentKey="";}}
static string S(JsonNode n,string k,string d="")=>n?[k]?.ToString()??d;
/// <summary>
/// Uses the invariant culture, so "1.5" parses under any locale. A missing key, unparsable text,
/// NaN or infinity returns d.
/// </summary>
static double N(JsonNode n,string k,double d)=>double.TryParse(S(n,k,""),NumberStyles.Float,CultureInfo.InvariantCulture,out var v)&&double.IsFinite(v)?v:d;
static Brush B(string s,Brush d){try{return new SolidColorBrush((Color)ColorConverter.ConvertFromString(s));}catch{return d;}}
/// <summary>
/// "0" maps to Left, "1" to Center, and anything else, including a missing key, to Right.
/// </summary>
static TextAlignment A(JsonNode n)=>S(n,"A")=="0"?TextAlignment.Left:S(n,"A")=="1"?TextAlignment.Center:TextAlignment.Right;
/// <summary>
/// A null cue collapses the border. Small panels get 96-unit side columns and a label; the large
/// one has zero-width sides. Sizes are clamped before scaling: Y=100 becomes 80, and 120 at
/// CueScale 1.5. The large panel splits on spaces into Runs and caps its scroller at 30% of root's
/// height (at least 60). It also stores its text, scroller and countdown for Update.
/// </summary>
void Paint(Border b,JsonNode v,JsonNode st,string label,bool large){b.Visibility=v==null?Visibility.Collapsed:Visibility.Visible;b.Margin=new Thickness(12,6,12,6);b.Padding=new Thickness(16,10,16,10);b.Background=new SolidColorBrush(Color.FromArgb(128,32,35,41));b.CornerRadius=new CornerRadius(6);if(v==null){b.Child=null;return;}var g=new Grid();b.Child=g;var side=large?0:96;g.ColumnDefinitions.Add(new(){Width=new(side)});g.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});g.ColumnDefinitions.Add(new(){Width=new(side)});if(!large)g.Children.Add(new TextBlock{Text=label,FontSize=12,FontWeight=FontWeights.Bold,Foreground=B(S(st,"X"),Brushes.Gold)});var center=new StackPanel();Grid.SetColumn(center,1);g.Children.Add(center);var family=new FontFamily(S(st,"x","Segoe UI"));var meta=new TextBlock{Text=S(v,"c"),FontFamily=family,FontSize=Math.Clamp(N(st,"Y",20),10,80)*CueScale,FontWeight=FontWeights.SemiBold,TextAlignment=A(st),Foreground=B(S(v,"y"),Brushes.White),TextTrimming=TextTrimming.CharacterEllipsis};meta.Margin=new Thickness(0,0,0,6);if(meta.Text.Length>0)center.Children.Add(meta);var size=Math.Clamp(N(st,large?"z":"Z",large?50:40),12,140)*CueScale;var text=new TextBlock{FontFamily=family,FontSize=size,LineHeight=size*1.3,TextWrapping=TextWrapping.Wrap,TextAlignment=A(st),Foreground=Brushes.White};var scroll=new ScrollViewer{Content=text,VerticalScrollBarVisibility=ScrollBarVisibility.Hidden,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,MaxHeight=large?Math.Max(60,root.ActualHeight*.3):size*2.6};center.Children.Add(scroll);if(large){currentText=text;currentScroll=scroll;words.Clear();foreach(var word in Regex.Split(S(v,"t")," +")){var run=new Run(word);text.Inlines.Add(run);if(word.Trim().Length>0)words.Add(run);}countdown=new TextBlock{Foreground=B(S(st,"X"),Brushes.Gold),FontSize=20,HorizontalAlignment=HorizontalAlignment.Right};g.Children.Add(countdown);Grid.SetColumn(countdown,1);}else text.Text=S(v,"t");}
/// <summary>
/// d must be a JSON object because it is cloned with AsObject. The key drops a, n and d, so
/// progress, countdown and time ticks never rebuild. Word j turns gold when j/count is below the
/// clamped a, unless h is "2"; for example, 10 words at a=0.35 colors words 0 to 3. UpdateLayout
/// runs first so that ScrollableHeight is current before the offset is set.
/// </summary>
internal void Update(JsonNode d){if(IsVisible&&Environment.TickCount64>=nextTopmostRefresh){SetWindowPos(new WindowInteropHelper(this).Handle,new IntPtr(-1),0,0,0,0,0x013);nextTopmostRefresh=Environment.TickCount64+250;RefreshLayout();}time.Text=S(d,"d","00:00:00.0");time.FontSize=64*TimeScale;var key=d.DeepClone().AsObject();key.Remove("a");key.Remove("n");key.Remove("d");key["=="]=OnlyTime;var k=key.ToJsonString()+"\n"+CueScale+"\n"+ShowPrevious;if(k!=contentKey){contentKey=k;currentText=null;currentScroll=null;countdown=null;words.Clear();Paint(previous,ShowPrevious?d["p"]:null,d,",,",false);Paint(current,d["c"],d,"",true);Paint(next,d["x"],d,".,",false);if(OnlyTime)previous.Visibility=Visibility.Collapsed;bottom.Visibility=OnlyTime?Visibility.Collapsed:Visibility.Visible;}var r=Math.Clamp(N(d,"a",0),0,1);var gold=B(S(d,"X"),Brushes.Gold);for(int j=0;j<words.Count;j++)words[j].Foreground=S(d,"h")!="2"&&(double)j/words.Count<r?gold:Brushes.White;if(countdown!=null)countdown.Text=S(d,"n");if(currentScroll!=null){currentScroll.UpdateLayout();currentScroll.ScrollToVerticalOffset(currentScroll.ScrollableHeight*r);}}
/// <summary>
/// Root is laid out before Update, so Paint sees a real ActualHeight for its height cap. It is laid
/// out again afterwards, so the new panels are measured before the 96 DPI render. File.Create
/// overwrites any existing output.
/// </summary>
internal void SaveSnapshot(string output,int width,int height,JsonNode data){Width=width;Height=height;root.Measure(new Size(width,height));root.Arrange(new Rect(0,0,width,height));Update(data);root.Measure(new Size(width,height));root.Arrange(new Rect(0,0,width,height));root.UpdateLayout();var bmp=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);bmp.Render(root);var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(bmp));using var f=File.Create(output);png.Save(f);}
/// <summary>
/// Requires every bit of 0x080000A0, which is a subset of the 0x080800A0 that SourceInitialized ORs
/// in.
/// </summary>
internal void VerifyClickThrough(){if((GetWindowLong(new WindowInteropHelper(this).EnsureHandle(),-20)&0x080000A0)!=0x080000A0)throw new InvalidOperationException("Subtitle window failed click-through");}
/// <summary>
/// Throws when any corner of root lies more than 2 pixels from the screen's bounds.
/// </summary>
internal void VerifyScreenBounds(wf::Screen screen){RefreshLayout();root.UpdateLayout();var topLeft=root.PointToScreen(new Point(0,0));var bottomRight=root.PointToScreen(new Point(root.ActualWidth,root.ActualHeight));var B=screen.Bounds;if(Math.Abs(topLeft.X-B.Left)>2||Math.Abs(topLeft.Y-B.Top)>2||Math.Abs(bottomRight.X-B.Right)>2||Math.Abs(bottomRight.Y-B.Bottom)>2)throw new InvalidOperationException($"Subtitle root is offset: {topLeft} {bottomRight} screen={B} window={Width}x{Height}/{ActualWidth}x{ActualHeight} root={root.Width}x{root.Height}/{root.ActualWidth}x{root.ActualHeight} dpi={GetDpiForWindow(new WindowInteropHelper(this).Handle)} dev={HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.CompositionTarget?.TransformToDevice}");}
/// <summary>
/// Field order matches the native RECT that GetClientRect fills.
/// </summary>
struct NativeRect{public int Left,Top,Right,Bottom;}
}
