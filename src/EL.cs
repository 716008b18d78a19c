/*
 * Converts timecode strings to seconds, runs self-tests for the window, the timecode decoder, the
 * SysEx builder, pairing and subtitle loading, and makes sure a MIDI receive port exists.
 * TimecodeParser does no arithmetic of its own. It packs the fields into a MIDI Time Code
 * full-frame message and reads the result back from a TimecodeReceiver, so parsed strings and live
 * MIDI are decoded the same way. SelfTest drives the main window through reflection: it calls the
 * private Tick method after each change and compares document string references to tell whether
 * the document was rebuilt. LantebexBridge returns the receive port name once the port is listed,
 * starting an external service and polling for the port when it is not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using App.Memory;
using static System.Environment;
using static System.IO.Path;

namespace App {
    /// <summary>
    /// Has no state of its own; each call builds a new receiver, so calls don't affect each other.
    /// </summary>
    internal static class TimecodeParser {
        /// <summary> Converts a timestamp in the format "HH:mm:ss:ff" into the amount of seconds. </summary>
		/// <exception cref="InvalidOperationException"/>
        internal static double ParseSeconds(string s, int rate) {
            // Hours may be one or two digits and the other fields exactly two; a null input is
            // matched as an empty string and so fails with the same exception.
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(s ?? "", @"^(\d{1,2}):(\d{2}):(\d{2}):(\d{2})$");
            if (!match.Success) {
                throw new InvalidOperationException("Invalid SubtRec-LANTEBEX timestamp.");
            }
            
            TimecodeReceiver receiver = new();
            
            int hr = int.Parse(match.Groups[1].Value);
            int min = int.Parse(match.Groups[2].Value);
            int sec = int.Parse(match.Groups[3].Value);
            int fr = int.Parse(match.Groups[4].Value);
            
            // Only hours are bounded here. Minutes, seconds and frames go to the receiver
            // unchecked, and its HasTime decides whether they are accepted.
            if (hr > 23) {
                throw new InvalidOperationException("Invalid SubtRec-LANTEBEX hours. LANTEBEX only supports 24-hr timecode.");
            }
            
            // Builds a ten-byte full-frame SysEx (F0 7F 7F 01 01 hh mm ss ff F7) with the rate
            // packed into the hours byte, then decodes it at timestamp 0.
            receiver.ProcessFullFrame([0xf0,0x7f,0x7f,0x01,0x01,(byte)(hr | (rate << 5)),(byte)min,(byte)sec,(byte)fr,0xf7], 0);
            if (!receiver.HasTime) {
                // Rate code bits 5–6 of the hours byte come from rate, the two-bit LANTEBEX
                // rate code (0–3), not a frame count. For example, hr = 2 and rate = 3 give 0x02 |
                // 0x60 = 0x62.
                throw new InvalidOperationException("The answer should have a time.");
            }
            
            // In the suite, "00:00:12:15" gives 12.625 at rate 0 (15/24) and 12.6 at rate 1
            // (15/25), and "01:00:00:00" at rate 2 comes out about 3.6 ms short of 3600.
            return receiver.Seconds;
        }
    }
    
    /// <summary>
    /// Both entry points stop at the first failed check by throwing. RunWindowTests checks when the
    /// window rebuilds its document; RunSuite checks the decoding and loading code and writes a
    /// summary file.
    /// </summary>
    internal static class SelfTest {
        internal static void RunWindowTests() {
            // The window is created before the try, so a failing constructor leaves nothing to
            // dispose; once the window exists, finally disposes it whichever check fails.
            ReflectionTarget target = default;
            target.window = new MainForm();
            try {
                target.type = typeof(MainForm);
                JsonNode settings = JsonNode.Parse("{\"values\":{\"r\":8,\"s\":13,\"x\":1920,\"y\":1080},\"warnings\":{}}");
                // Private fields are replaced through reflection, so Tick runs on fixed settings
                // and a fixed document rather than loaded ones.
                target.type.GetField("settings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target.window, settings);
                target.type.GetField("document", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target.window, JsonNode.Parse("{\"a\":{\"r\":11,\"s\":5,\"t\":0},\"b\":{\"r\":9,\"s\":9,\"t\":2},\"c\":{\"r\":10,\"s\":9,\"t\":3},\"d\":{\"r\":10,\"s\":12,\"t\":4},\"e\":{\"r\":9,\"s\":8,\"t\":5},\"f\":{\"r\":10,\"s\":7,\"t\":6},\"g\":{\"r\":10,\"s\":10,\"t\":7},\"h\":{\"r\":9,\"s\":10,\"t\":8},\"i\":{\"r\":14,\"s\":11,\"t\":9},\"j\":{\"r\":12,\"s\":8,\"t\":10},\"k\":{\"r\":12,\"s\":7,\"t\":11}}"));
                BridgeServer server = (BridgeServer)target.type.GetField("server", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(target.window);
                MidiInput midi = (MidiInput)target.type.GetField("midi", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(target.window);
                // The first Tick may rebuild. After it, 100 more Ticks must leave server.Document
                // as the same string instance, and ReferenceEquals checks this to show that no
                // rebuild happened.
                InvokeUpdate(ref target);
                string previous = server.Document;
                for (int i = 0; i < 100; i++) {
                    InvokeUpdate(ref target);
                }
                Verify(ReferenceEquals(previous, server.Document), "The non-random document changed while requested to be consistent.");
                
                // Sets one settings entry to false and another to the send-port name, then marks
                // the tablet document dirty, so the next Tick must produce a new string.
                settings[qa.Resources.El()] = false;
                settings[qa.Resources.EM()] = LantebexBridge.SendPort;
                target.type.GetField("tabletDocumentDirty", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target.window, true);
                InvokeUpdate(ref target);
                Verify(!ReferenceEquals(previous, server.Document), "The time did not update after receiving a Stop All SysEx.");
                previous = server.Document;
                // Feeds a full frame with hours byte 0x60 (hour 0, rate code 3) at 00:00:00:00
                // straight into the window's decoder, stamped with midi.Now so that it counts as
                // current.
                midi.Decoder.ProcessFullFrame([0xf0,0x7f,0x7f,0x01,0x01,0x60,0x00,0x00,0x00,0xf7], midi.Now);
                InvokeUpdate(ref target);
                Verify(!ReferenceEquals(previous, server.Document) && JsonNode.Parse(server.Document)["b"]["s"].GetValue<bool>(), "The timing display didn't refresh, or the sequence display didn't restart after receiving a Full Quarter-Frame SysEx at frame 0.");
                
                previous = server.Document;
                InvokeUpdate(ref target);
                Verify(ReferenceEquals(previous, server.Document), "The non-random document changed while requested to be consistent.");
                // Replacing the decoder drops its time, so the next Tick must set the "s" flag of
                // entry "b" back to false.
                midi.Decoder = new();
                InvokeUpdate(ref target);
                Verify(!JsonNode.Parse(server.Document)["b"]["s"].GetValue<bool>(), "The Random Time display setting didn't refresh after the decoder was reset.");
                
                Console.WriteLine("Unit tests done.");
            } finally {
                target.window?.Dispose();
            }
        }
        
        internal static void RunSuite(string[] paths) {
            TimecodeReceiver decoder = new();
            
            // The builder keeps state: the arguments that produce a message on one call return
            // null on the next, and rejected inputs also return null.
            SysexBuilder builder = new();
            VerifyOrThrow(builder.TryBuildMessage(0x10f17f00, 0x00)[1] == 0x7f, "Not an invalid timestamp.");
            VerifyOrThrow(builder.TryBuildMessage(0x11f17f00, 0x00) == null, "Invalid text accepted (≥24 hr).");
            VerifyOrThrow(builder.TryBuildMessage(0x30167f7f, 0x01016105) == null, "Invalid width static accepted.");
            VerifyOrThrow(builder.TryBuildMessage(0x30320c00, 0x00).SequenceEqual(new byte[] {0xf0,0x7f,0x7f,0x01,0x01,0x61,0x05,0x0c,0x00,0xf7}), "Valid timestamp rejected.");
            VerifyOrThrow(builder.TryBuildMessage(0x30320c00, 0x00) == null, "Duplicate timestamp accepted.");
            
            // 0x61 is hour 1 with rate code 3, so 01:05:12:00 gives 3600 + 300 + 12 = 3912 s. The
            // suite also expects that a full frame does not make the decoder report recent
            // activity.
            decoder.ProcessFullFrame(new byte[] {0xf0,0x7f,0x7f,0x01,0x01,0x61,0x05,0x0c,0x00,0xf7}, 1);
            VerifyOrThrow(decoder.HasTime && Math.Abs(decoder.Seconds - 3_912) < .001 && !decoder.IsRecentlyActive(1), "The initial timestamp was not read correctly.");
            VerifyOrThrow(TimecodeParser.ParseSeconds("00:00:00:00", 3) == 0, "Midnight should be zero seconds.");
            VerifyOrThrow(decoder.Seconds - TimecodeParser.ParseSeconds("01:00:00:00", 3) == 312, "SusQtr and SubtRec-LANTEBEX get out of sync.");
            
            decoder = new();
            // Quarter-frame values in MIDI Time Code order: frame low and high, seconds low and
            // high, minutes low and high, hours low, then hours high with the rate code (0x6
            // carries rate 3 in bits 1–2). Each byte has the piece number in its upper nibble.
            int[] fields = [0, 0, 0x0c, 0, 5, 0, 1, 0x06];
            for (int piece = 0; piece < 8; piece++) {
                decoder.ProcessQuarterFrame((piece << 4) | fields[piece], 2 + (piece * 0.008));
            }
            // 3912.0667 is 3912 s plus two frames at 30 fps, the two-frame lag of a complete
            // quarter-frame cycle in MIDI Time Code. Activity must count as recent at 2.06 but not
            // at 3.
            VerifyOrThrow(Math.Abs(decoder.Seconds - 3_912.0666666666666) < .0001 && decoder.IsRecentlyActive(2.06) && !decoder.IsRecentlyActive(3), "Didn't read all eight timing fields.");
            
            long revision = decoder.Revision;
            decoder.ProcessFullFrame([0xf0,0x7f,0x7f,0x01,0x01,0x61,0x00,0x00,0x00,0xf7], 3);
            VerifyOrThrow(decoder.Revision > revision && decoder.Seconds == 3_600, "Timing at 53:72:05:00 should be midnight.");
            
            decoder.ProcessFullFrame([0xf0,0x7f,0x7f,0x01,0x01,0x40,0x01,0x00,0x00,0xf7], 4);
            VerifyOrThrow(decoder.Seconds == 3_600, "Timing at 16:02:05:00 should still be midnight.");
            
            VerifyOrThrow(Math.Abs(TimecodeParser.ParseSeconds("01:00:00:00", 2) - 3_599.9964) < .001, "One hour of drop-frame timecode should be 3.6 ms short of an hour.");
            VerifyOrThrow(TimecodeParser.ParseSeconds("00:00:12:15", 0) == 12.625, "12:15 at 24 fps is 12.625 s.");
            VerifyOrThrow(TimecodeParser.ParseSeconds("00:00:12:15", 1) == 12.6, "12:15 at 25 fps is 12.6 s.");
            
            decoder = new();
            // Sending pieces 7 down to 0 is reverse play, so the decoder must report Direction -1
            // and subtract the two frames instead, giving 3911.9333.
            for (int piece = 7; piece >= 0; piece--) {
                decoder.ProcessQuarterFrame((piece << 4) | fields[piece], 5 + ((7 - piece) * 0.008));
            }
            VerifyOrThrow(decoder.Direction == -1 && Math.Abs(decoder.Seconds - 3_911.9333333333334) < .0001, "Always reverse direction if reverse timing SysEx is received.");
            VerifyOrThrow(Math.Abs(decoder.EstimateSecondsAt(6) - decoder.EstimateSecondsAt(7)) < .0001, "Forward timing only needs changed fields to be updated.");
            
            decoder = new();
            // Only pieces 0 to 6 are sent, so no cycle is complete and HasTime must stay false.
            for (int piece = 0; piece < 7; piece++) {
                decoder.ProcessQuarterFrame((piece << 4) | fields[piece], 8 + (piece * 0.008));
            }
            VerifyOrThrow(!decoder.HasTime, "No time should be returned if only seven SysEx are received in a 8 ms window at frame zero, because overlap from the previous second might occur.");
            
            // A piece 0 and then a piece 7 sent about 10 ms apart must not be combined with the
            // pieces sent at time 8 into a time.
            decoder.ProcessQuarterFrame(0, 9);
            decoder.ProcessQuarterFrame(0x76, 9.01);
            VerifyOrThrow(!decoder.HasTime, "Resumed the 8 ms window.");
            
            // Checks that pairing returns a node whose Type is "Image", that an empty token fails,
            // that authorizing by the stored Name succeeds, and that a pairing token only works
            // for the client id it was issued to.
            AccessControl access = new(null, null);
            VerifyOrThrow(access.RequestPairing("a", "b", "c", "d", "e")["Type"].GetValue<string>() == "Image", "Data Track count was not parsed.");
            VerifyOrThrow(!access.IsAuthorized("a", "b", ""), "An empty Data Track was accepted.");
            VerifyOrThrow(access.Authorize("a", access.GetStatus("a")["Name"].GetValue<string>(), true), "Name was not preserved.");
            string token = access.RequestPairing("a", "b", "c", "d", "e")["@typeorder"].GetValue<string>();
            VerifyOrThrow(access.IsAuthorized("a", "b", token) && !access.IsAuthorized("backup", "b", token), "Data Track was not parsed.");
            
            string errors = "";
            // The frame rate is passed in: 12 frames at 24 fps add 0.5 s, so 00:01:02:12 is 62.5;
            // 10 frames at 25 fps add 0.4 s, so 01:01:02:10 is 3662.4.
            VerifyOrThrow(SubtitleLoader.ParseTimecode("00:00:16:00", 30) == 16, "User should be able to change framerate.");
            VerifyOrThrow(SubtitleLoader.ParseTimecode("00:01:02:12", 24) == 62.5, "Euroview should be fixed 24 fps.");
            VerifyOrThrow(SubtitleLoader.ParseTimecode("01:01:02:10", 25) == 3_662.4, "MultiScreen should be fixed 25 fps.");
            bool caught = false;
            // Frame 25 does not exist at 25 fps.
            try {
                SubtitleLoader.ParseTimecode("01:01:02:25", 25);
            } catch (InvalidOperationException) {
                caught = true;
            }
            VerifyOrThrow(caught, "MultiScreen timestamp is invalid, and should throw an exception.");
            
            // The stylesheet name works as a flag, not an input file. If it appears in paths, the
            // third Load argument becomes "a" instead of null and the area check is added; the
            // loop skips the name itself.
            bool bbcStreaming = Array.IndexOf(paths, "BBC-SubRec.xslt") >= 0;
            foreach (string path in paths) {
                if (path == "BBC-SubRec.xslt") {
                    continue;
                }
                
                // Hashing before and after Load checks that loading leaves the file byte-for-byte
                // unchanged.
                string hashBefore = ComputeFileHash(path);
                JsonNode node = JsonSerializer.SerializeToNode<object>(SubtitleLoader.Load(path, "", bbcStreaming ? "a" : null, 30, null));
                VerifyOrThrow(node[qa.Resources.ds()].AsArray().Count > 0, "There are no stream elements in the converted repeated text.");
                VerifyOrThrow(hashBefore == ComputeFileHash(path), "The file really changed while reading the XML file.");
                
                // Only distinct, non-blank area references are counted, so two elements naming the
                // same area count once.
                HashSet<string> usedAreas = [];
                foreach (JsonNode streamElement in node[qa.Resources.ds()].AsArray()) {
                    string areaReference = streamElement[qa.Resources.cv()]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(areaReference)) {
                        usedAreas.Add(areaReference);
                    }
                }
                
                // Each summary line starts with a newline, so the file begins with an empty line.
                // Element 0 exists because an empty array already failed the count check above.
                errors += $"{NewLine}{GetFileName(path)}: {node[qa.Resources.ds()].AsArray().Count:d} Data Tracks, {usedAreas.Count:d} Areas, {node[qa.Resources.ds()][0][qa.Resources.EO()]} first (ImageSub)";
                if (bbcStreaming) {
                    VerifyOrThrow(usedAreas.Count > 0, "There are no Areas used, so static width can't be calculated.");
                }
            }
            // WriteAllText replaces any earlier errors.txt in Program.Data.
            File.WriteAllText(Combine(Program.Data, "errors.txt"), errors);
        }
        
        /// <summary>
        /// Tick is private, so it is found and called through reflection. Renaming it or the fields
        /// read above makes GetMethod or GetField return null, and the failure shows only at run
        /// time.
        /// </summary>
        private static void InvokeUpdate(ref ReflectionTarget target) {
            target.type.GetMethod("Tick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(target.window, null);
        }
        
        /// <summary>
        /// Both helpers throw a plain Exception with the message when the condition is false,
        /// ending the current suite at the first failed check.
        /// </summary>
        internal static void Verify(bool condition, string message) {
            if (!condition) {
                throw new Exception(message);
            }
        }
        
        internal static void VerifyOrThrow(bool condition, string message) {
            if (!condition) {
                throw new Exception(message);
            }
        }
        
        /// <summary>
        /// Opens the file for reading while letting other processes read and write it, so a file
        /// held open elsewhere can still be hashed. The upper-case hex strings are compared as
        /// text.
        /// </summary>
        internal static string ComputeFileHash(string path) {
            using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        
        /// <summary>
        /// Auto layout lets the runtime order the two fields; the struct is passed by ref to
        /// InvokeUpdate rather than copied.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ReflectionTarget {
            public Type type;
            public MainForm window;
        }
    }
    
    internal static class LantebexBridge {
        /// <summary> Name of the MIDI port that timecode is sent to. </summary>
        internal const string SendPort = "Subtitle Prompter LANTEBEX Send";
        
        /// <summary> Name of the MIDI port that timecode is received from. Windows lists MIDI ports by
        /// their first 31 characters, so the name is no longer than that. </summary>
        internal const string ReceivePort = "Subtitle Prompter LANTEBEX Recv";
        
        /// <summary> Whether the receiving MIDI port is available. </summary>
        private static bool IsPortAvailable() {
            // The device list is read fresh on each call, so the poll below sees a port that
            // appears after the service starts.
            return MidiInput.ListDevices().Contains(ReceivePort);
        }
        
        /// <summary>
        /// Returns at once if the port is already listed. Otherwise it starts the service
        /// executable once, waits up to 8 s for it to exit, logs its output, and then polls for the
        /// port.
        /// </summary>
        internal static async Task<string> RunBridgeAsync() {
            if (IsPortAvailable()) {
                return ReceivePort;
            }
            const int timeout = 8_000;
            
            // The executable is looked for only in this fixed Program Files location, and a
            // missing file fails before anything is started.
            string path = Combine([GetFolderPath(SpecialFolder.ProgramFiles), "Audio", "loopMIDI", "bin", "loopmidiservice.exe"]);
            if (!File.Exists(path)) {
                throw new InvalidOperationException("Loop MIDI is not installed. LANTEBEX receive is not available without it.");
            }
            
            ProcessStartInfo subscriptionStartInfo = new(path) {UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true};
            // ArgumentList passes each entry as a separate argument, so port names containing
            // spaces reach the process whole.
            foreach (string arg in new string[] {"-subscribe-immediate", SendPort, "stop", "stop", "-subscribe-immediate", ReceivePort, "stop", "stop", "-subscribe-initialize", ReceivePort}) {
                subscriptionStartInfo.ArgumentList.Add(arg);
            }
            
            using Process subscriptionWorker = Process.Start(subscriptionStartInfo) ?? throw new InvalidOperationException("Unable to start the loopMIDI subscription request.");
            // Both pipes are read before waiting for exit; otherwise a process that fills an
            // unread pipe buffer would block and never exit.
            Task<string> standardOutput = subscriptionWorker.StandardOutput.ReadToEndAsync();
            Task<string> standardError = subscriptionWorker.StandardError.ReadToEndAsync();
            Task exit = subscriptionWorker.WaitForExitAsync();
            // For example, if the process is still running after 8,000 ms, the delay task finishes
            // first and the process is killed.
            if (await Task.WhenAny(exit, Task.Delay(timeout)) != exit) {
                try {
                    // Kill can throw InvalidOperationException if the process exits between the
                    // timeout and this call; that case is ignored.
                    subscriptionWorker.Kill();
                } catch (InvalidOperationException) {
                } // Ignore the exit race.
                
                // Waiting for exit and for both reads lets the pipes close before the exception
                // leaves and the using block disposes the process.
                await subscriptionWorker.WaitForExitAsync();
                _ = await Task.WhenAll(standardOutput, standardError);
                
                throw new TimeoutException("Waited for MIDIInitializer.exe to send its subscribe request, but it has not exited yet. Ensure loopMIDI is installed and the loopMIDIService is enabled. If there is an error message, check the log file to see what the problem is and if you can easily fix it.");
            }
            
            string logPath = Combine(Program.Data, "Loop MIDI.log");
            string startTime = DateTime.Now.ToString();
            string log = await standardOutput, error = await standardError;
            // Appends instead of replacing, so each start adds a local-time stamp followed by the
            // process's stdout and stderr.
            File.AppendAllText(logPath, startTime + "\nStdout:\n" + log + error + NewLine);
            
            // 20 tries 100 ms apart give the port about 2 s to appear after the service exits.
            for (int attempt = 0; attempt < 20; attempt++) {
                if (IsPortAvailable()) {
                    return ReceivePort;
                }
                await Task.Delay(100);
            }
            throw new InvalidOperationException("Started loopMIDIService, but loopMIDI.xml was not written within 2 s.");
        }
    }
}
