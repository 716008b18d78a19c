/*
 * Hosts a WebView2 page, a MIDI timecode input, an optional video panel, a caption overlay window
 * and a bridge server, and keeps them in step. OnShown starts the server and MIDI, sets up
 * WebView2 with navigation limited to one URI prefix, then starts a 33 ms timer. OnWebMessage
 * dispatches page requests by their type string and answers each with a reply tagged with the
 * request id. On each tick, Tick drains MIDI, works out the current time against the configured
 * offset, drives the video and overlay, finds the current, previous and next cue, and publishes
 * the state to the page and the server. The settings object, the cue document, the revision
 * counter and the dirty flag are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Dialogue;

namespace App
{
	internal sealed class MainForm : Form
	{
		/// <summary>
		/// Created on the first video file open and bound to videoSurface; every other use is
		/// null-conditional.
		/// </summary>
		private VlcPlayer video;
		/// <summary>
		/// Loaded in the constructor; the settings message replaces the whole object only after its
		/// checks pass.
		/// </summary>
		private JsonObject settings;
		/// <summary>
		/// Bumped on document, MIDI and settings changes; Tick adds the decoder's own revision to
		/// it, so the page sees a change from either side.
		/// </summary>
		private long revision;
		/// <summary>
		/// The seekEnabled value last built into server.Document; a change forces a rebuild on the
		/// next tick.
		/// </summary>
		private bool tabletSeek;
		/// <summary>
		/// Set by the first message type in OnWebMessage; until then Tick still updates the server
		/// but posts nothing to the page.
		/// </summary>
		private bool ready;
		/// <summary>
		/// Stops a second import from starting while one is running; cleared in ImportAsync's
		/// finally block.
		/// </summary>
		private bool importing;
		private bool fullscreen;
		private CaptionWindow overlay;
		/// <summary>
		/// Last frame object sent by the page; Tick writes the time text into it and hands it to
		/// the overlay on every tick.
		/// </summary>
		private JsonObject overlayFrame;
		/// <summary>
		/// Window bounds saved on entering fullscreen and restored on leaving it.
		/// </summary>
		private Rectangle restoreBounds;
		private readonly WebView2 web = new WebView2
		{
			Dock = DockStyle.Fill
		};
		private readonly Panel videoSurface = new Panel
		{
			BackColor = Color.Black,
			Visible = false
		};
		private readonly MidiInput midi = new();
		private readonly LicenseChecker license = new();
		private readonly BridgeServer server = new();
		/// <summary>
		/// 33 ms gives about 30 ticks per second; started only once WebView2 is ready.
		/// </summary>
		private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer
		{
			Interval = 33
		};
		/// <summary>
		/// Starts with two empty arrays and two string entries; ImportAsync replaces the whole
		/// object.
		/// </summary>
		private JsonObject document = new JsonObject
		{
			{
				qa.Resources.ds(),
				new JsonArray()
			},
			{
				qa.Resources.dT(),
				new JsonArray()
			},
			{
				qa.Resources.dt(),
				qa.Resources.aJ()
			},
			{
				qa.Resources.dU(),
				qa.Resources.aJ()
			}
		};
		/// <summary>
		/// True at start so the first tick builds server.Document.
		/// </summary>
		private bool tabletDocumentDirty = true;
		private string midiStartupError = qa.Resources.aJ();
		/// <summary>
		/// Returns the first of three candidate paths that exists (next to the executable, a path
		/// relative to the base directory, under LocalApplicationData), else the resource fallback;
		/// the file checks run again on every access.
		/// </summary>
		private static string LicenseHelper => new string[3]
		{
			Path.Combine(AppContext.BaseDirectory, qa.Resources.dO()),
			Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, qa.Resources.@do(), qa.Resources.dO())),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), qa.Resources.dN(), qa.Resources.dP(), qa.Resources.dO())
		}.FirstOrDefault((Func<string, bool>)File.Exists) ?? qa.Resources.aJ();
		internal MainForm()
		{
			AutoScaleDimensions = new SizeF(96f, 96f);
			AutoScaleMode = AutoScaleMode.Dpi;
			Text = qa.Resources.du();
			Width = 1180;
			Height = 730;
			MinimumSize = new Size(900, 620);
			// A missing file, bad JSON or a root that is not an object all end in the catch with
			// empty settings.
			try
			{
				settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Program.Data, qa.Resources.dV())))!.AsObject();
			}
			catch
			{
				settings = new JsonObject();
			}
			if (settings[qa.Resources.dv()] == null)
			{
				settings[qa.Resources.dv()] = qa.Resources.dW();
			}
			// For a start source with one of the two accepted formats, writes a per-source entry
			// of format and frame rate, replacing any entry already there; ImportAsync reads it
			// back.
			if (Program.StartSource.Length > 0 && (Program.StartFormat == qa.Resources.dw() || Program.StartFormat == qa.Resources.dX()))
			{
				if (settings[qa.Resources.dx()] == null)
				{
					settings[qa.Resources.dx()] = new JsonObject();
				}
				var cachedFormat = settings[qa.Resources.dx()]!.AsObject();
				cachedFormat[Program.StartSource] = new JsonObject
				{
					{
						qa.Resources.dY(),
						Program.StartFormat
					},
					{
						qa.Resources.dy(),
						qa.Resources.dZ()
					}
				};
			}
			// Adding the panel first and bringing the page to the front puts the page above the
			// video panel in z-order; the layout message repeats BringToFront.
			Controls.Add(videoSurface);
			Controls.Add(web);
			web.BringToFront();
			// Seek requests from the server go through RequestSeek, which moves them onto the UI
			// thread.
			server.Locate = RequestSeek;
			Shown += OnShown;
			FormClosed += OnFormClosed;
		}
		/// <summary>
		/// A null node gives the fallback; a node that is not a JSON string makes GetValue throw.
		/// </summary>
		private static string ReadString(JsonNode node, string fallback = "")
		{
			return node?.GetValue<string>() ?? fallback;
		}
		/// <summary>
		/// Reads the value through ToString with the invariant culture, so numbers and numeric
		/// strings both parse; missing, unparseable, NaN or infinite values give 100, others are
		/// clamped, e.g. 250 gives 200 and 30 gives 50.
		/// </summary>
		private static double ReadPercent(JsonNode node, string key)
		{
			return !double.TryParse(node?[key]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) ? 100.0 : Math.Clamp(value, 50.0, 200.0);
		}
		/// <summary>
		/// Open flag plus the stored overlay options, built the same way as in the monitor query
		/// except for the monitor fallback.
		/// </summary>
		private object OverlayState()
		{
			return new PreviewOptions<bool, string, string, double, double, bool>(overlay != null, ReadString(settings[qa.Resources.dp()], qa.Resources.aJ()), ReadString(settings[qa.Resources.dQ()], qa.Resources.dq()), ReadPercent(settings, qa.Resources.dR()), ReadPercent(settings, qa.Resources.dr()), settings[qa.Resources.dS()]?.GetValue<bool>() ?? false);
		}
		private string[] ListInputs()
		{
			// Distinct drops repeated device names.
			return MidiInput.ListDevices().Distinct().ToArray();
		}
		/// <summary>
		/// Messages are dropped while the form is being disposed or before EnsureCoreWebView2Async
		/// has completed.
		/// </summary>
		private void PostMessage(object message)
		{
			if (!IsDisposed && !Disposing && web.CoreWebView2 != null)
			{
				web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
			}
		}
		private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
		{
			// Messages from any source outside the allowed prefix are ignored, and so is text that
			// fails to parse, with no reply sent.
			if (!e.Source.StartsWith(qa.Resources.Ox(), StringComparison.Ordinal))
			{
				return;
			}
			JsonNode msg;
			try
			{
				msg = JsonNode.Parse(e.WebMessageAsJson);
			}
			catch
			{
				return;
			}
			// Read before the try so a failure reply can carry the same id.
			string id = ReadString(msg[qa.Resources.aQ()], qa.Resources.aJ());
			try
			{
				object result = null;
				string type = ReadString(msg[qa.Resources.fS()], qa.Resources.aJ());
				if (type == qa.Resources.oc())
				{
					// Marks the page ready and returns the launch snapshot: settings, MIDI inputs,
					// server addresses, document, start source, open port and any startup error.
					ready = true;
					result = new LaunchState<JsonObject, string[], string[], JsonObject, string, string, string>(settings, ListInputs(), server.GetLocalAddresses(), document, Program.StartSource, midi.Port, midiStartupError);
				}
				else if (type == qa.Resources.oD())
				{
					result = OverlayState();
				}
				else if (type == qa.Resources.oE())
				{
					result = MidiOutput.ListMidiOutputs();
				}
				else if (type == qa.Resources.oe())
				{
					// A missing value becomes NaN, which SeekAsync rejects.
					await SeekAsync(msg[qa.Resources.oP()]?.GetValue<double>() ?? double.NaN);
					result = new SentMessage<bool>(true);
				}
				else if (type == qa.Resources.oF())
				{
					using (OpenFileDialog dialog = new OpenFileDialog
					{
						Title = qa.Resources.op(),
						Filter = qa.Resources.oQ(),
						CheckFileExists = true
					})
					{
						if (dialog.ShowDialog(this) == DialogResult.OK)
						{
							// The player's Error event is marshalled with BeginInvoke before
							// posting, so the reply is sent from the UI thread.
							if (video == null)
							{
								video = new VlcPlayer(videoSurface.Handle);
								video.Error += error =>
								{
									if (!IsDisposed)
									{
										BeginInvoke(new Action(() => PostMessage(new ErrorResult<string>(error))));
									}
								};
							}
							video.Open(dialog.FileName);
							// If the dialog is cancelled, result stays null and the reply still
							// reports success.
							result = new NamedUrl<string, string>(qa.Resources.oq(), Path.GetFileName(dialog.FileName));
						}
					}
				}
				else if (type == qa.Resources.oH())
				{
					// Page coordinates are multiplied by zoom and DPI/96 to get device pixels;
					// e.g. zoom 1.25 at 144 DPI gives 1.875, so x 100 becomes 188, and width and
					// height are at least 1.
					double scale = web.ZoomFactor * DeviceDpi / 96.0;
					int Scaled(string key) => (int)Math.Round((msg[key]?.GetValue<double>() ?? 0.0) * scale);
					videoSurface.Bounds = new Rectangle(Scaled(qa.Resources.DK()), Scaled(qa.Resources.oR()), Math.Max(1, Scaled(qa.Resources.@or())), Math.Max(1, Scaled(qa.Resources.oS())));
					video?.ApplyAspectCrop(ReadString(msg[qa.Resources.os()], qa.Resources.EI()), videoSurface.Width, videoSurface.Height);
					videoSurface.Visible = msg[qa.Resources.oT()]?.GetValue<bool>() ?? false;
					web.BringToFront();
					// Layout messages get no reply.
					return;
				}
				else if (type == qa.Resources.oI())
				{
					// Each monitor label is built from its 1-based index and its width and height,
					// with a suffix for the primary screen; the stored monitor falls back to the
					// primary screen's device name.
					result = new MonitorSettings<IEnumerable<LabeledId<string, string>>, bool, string, string, double, double, bool>(
						Screen.AllScreens.Select((screen, index) => new LabeledId<string, string>(screen.DeviceName, $"{index + 1}{qa.Resources.eW()}{screen.Bounds.Width}{qa.Resources.OY()}{screen.Bounds.Height}" + (screen.Primary ? qa.Resources.Oy() : qa.Resources.aJ()))),
						overlay != null,
						ReadString(settings[qa.Resources.dp()], Screen.PrimaryScreen.DeviceName),
						ReadString(settings[qa.Resources.dQ()], qa.Resources.dq()),
						ReadPercent(settings, qa.Resources.dR()),
						ReadPercent(settings, qa.Resources.dr()),
						settings[qa.Resources.dS()]?.GetValue<bool>() ?? false);
				}
				else if (type == qa.Resources.EK())
				{
					Screen target = Screen.AllScreens.FirstOrDefault(screen => screen.DeviceName == ReadString(msg[qa.Resources.OZ()], qa.Resources.aJ()));
					bool? value = msg[qa.Resources.lj()]?.GetValue<bool>();
					// With no matching screen and no request to open, the overlay is closed; a
					// request to open on an unknown screen throws; otherwise the options are saved
					// and the overlay is opened, updated or closed.
					if (target == null && value != true)
					{
						overlay?.Close();
						overlay = null;
						result = OverlayState();
					}
					else
					{
						if (target == null)
						{
							throw new InvalidOperationException(qa.Resources.ot());
						}
						settings[qa.Resources.dp()] = target.DeviceName;
						// Any mode other than the one value is stored as the other value.
						settings[qa.Resources.dQ()] = (ReadString(msg[qa.Resources.oU()], qa.Resources.aJ()) == qa.Resources.da() ? qa.Resources.da() : qa.Resources.dq());
						settings[qa.Resources.dR()] = ReadPercent(msg, qa.Resources.ou());
						settings[qa.Resources.dr()] = ReadPercent(msg, qa.Resources.oV());
						settings[qa.Resources.dS()] = (msg[qa.Resources.ov()]?.GetValue<bool>() ?? false);
						SaveSettings();
						if (value == true)
						{
							// A new window is made only when none is open or the monitor differs;
							// otherwise the open one is reused and only its options change.
							if (overlay == null || overlay.Monitor != target.DeviceName)
							{
								overlay?.Close();
								overlay = new CaptionWindow(target);
								overlay.Show();
							}
							overlay.OnlyTime = ReadString(settings[qa.Resources.dQ()], qa.Resources.aJ()) == qa.Resources.da();
							overlay.ShowPrevious = settings[qa.Resources.dS()]?.GetValue<bool>() ?? false;
							overlay.CueScale = ReadPercent(settings, qa.Resources.dR()) / 100.0;
							overlay.TimeScale = ReadPercent(settings, qa.Resources.dr()) / 100.0;
						}
						else
						{
							overlay?.Close();
							overlay = null;
						}
						result = OverlayState();
					}
				}
				else if (type == qa.Resources.ok())
				{
					// Frames are kept only while an overlay is open; no reply is sent.
					if (overlay != null && msg[qa.Resources.oW()] is JsonObject frame)
					{
						overlayFrame = frame;
					}
					return;
				}
				else if (type == qa.Resources.oL())
				{
					Process.Start(new ProcessStartInfo(qa.Resources.ow())
					{
						UseShellExecute = true
					});
				}
				else if (type == qa.Resources.od())
				{
					using (InstalledFontCollection fonts = new InstalledFontCollection())
					{
						// Font family names, sorted; the collection is disposed after the names
						// are copied.
						result = fonts.Families.Select(family => family.Name).OrderBy(name => name).ToArray();
					}
				}
				else if (type == qa.Resources.ol())
				{
					// The helper call runs on the thread pool and its JSON text is parsed before
					// the reply.
					result = JsonNode.Parse(await Task.Run(() => license.QueryLicense(LicenseHelper, false)));
				}
				else if (type == qa.Resources.oM())
				{
					result = JsonNode.Parse(await Task.Run(() => LicenseChecker.RunProbe(LicenseHelper)));
				}
				else if (type == qa.Resources.oN())
				{
					Process.Start(new ProcessStartInfo(qa.Resources.oX())
					{
						UseShellExecute = true
					});
				}
				else if (type == qa.Resources.om())
				{
					result = server.GetLocalAddresses();
				}
				else if (type == qa.Resources.oi())
				{
					string key = ReadString(msg[qa.Resources.HE()], qa.Resources.aJ());
					result = JsonNode.Parse(await Task.Run(() => license.ActivateLicense(LicenseHelper, key)));
				}
				else if (type == qa.Resources.oJ())
				{
					Process.Start(new ProcessStartInfo(qa.Resources.ox())
					{
						UseShellExecute = true
					});
				}
				else if (type == qa.Resources.oj())
				{
					midi.Open(ReadString(msg[qa.Resources.oY()], qa.Resources.aJ()));
					// Stores the port that actually opened, not the requested name.
					settings[qa.Resources.oY()] = midi.Port;
					SaveSettings();
					revision++;
				}
				else if (type == qa.Resources.of())
				{
					// Disposes the input and gives it a fresh decoder, so any timecode it held is
					// lost.
					midi.Dispose();
					midi.Decoder = new TimecodeReceiver();
					revision++;
				}
				else if (type == qa.Resources.EU())
				{
					// Each check throws on a bad value: the offset must parse at the current rate,
					// the format must be one of two values, and the frame rate must parse and be
					// accepted by ParseTimecode, whose result is discarded. A throw leaves the old
					// settings in place.
					JsonObject newSettings = msg[qa.Resources.EU()].DeepClone().AsObject();
					TimecodeParser.ParseSeconds(ReadString(newSettings[qa.Resources.dv()], qa.Resources.ed()), midi.Decoder.RateCode);
					if (!new[] { qa.Resources.dX(), qa.Resources.dw() }.Contains(ReadString(newSettings[qa.Resources.oy()], qa.Resources.dX())))
					{
						throw new InvalidOperationException(qa.Resources.oZ());
					}
					SubtitleLoader.ParseTimecode(qa.Resources.oz(), double.Parse(ReadString(newSettings[qa.Resources.Ih()], qa.Resources.dZ()), CultureInfo.InvariantCulture));
					settings = newSettings;
					SaveSettings();
					ApplyZoom();
					revision++;
				}
				else if (type == qa.Resources.oG())
				{
					using (OpenFileDialog dialog = new OpenFileDialog
					{
						Title = qa.Resources.PA(),
						Filter = qa.Resources.Pa(),
						CheckFileExists = true
					})
					{
						if (dialog.ShowDialog(this) == DialogResult.OK)
						{
							result = dialog.FileName;
						}
					}
				}
				else if (type == qa.Resources.oh())
				{
					result = JsonNode.Parse(await Task.Run(() => SubtitleLoader.ListTables(ReadString(msg[qa.Resources.Gp()], qa.Resources.aJ()))));
				}
				else if (type == qa.Resources.on())
				{
					// Checked before the dialog so no file prompt appears during an import;
					// ImportAsync checks again.
					if (importing)
					{
						throw new InvalidOperationException(qa.Resources.Oz());
					}
					using (OpenFileDialog dialog = new OpenFileDialog
					{
						Filter = qa.Resources.PB(),
						CheckFileExists = true
					})
					{
						if (dialog.ShowDialog(this) == DialogResult.OK)
						{
							result = await ImportAsync(dialog.FileName, qa.Resources.aJ());
						}
					}
				}
				else if (type == qa.Resources.oo())
				{
					result = await ImportAsync(ReadString(msg[qa.Resources.dt()], qa.Resources.aJ()), ReadString(msg[qa.Resources.dU()], qa.Resources.aJ()));
				}
				else if (type == qa.Resources.oO())
				{
					// A dropped file arrives as the first additional object of the message.
					if (e.AdditionalObjects.FirstOrDefault() is CoreWebView2File file)
					{
						result = await ImportAsync(file.Path, qa.Resources.aJ());
					}
				}
				else if (type == qa.Resources.oK())
				{
					result = new OkResult<bool>(server.Authorize(ReadString(msg[qa.Resources.Pb()], qa.Resources.aJ()), msg[qa.Resources.fG()]?.GetValue<bool>() ?? false));
				}
				else if (type == qa.Resources.og())
				{
					fullscreen = !fullscreen;
					if (fullscreen)
					{
						restoreBounds = Bounds;
						FormBorderStyle = FormBorderStyle.None;
						// Normal state is set before the bounds so a maximized window can take the
						// screen bounds.
						WindowState = FormWindowState.Normal;
						Bounds = Screen.FromControl(this).Bounds;
					}
					else
					{
						FormBorderStyle = FormBorderStyle.Sizable;
						Bounds = restoreBounds;
					}
					result = fullscreen;
				}
				// Every handled type that reaches here gets a success reply, including unknown
				// types, which carry a null result.
				PostMessage(new OperationResult<string, bool, object>(id, true, result));
			}
			catch (Exception ex)
			{
				// The error is appended with a local timestamp to a log file in Program.Data, then
				// returned to the page as a failure with its message.
				File.AppendAllText(Path.Combine(Program.Data, qa.Resources.Ou()), DateTime.Now.ToString() + qa.Resources.aK() + ex?.ToString() + Environment.NewLine);
				PostMessage(new FailableResult<string, bool, string>(id, false, ex.Message));
			}
		}
		/// <summary>
		/// Values from settings are used only if they match the color pattern. The three channels
		/// are parsed from characters 1–2, 3–4 and 5–6 as hex, e.g. 1A2B3C gives 26, 43 and 60.
		/// </summary>
		private JsonObject BuildStyle()
		{
			JsonObject variables = new JsonObject();
			string accent = ReadString(settings[qa.Resources.dz()], qa.Resources.aJ());
			if (Regex.IsMatch(accent, qa.Resources.EA()))
			{
				variables[qa.Resources.Ea()] = accent;
			}
			foreach (string key in new string[] { qa.Resources.EB(), qa.Resources.Eb() })
			{
				JsonNode section = settings[key];
				string color = ReadString(section?[qa.Resources.Dy()], qa.Resources.aJ());
				if (Regex.IsMatch(color, qa.Resources.EA()))
				{
					IEnumerable<int> channels = new int[] { 1, 3, 5 }.Select(index => Convert.ToInt32(color.Substring(index, 2), 16));
					// Opacity defaults to 1 and is clamped to 0..1; size defaults to 1 with a
					// maximum of 12 for the first key, and to 3 with a maximum of 50 for the
					// second.
					double opacity = Math.Clamp(section?[qa.Resources.EC()]?.GetValue<double>() ?? 1.0, 0.0, 1.0);
					double? width = section?[qa.Resources.ba()]?.GetValue<double>();
					double size = Math.Clamp(width ?? (key == qa.Resources.EB() ? 1 : 3), 0.0, key == qa.Resources.EB() ? 12 : 50);
					variables[qa.Resources.Ec() + key + qa.Resources.ED()] = qa.Resources.Ed() + string.Join(qa.Resources.dG(), channels) + qa.Resources.dG() + opacity.ToString(CultureInfo.InvariantCulture) + qa.Resources.bK();
					variables[qa.Resources.Ec() + key + qa.Resources.EE()] = size.ToString(CultureInfo.InvariantCulture) + qa.Resources.Ee();
					variables[qa.Resources.Ec() + key + qa.Resources.EF()] = qa.Resources.Ef();
				}
			}
			// A 0..100 percentage (default 50) becomes a fraction, e.g. 75 gives 0.75.
			variables[qa.Resources.EG()] = (Math.Clamp(settings[qa.Resources.Eg()]?.GetValue<double>() ?? 50.0, 0.0, 100.0) / 100.0).ToString(CultureInfo.InvariantCulture);
			return new JsonObject
			{
				[qa.Resources.EH()] = settings[qa.Resources.EH()]?.GetValue<bool>() ?? true,
				[qa.Resources.Eh()] = ReadString(settings[qa.Resources.Eh()], qa.Resources.EI()),
				[qa.Resources.Ei()] = variables
			};
		}
		/// <summary>
		/// Writes a temporary file and moves it over the target, so the settings file is replaced
		/// in one step; also marks the server document for rebuild.
		/// </summary>
		private void SaveSettings()
		{
			tabletDocumentDirty = true;
			string path = Path.Combine(Program.Data, qa.Resources.dV());
			File.WriteAllText(path + qa.Resources.EJ(), settings.ToJsonString());
			File.Move(path + qa.Resources.EJ(), path, true);
		}
		/// <summary>
		/// A percentage from 40 to 200 becomes the zoom factor, e.g. 125 gives 1.25; a failed parse
		/// leaves 0, which falls back to 1.0.
		/// </summary>
		private void ApplyZoom()
		{
			double.TryParse(settings[qa.Resources.Ej()]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var zoom);
			web.ZoomFactor = double.IsFinite(zoom) && zoom >= 40.0 && zoom <= 200.0 ? zoom / 100.0 : 1.0;
		}
		/// <summary>
		/// Clears the document and posts the empty one first, so the page empties at once. It then
		/// loads on the thread pool using the per-source format, frame rate and column map. On
		/// success the loaded result replaces the document and settings are saved; on failure the
		/// empty document stays and the exception reaches the caller.
		/// </summary>
		private async Task<object> ImportAsync(string source, string table)
		{
			if (importing)
			{
				throw new InvalidOperationException(qa.Resources.Oz());
			}
			importing = true;
			document = new JsonObject
			{
				[qa.Resources.dt()] = source,
				[qa.Resources.ds()] = new JsonArray(),
				[qa.Resources.dT()] = new JsonArray()
			};
			tabletDocumentDirty = true;
			revision++;
			PostMessage(new TypedDocument<string, JsonObject>(qa.Resources.ap(), document));
			JsonNode sourceSettings = settings[qa.Resources.dx()]?[source];
			string format = ReadString(sourceSettings?[qa.Resources.dY()], qa.Resources.dX());
			try
			{
				double fps = double.Parse(ReadString(sourceSettings?[qa.Resources.dy()], qa.Resources.dZ()), CultureInfo.InvariantCulture);
				JsonObject columns = settings[qa.Resources.oA()]?[source]?.DeepClone().AsObject();
				object imported = await Task.Run(() => SubtitleLoader.Load(source, table, format, fps, columns));
				document = JsonSerializer.SerializeToNode(imported)!.AsObject();
				SaveSettings();
				revision++;
				return document;
			}
			finally
			{
				importing = false;
			}
		}
		/// <summary>
		/// Needs decoder time, a cue whose start is within 1e-6 of cueStart, and a preroll from 0
		/// to 60. The target is offset plus cue start minus preroll, floored at 0; e.g. offset
		/// 3600, cue 12.5 and preroll 2 give 3610.5.
		/// </summary>
		private async Task SeekAsync(double cueStart)
		{
			if (!midi.Decoder.HasTime)
			{
				throw new InvalidOperationException(qa.Resources.oa());
			}
			if (!double.IsFinite(cueStart) || !document[qa.Resources.ds()].AsArray().Any(cue => Math.Abs(cue[qa.Resources.EO()].GetValue<double>() - cueStart) < 1E-06))
			{
				throw new InvalidOperationException(qa.Resources.oB());
			}
			// A failed parse leaves 0, which passes the range check; Tick reads the same key as
			// its send interval.
			double.TryParse(settings[qa.Resources.Ep()]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var preroll);
			if (!double.IsFinite(preroll) || preroll < 0.0 || preroll > 60.0)
			{
				throw new InvalidOperationException(qa.Resources.ob());
			}
			// A missing or bad device id becomes 0.
			int.TryParse(settings[qa.Resources.oC()]?.ToString(), out var deviceId);
			double target = Math.Max(0.0, TimecodeParser.ParseSeconds(ReadString(settings[qa.Resources.dv()], qa.Resources.dW()), midi.Decoder.RateCode) + cueStart - preroll);
			byte[] message = MidiOutput.BuildFullTimecodeMessage(target, midi.Decoder.RateCode, deviceId);
			await MidiOutput.SendAsync(ReadString(settings[qa.Resources.EM()], qa.Resources.aJ()), message);
			midi.Drain();
			// Feeds the decoder a full-frame message built from bytes 7–10 of the sent message, so
			// local time jumps to the target without waiting for incoming timecode.
			midi.Decoder.ProcessFullFrame(new byte[] { 240, 127, 127, 1, 1, message[7], message[8], message[9], message[10], 247 }, midi.Now);
			revision++;
			Tick();
		}
		private void Tick()
		{
			// Closes the overlay once its monitor is gone and tells the page it is off.
			if (overlay != null && !Screen.AllScreens.Any(IsOverlayScreen))
			{
				overlay.Close();
				overlay = null;
				PostMessage(new TypedContent<string, bool, string>(qa.Resources.EK(), false, ReadString(settings[qa.Resources.dQ()], qa.Resources.dq())));
			}
			try
			{
				// A drain failure disposes the input and reports the error; the tick goes on with
				// the decoder's last state.
				midi.Drain();
			}
			catch (Exception ex)
			{
				midi.Dispose();
				PostMessage(new ErrorResult<string>(ex.Message));
			}
			TimecodeReceiver decoder = midi.Decoder;
			double now = midi.Now;
			double offset;
			try
			{
				offset = TimecodeParser.ParseSeconds(ReadString(settings[qa.Resources.dv()], qa.Resources.dW()), decoder.RateCode);
			}
			catch
			{
				// An offset that fails to parse falls back to 3600 seconds.
				offset = 3600.0;
			}
			double absolute = (decoder.HasTime ? decoder.EstimateSecondsAt(now) : 0.0);
			// Time relative to the offset; negative before it, and minus the offset when there is
			// no timecode.
			double current = absolute - offset;
			video?.SeekAndSync(current, decoder.IsRecentlyActive(now), decoder.HasTime && ReadString(settings[qa.Resources.Ek()], qa.Resources.aJ()) == qa.Resources.ao());
			if (overlay != null && overlayFrame != null)
			{
				// Shows a placeholder without timecode; otherwise the absolute time formatted by
				// the resource pattern, with a prefix for negative values.
				overlayFrame[qa.Resources.da()] = ((!decoder.HasTime) ? qa.Resources.DV() : (((current < 0.0) ? qa.Resources.Cz() : qa.Resources.aJ()) + TimeSpan.FromSeconds(Math.Abs(current)).ToString(qa.Resources.EL())));
				overlay.Update(overlayFrame);
			}
			JsonArray cues = document[qa.Resources.ds()]?.AsArray() ?? new JsonArray();
			JsonNode externalControl = settings[qa.Resources.El()];
			// Blocked when the setting is missing or true.
			server.ExternalControlBlocked = externalControl == null || externalControl.GetValue<bool>();
			bool seekEnabled = !server.ExternalControlBlocked && decoder.HasTime && !string.IsNullOrEmpty(ReadString(settings[qa.Resources.EM()], qa.Resources.aJ()));
			var switches = new PlaybackState2<bool, bool, bool, bool, bool, bool, bool>(false, seekEnabled, false, false, false, true, false);
			// The server document is rebuilt only when marked dirty or when seek availability
			// changed. The rebuild writes a color into each cue node of the shared document: the
			// per-key setting if it matches the color pattern, else the cue's other field, else
			// its current color.
			if (tabletDocumentDirty || tabletSeek != seekEnabled)
			{
				foreach (JsonNode item in cues)
				{
					string text = ReadString(settings[qa.Resources.Em()]?[ReadString(item[qa.Resources.cv()], qa.Resources.aJ())], qa.Resources.aJ());
					item[qa.Resources.Dy()] = (Regex.IsMatch(text, qa.Resources.EA()) ? text : ReadString(item[qa.Resources.EN()], ReadString(item[qa.Resources.Dy()], qa.Resources.aJ())));
				}
				server.Document = JsonSerializer.Serialize(new SessionSnapshot<JsonArray, PlaybackState2<bool, bool, bool, bool, bool, bool, bool>, JsonObject, JsonNode, BlockedProject<bool, string, SourceKind<string, string>>, bool, int>(
					cues,
					switches,
					BuildStyle(),
					settings[qa.Resources.En()]?[ReadString(document[qa.Resources.dt()], qa.Resources.aJ())]?[ReadString(document[qa.Resources.dU()], qa.Resources.aJ())],
					new BlockedProject<bool, string, SourceKind<string, string>>(true, ReadString(document[qa.Resources.dt()], qa.Resources.aJ()), new SourceKind<string, string>(qa.Resources.aY(), ReadString(document[qa.Resources.dt()], qa.Resources.aJ()))),
					false,
					0));
				tabletDocumentDirty = false;
				tabletSeek = seekEnabled;
			}
			JsonNode currentCue = null;
			JsonNode previousCue = null;
			JsonNode nextCue = null;
			// Current is the last cue with start ≤ time < end, previous the last cue already ended
			// and next the first starting later, all in array order; e.g. cues [0,2) and [3,5) at
			// 2.5 give only previous and next.
			foreach (JsonNode item in cues)
			{
				double start = item[qa.Resources.EO()].GetValue<double>();
				double end = item[qa.Resources.Eo()].GetValue<double>();
				if (start <= current && end > current)
				{
					currentCue = item;
				}
				else if (end <= current)
				{
					previousCue = item;
				}
				else if (start > current && nextCue == null)
				{
					nextCue = item;
				}
			}
			// Clip details are sent only with a path and a positive duration.
			bool hasClip = video?.FilePath != null && video.Duration > 0.0;
			server.VideoClip = (hasClip ? JsonSerializer.Serialize(new PathSegment<string, int, double, int, int>(video.FilePath, 0, video.Duration, 0, 1)) : qa.Resources.EP());
			double.TryParse(settings[qa.Resources.Ep()]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var sendInterval);
			var state = new PlaybackState<string, string, string, double, double, double, bool, bool, bool, int, JsonNode, JsonNode, JsonNode, int, int, long, PlaybackState2<bool, bool, bool, bool, bool, bool, bool>, double, bool, string, double, int, long, bool, double, int, bool>(
				qa.Resources.EQ(),
				qa.Resources.EQ(),
				ReadString(document[qa.Resources.dt()], qa.Resources.aJ()),
				current,
				absolute,
				offset,
				decoder.IsRecentlyActive(now),
				!decoder.IsRecentlyActive(now),
				false,
				decoder.Direction,
				currentCue,
				previousCue,
				nextCue,
				cues.Count,
				cues.Count,
				revision + decoder.Revision,
				switches,
				sendInterval,
				decoder.HasTime,
				midi.Port,
				decoder.Rate,
				decoder.RateCode,
				midi.Messages,
				importing,
				video?.Aspect ?? 0.0,
				server.Connected,
				ReadString(settings[qa.Resources.Dp()], qa.Resources.Dp()) != qa.Resources.dD());
			// The same state goes to the server every tick and, once the page is ready, to the
			// page with the server status.
			server.State = JsonSerializer.Serialize(state);
			if (ready)
			{
				PostMessage(new ApprovalRecord<string, PlaybackState<string, string, string, double, double, double, bool, bool, bool, int, JsonNode, JsonNode, JsonNode, int, int, long, PlaybackState2<bool, bool, bool, bool, bool, bool, bool>, double, bool, string, double, int, long, bool, double, int, bool>, JsonObject>(qa.Resources.Eq(), state, server.GetStatus()));
			}
		}
		/// <summary>
		/// Runs SeekAsync on the UI thread via BeginInvoke and returns a task that completes or
		/// faults with its outcome; once the form is disposing it returns a faulted task.
		/// </summary>
		private Task RequestSeek(double seconds)
		{
			var completion = new TaskCompletionSource();
			if (IsDisposed || Disposing)
			{
				completion.SetException(new InvalidOperationException(qa.Resources.ER()));
				return completion.Task;
			}
			BeginInvoke(new Action(async () =>
			{
				try
				{
					await SeekAsync(seconds);
					completion.SetResult();
				}
				catch (Exception ex)
				{
					completion.SetException(ex);
				}
			}));
			return completion.Task;
		}
		/// <summary>
		/// Order matters: server first, then a background license query whose result is discarded,
		/// then the MIDI port from the bridge, where a failure is only logged and kept as the
		/// startup error. WebView2 gets a data folder under Program.Data, a virtual host mapping
		/// and locked-down settings before navigation. The timer starts last; any other failure
		/// shows a message and closes the form.
		/// </summary>
		private async void OnShown(object sender, EventArgs e)
		{
			try
			{
				await server.StartServer(BridgeServer.Port);
				_ = Task.Run<string>(QueryLicenseStatus);
				try
				{
					string port = await LantebexBridge.RunBridgeAsync();
					midi.Open(port);
				}
				catch (Exception ex)
				{
					File.AppendAllText(Path.Combine(Program.Data, qa.Resources.Ou()), DateTime.Now.ToString() + qa.Resources.OV() + ex?.ToString() + Environment.NewLine);
					midiStartupError = qa.Resources.Ov();
				}
				CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Data, qa.Resources.OW()));
				await web.EnsureCoreWebView2Async(environment);
				web.DefaultBackgroundColor = Color.Transparent;
				ApplyZoom();
				web.CoreWebView2.SetVirtualHostNameToFolderMapping(qa.Resources.Ow(), Path.Combine(AppContext.BaseDirectory, qa.Resources.mW()), CoreWebView2HostResourceAccessKind.DenyCors);
				web.CoreWebView2.Settings.AreDevToolsEnabled = false;
				web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
				web.CoreWebView2.Settings.IsStatusBarEnabled = false;
				web.CoreWebView2.PermissionRequested += (s, args) => args.State = CoreWebView2PermissionState.Deny;
				web.CoreWebView2.NewWindowRequested += (s, args) => args.Handled = true;
				web.CoreWebView2.NavigationStarting += (s, args) =>
				{
					if (!args.Uri.StartsWith(qa.Resources.Ox(), StringComparison.Ordinal))
					{
						args.Cancel = true;
					}
				};
				web.CoreWebView2.WebMessageReceived += OnWebMessage;
				web.Source = new Uri(qa.Resources.OX());
				timer.Tick += OnTimerTick;
				timer.Start();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, qa.Resources.du(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
				Close();
			}
		}
		private string QueryLicenseStatus()
		{
			return license.QueryLicense(LicenseHelper, false);
		}
		private void OnTimerTick(object sender, EventArgs e)
		{
			Tick();
		}
		private void OnFormClosed(object sender, FormClosedEventArgs e)
		{
			// The timer is stopped first so no tick runs against the objects disposed below.
			timer.Stop();
			video?.Dispose();
			overlay?.Close();
			midi.Dispose();
			server.Dispose();
		}
		private bool IsOverlayScreen(Screen screen)
		{
			// Called only while an overlay is open.
			return screen.DeviceName == overlay.Monitor;
		}
	}
}
