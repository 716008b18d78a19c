/*
 * Chooses a run mode from command-line flags. Most flags run a test or check and return without
 * showing the UI. Otherwise the --source and --format values are stored before MainForm runs.
 */
namespace App{
using Microsoft.Win32;using System;using System.Collections.Generic;using System.Diagnostics;using System.Drawing;using System.IO;using System.Net.Http;using System.Reflection;using System.Threading.Tasks;using System.Windows.Forms;using System.Linq;
static class Program{
internal static string StartSource="",StartFormat="";
/// <summary>
/// The process id plus TickCount64 gives each run its own folder under local app data. Main creates
/// it before any mode runs.
/// </summary>
internal static readonly string Data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SubtRecLANTEBEX",$"{Environment.ProcessId}-{Environment.TickCount64}");
/// <summary>
/// The first matching flag wins. The async mode blocks the STA thread on a pool task, calls the
/// bridge twice, requires equal results, and sets PORT_IN and PORT_OUT before the MIDI tests.
/// </summary>
[STAThread]static void Main(string[] args){Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);Directory.CreateDirectory(Data);if(args.Contains("--write-defaults")){SelfTest.RunWindowTests();return;}if(args.Contains("--write-version")){TimecodeSelfTest.Smoke();return;}if(args.Length==2&&args[0]=="--write-wordlist"){try{PlaybackTest.PlayFile(args[1]);}catch(Exception e){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"playback-error.txt"),e.ToString());Environment.ExitCode=1;}return;}if(args.Contains("--verify-windows-speech")){ScreenCaptureTest.Run();return;}if(args.Contains("--prepare-speech-models")){Task.Run(async()=>{try{var first=await LantebexBridge.RunBridgeAsync();var second=await LantebexBridge.RunBridgeAsync();if(first!=second)throw new InvalidOperationException("LANTEBEX bridge returned different results");Environment.SetEnvironmentVariable("PORT_IN",first);Environment.SetEnvironmentVariable("PORT_OUT",first);WinMmMidi.RunMidiTests();}catch(Exception e){File.WriteAllText(Path.Combine(Data,"bridge-error.txt"),e.ToString());Environment.ExitCode=1;}}).GetAwaiter().GetResult();return;}if(args.Contains("--reset-speech-models")){Task.Run(()=>WinMmMidi.RunMidiTests()).GetAwaiter().GetResult();return;}if(args.Contains("--cleanup-speech-updates")){SelfTest.RunSuite(args.Where(arg=>arg!="--cleanup-speech-updates").ToArray());return;}
// Only the first occurrence of each flag counts, and a flag given as the last argument is ignored.
int i=Array.IndexOf(args,"--source");int f=Array.IndexOf(args,"--format");if(i>=0&&i+1<args.Length)StartSource=args[i+1];if(f>=0&&f+1<args.Length)StartFormat=args[f+1];Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new MainForm());}
}
}
