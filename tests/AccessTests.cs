/*
 * Tests pairing in AccessControl, the private-address check, video tokens, MIME lookup and the
 * tablet HTTP server. Each test builds its own instances. The persistence test writes a temporary
 * file and reloads it through a second AccessControl to show that tokens survive a restart.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using App;
using App.Memory;
using Xunit;

namespace Program.Tests;

public class AccessTests
{
    [Fact]
    public void ARefusedRequestGetsNoTokenAndMayAskAgain()
    {
        var access = new AccessControl(null, null);
        // The first request waits with "Image", and the operator status shows its id under "Name".
        Assert.Equal("Image", access.RequestPairing("s", "10.0.0.2", "tab", "Tablet", "1234")["Type"]!.GetValue<string>());
        Assert.Equal("tab", access.GetStatus("s")["Name"]!.GetValue<string>());
        // Answering false still returns true because a request was waiting; it moves the tablet to
        // the refused list.
        Assert.True(access.Authorize("s", "tab", false));
        // This request receives "Refused" and consumes the refusal, so it carries no token.
        Assert.Null(access.RequestPairing("s", "10.0.0.2", "tab", "Tablet", "1234")["@typeorder"]);
        Assert.Equal(0, access.CountPaired("s"));
        // With the refusal consumed, the tablet waits again.
        Assert.Equal("Image", access.RequestPairing("s", "10.0.0.2", "tab", "Tablet", "1234")["Type"]!.GetValue<string>());
        // No request with that id waits, so Authorize reports false.
        Assert.False(access.Authorize("s", "nobody", true));
    }

    [Fact]
    public void AnAllowedTokenServesOnlyItsPeerAndScopeAndIsKeptInTheFile()
    {
        // A unique temporary path means the file starts absent and the constructor begins with no
        // paired tablets.
        string file = Path.Combine(Path.GetTempPath(), $"paired-{Guid.NewGuid()}.json");
        var access = new AccessControl(null, file);
        access.RequestPairing("s", "10.0.0.2", "tab", "Tablet", "1234");
        Assert.True(access.Authorize("s", "tab", true));
        // Asking again after being allowed returns the token under "@typeorder".
        string token = access.RequestPairing("s", "10.0.0.2", "tab", "Tablet", "1234")["@typeorder"]!.GetValue<string>();
        Assert.True(access.IsAuthorized("s", "10.0.0.2", token));
        Assert.False(access.IsAuthorized("s", "10.0.0.3", token));
        Assert.False(access.IsAuthorized("other", "10.0.0.2", token));
        // A fresh instance on the same file reloads the paired list that Authorize wrote.
        var restarted = new AccessControl(null, file);
        Assert.True(restarted.IsAuthorized("s", "10.0.0.2", token));
        Assert.Equal(1, restarted.CountPaired("s"));
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.1.20", true)]
    [InlineData("8.8.8.8", false)]
    [InlineData("", false)]
    public void LetsThroughLoopbackAndPrivateAddressesOnly(string address, bool allowed)
    {
        Assert.Equal(allowed, AccessControl.IsLocalAddress(address));
    }

    [Fact]
    public void AVideoTokenOpensTheClipOnlyForItsPeerAndScope()
    {
        var video = new VideoControl(null);
        Assert.Equal("{\"a\":false}", System.Text.Json.JsonSerializer.Serialize(video.IssueToken("s", "10.0.0.2", [], null)));
        var clip = new JsonObject { [qa.Resources.Gp()] = "/clips/show.mkv" };
        // The token is read from "b", the second member of the serialised result.
        string token = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(video.IssueToken("s", "10.0.0.2", [], clip)))!["b"]!.GetValue<string>();
        Assert.Equal("/clips/show.mkv", video.ResolveToken("s", "10.0.0.2", token));
        Assert.Null(video.ResolveToken("s", "10.0.0.3", token));
        Assert.Null(video.ResolveToken("other", "10.0.0.2", token));
        Assert.Equal("video/mp4", MimeTypes.GetContentType("/clips/show.mp4"));
        Assert.Equal("application/octet-stream", MimeTypes.GetContentType("/clips/show.unknown"));
    }

    [Fact]
    public async Task TheTabletServerRefusesTheBlockedHeaderAndUnpairedPeers()
    {
        Directory.CreateDirectory(App.Program.Data);
        // Binding to port 0 lets the system pick a free port, which is released for the server to
        // take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new BridgeServer();
        await server.StartServer(port);
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        var blocked = new HttpRequestMessage(HttpMethod.Get, "/");
        blocked.Headers.Add(qa.Resources.Fy(), "1");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(blocked)).StatusCode);
        // Without the header, the unpaired request gets a JSON body whose "a" is false instead of
        // the page.
        Assert.Equal("{\"a\":false,\"b\":\"QD\"}", await client.GetStringAsync("/"));
    }
}
