/*
 * Runs a Kestrel HTTP server that answers only peers whose address AccessControl.IsLocalAddress
 * accepts and which don't send the Resources.Fy() header. One handler checks routes in a fixed
 * order. A few routes are open. Next comes the pairing request, then an IsAuthorized gate in front
 * of token issue, file streaming, seek commands and state reads. Other code writes the volatile
 * State, Document, VideoClip and ExternalControlBlocked fields and the Locate callback, and each
 * request reads their current values. Dispose does nothing until StartServer has built the app.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using App.Memory;
using Dialogue;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace App;

internal sealed class BridgeServer : IDisposable {
    /// <summary>
    /// GetLocalAddresses always formats this constant, so the listed addresses do not reflect a
    /// different port passed to StartServer.
    /// </summary>
    internal const int Port = 39763;
    /// <summary>
    /// All access calls in this class pass the same Resources.EQ() key, so Connected, GetStatus,
    /// Authorize and the request checks share one set of pairings.
    /// </summary>
    private readonly AccessControl access = new(null, Path.Combine(Program.Data, Resources.FA()));
    internal volatile string State = Resources.Fa();
    internal volatile string Document = Resources.Fa();
    internal volatile string VideoClip = Resources.EP();
    private readonly VideoControl video = new(null);
    /// <summary>
    /// Starts true, so the seek route refuses every command until other code clears this flag.
    /// </summary>
    internal volatile bool ExternalControlBlocked = true;
    private WebApplication? app;
    /// <summary>
    /// Receives the seconds value parsed from a seek command. While it is null, the seek route
    /// refuses.
    /// </summary>
    internal Func<double, Task>? Locate;

    internal int Connected => access.CountPaired(Resources.EQ());

    internal JsonObject GetStatus() => access.GetStatus(Resources.EQ());

    internal bool Authorize(string client, bool allow) => access.Authorize(Resources.EQ(), client, allow);

    /// <summary>
    /// Lists only interfaces that are up, IPv4 and non-loopback, and only addresses
    /// AccessControl.IsLocalAddress accepts. Duplicates are dropped.
    /// </summary>
    internal string[] GetLocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
        .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
        .Select(info => info.Address)
        .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address) &&
                     AccessControl.IsLocalAddress(address.ToString()))
        .Select(address => Resources.PL() + address + Resources.ga() + Port)
        .Distinct()
        .ToArray();

    /// <summary>
    /// Each call builds a new app and overwrites the previous one. It returns once the server is
    /// listening, not when it stops.
    /// </summary>
    internal async Task StartServer(int port = Port) {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => {
            options.ListenAnyIP(port);
            // Caps request bodies at 4096 bytes. A larger body makes reading fail inside the try
            // below, which answers with 400.
            options.Limits.MaxRequestBodySize = 4096;
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
        });
        app = builder.Build();

        // A single terminal delegate handles every request, so route order below decides
        // precedence.
        app.Run(async ctx => {
            ctx.Response.Headers.CacheControl = Resources.Qb();
            var path = ctx.Request.Path.Value!;
            // MapToIPv4 turns IPv4-mapped IPv6 peers into plain IPv4 text before the locality
            // check. A missing address falls back to Resources.aJ().
            var remote = ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? Resources.aJ();
            if (!AccessControl.IsLocalAddress(remote) || ctx.Request.Headers.ContainsKey(Resources.Fy())) {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            // These open routes sit outside the try, so their failures are not turned into the 400
            // reply below.
            if (path == Resources.bd() && ctx.Request.Method == HttpMethods.Get) {
                await ctx.Response.WriteAsync(Resources.QC());
                return;
            }
            if (path == Resources.Fw()) {
                await ctx.Response.WriteAsJsonAsync(new TripleResult<bool, string, string>(true, Resources.pn(), Resources.EQ()));
                return;
            }
            if (path == Resources.HQ() && ctx.Request.Method == HttpMethods.Get) {
                // The embedded resource is streamed as a download. If it is absent the reply is
                // 404, and the copy stops when the client aborts.
                using var stream = typeof(Program).Assembly.GetManifestResourceStream(Resources.ln());
                if (stream == null) {
                    ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                ctx.Response.ContentType = Resources.Hr();
                ctx.Response.Headers.ContentDisposition = Resources.Qc();
                await stream.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
                return;
            }
            try {
                // Pairing needs POST plus an exact header value. Absent JSON fields reach
                // RequestPairing as null.
                if (path == Resources.FW() && ctx.Request.Method == HttpMethods.Post &&
                    ctx.Request.Headers[Resources.fC()] == Resources.fc()) {
                    var payload = JsonNode.Parse(
                        await new StreamReader(ctx.Request.Body).ReadToEndAsync());
                    var state = access.RequestPairing(Resources.EQ(), remote,
                        payload?[Resources.aX()]?.GetValue<string>(),
                        payload?[Resources.fd()]?.GetValue<string>(),
                        payload?[Resources.fE()]?.GetValue<string>());
                    await ctx.Response.WriteAsJsonAsync(state);
                    return;
                }
                // Every route below needs IsAuthorized to accept this peer and header. A refusal is
                // still sent with status 200.
                if (!access.IsAuthorized(Resources.EQ(), remote, ctx.Request.Headers[Resources.fb()].ToString())) {
                    await ctx.Response.WriteAsJsonAsync(new Result<bool, string>(false, Resources.QD()));
                    return;
                }

                ctx.Response.ContentType = Resources.fK();
                if (path == Resources.fI() && ctx.Request.Method == HttpMethods.Post) {
                    // A body that is not a JSON object throws ArgumentException, which the catch
                    // turns into 400. The token is bound to the VideoClip value current at issue
                    // time.
                    var payload = JsonNode.Parse(
                        await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject
                        ?? throw new ArgumentException();
                    await ctx.Response.WriteAsJsonAsync(video.IssueToken(Resources.EQ(), remote, payload,
                        JsonNode.Parse(VideoClip)));
                    return;
                }
                if (path.StartsWith(Resources.fi(), StringComparison.Ordinal) &&
                    (ctx.Request.Method == HttpMethods.Get || ctx.Request.Method == HttpMethods.Head)) {
                    // The token is the rest of the path after Resources.fI().Length + 1
                    // characters.
                    var clip = video.ResolveToken(Resources.EQ(), remote, path[(Resources.fI().Length + 1)..]);
                    // The clip is served only while the resolved value still equals the
                    // Resources.Gp() field of the current VideoClip, so replacing VideoClip stops
                    // older tokens from streaming. Range processing lets players seek within the
                    // file.
                    if (clip == null || clip != JsonNode.Parse(VideoClip)?[Resources.Gp()]?.GetValue<string>()) {
                        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                        return;
                    }
                    await Results.File(clip, MimeTypes.GetContentType(clip), enableRangeProcessing: true).ExecuteAsync(ctx);
                    return;
                }
                if (path == Resources.FY() && ctx.Request.Method == HttpMethods.Post) {
                    var command = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())?
                        [Resources.fS()]?.GetValue<string>() ?? Resources.aJ();
                    if (ExternalControlBlocked || !command.StartsWith(Resources.Qd(), StringComparison.Ordinal) || Locate == null) {
                        await ctx.Response.WriteAsJsonAsync(new Result<bool, string>(false, Resources.QE()));
                        return;
                    }
                    // Characters from index 11 on are parsed as an invariant-culture number. For
                    // example, a tail of "90.5" gives 90.5 seconds, while "NaN" or "Infinity"
                    // parse but fail IsFinite. A command shorter than 11 characters throws and
                    // ends in 400.
                    if (!double.TryParse(command[11..], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var seconds) || !double.IsFinite(seconds)) {
                        await ctx.Response.WriteAsJsonAsync(new Result<bool, string>(false, Resources.Qe()));
                        return;
                    }
                    // A failing Locate is reported as false with its message, not as 400.
                    try {
                        await Locate(seconds);
                        await ctx.Response.WriteAsJsonAsync(new OkResult<bool>(true));
                    } catch (Exception exc) {
                        await ctx.Response.WriteAsJsonAsync(new Result<bool, string>(false, exc.Message));
                    }
                    return;
                }
                if (path == Resources.Fx() && ctx.Request.Method == HttpMethods.Get) {
                    await ctx.Response.WriteAsync(State);
                    return;
                }
                if (path == Resources.FX() && ctx.Request.Method == HttpMethods.Get) {
                    // Document is wrapped between Resources.QF() and Resources.hd() rather than
                    // sent raw like State.
                    await ctx.Response.WriteAsync(Resources.QF() + Document + Resources.hd());
                    return;
                }
                await ctx.Response.WriteAsJsonAsync(new Result<bool, string>(false, Resources.Qf()));
            } catch {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                await ctx.Response.WriteAsJsonAsync(new Result<bool, string>(false, Resources.lU()));
            }
        });
        await app.StartAsync();
    }

    /// <summary>
    /// Blocks the caller until shutdown finishes. StopAsync gets two seconds, its cancellation is
    /// swallowed, and DisposeAsync still runs afterwards.
    /// </summary>
    public void Dispose() {
        if (app == null) return;
        Task.Run(async () => {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { await app.StopAsync(cts.Token); } catch (OperationCanceledException) {}
            await app.DisposeAsync();
        }).GetAwaiter().GetResult();
    }
}
