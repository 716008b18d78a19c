/*
 * Plays a video through LibVLC with no interface, title or on-screen display, then checks that
 * playback starts, that a seek made while paused lands near five seconds, and that resuming moves
 * past it. Success leaves a vlc-ok.txt marker, and any failed check throws.
 */
using LibVLCSharp.Shared;

namespace App;

internal static class PlaybackTest
{
internal static void PlayFile(string video)
{
Core.Initialize();
using var library = new LibVLC("--intf=dummy", "--no-video-title-show", "--no-osd");
using var player = new MediaPlayer(library);
using var media = new Media(library, new Uri(Path.GetFullPath(video)));
if (!player.Play(media)) throw new Exception("VLC could not start the automation movie.");
var deadline = DateTime.UtcNow.AddSeconds(20);
while (player.Time < 500 && DateTime.UtcNow < deadline && player.State != VLCState.Error) Thread.Sleep(100);
if (player.Time < 500) throw new Exception("VLC only reached " + player.State);
player.SetPause(true); player.Time = 5000; Thread.Sleep(500);
if (Math.Abs(player.Time - 5000) > 500) throw new Exception("Paused seek failed.");
player.SetPause(false); Thread.Sleep(700);
if (player.Time <= 5000) throw new Exception("Playback did not resume.");
player.Stop();
File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "vlc-ok.txt"), "ok");
}
}
