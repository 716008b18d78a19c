using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace App.Memory;

/// <summary>
/// Pairing of tablets: a request waits for the operator, and an allowed one gets a token that only
/// that peer can use in that scope. With a path, paired tablets are kept in that file.
/// </summary>
internal sealed class AccessControl {
    private sealed record Tablet(string Scope, string Remote, string Id, string Name, string Code, string Token);

    private readonly RandomNumberGenerator random;
    private readonly string? path;
    private readonly List<Tablet> waiting = [], refused = [];
    private readonly List<Tablet> paired = [];

    internal AccessControl(RandomNumberGenerator? random, string? path) {
        this.random = random ?? RandomNumberGenerator.Create();
        this.path = path;
        if (path != null && File.Exists(path)) paired = JsonSerializer.Deserialize<List<Tablet>>(File.ReadAllText(path)) ?? [];
    }

    /// <summary>
    /// A tablet's pairing request: "Image" while it waits, then its token once allowed, or a refusal
    /// once, after which it may ask again.
    /// </summary>
    internal JsonObject RequestPairing(string scope, string remote, string id, string name, string code) {
        lock (paired) {
            bool Same(Tablet t) => t.Scope == scope && t.Remote == remote && t.Id == id;
            if (paired.FirstOrDefault(Same) is { } tablet) return new JsonObject { ["Type"] = "Paired", ["@typeorder"] = tablet.Token };
            if (refused.RemoveAll(Same) > 0) return new JsonObject { ["Type"] = "Refused" };
            waiting.RemoveAll(Same);
            waiting.Add(new Tablet(scope, remote, id, name, code, ""));
            return new JsonObject { ["Type"] = "Image" };
        }
    }

    /// <summary>
    /// The operator's answer to the waiting client of that name; false when none waits.
    /// </summary>
    internal bool Authorize(string scope, string client, bool allow) {
        lock (paired) {
            var tablet = waiting.FirstOrDefault(t => t.Scope == scope && t.Id == client);
            if (tablet == null) return false;
            waiting.Remove(tablet);
            if (!allow) {
                refused.Add(tablet);
                return true;
            }
            var token = new byte[32];
            random.GetBytes(token);
            paired.Add(tablet with { Token = Convert.ToHexString(token) });
            if (path != null) File.WriteAllText(path, JsonSerializer.Serialize(paired));
            return true;
        }
    }

    internal bool IsAuthorized(string scope, string remote, string token) {
        lock (paired) return token.Length > 0 && paired.Any(t => t.Scope == scope && t.Remote == remote && t.Token == token);
    }

    /// <summary>
    /// The operator's status: the first waiting client under "Name", with its name and code.
    /// </summary>
    internal JsonObject GetStatus(string scope) {
        lock (paired) {
            var tablet = waiting.FirstOrDefault(t => t.Scope == scope);
            return new JsonObject { ["Name"] = tablet?.Id, ["Label"] = tablet?.Name, ["Code"] = tablet?.Code, ["Count"] = CountPaired(scope) };
        }
    }

    internal int CountPaired(string scope) {
        lock (paired) return paired.Count(t => t.Scope == scope);
    }

    /// <summary>
    /// Loopback and private LAN addresses only.
    /// </summary>
    internal static bool IsLocalAddress(string address) {
        if (!IPAddress.TryParse(address, out var ip)) return false;
        if (IPAddress.IsLoopback(ip)) return true;
        var b = ip.GetAddressBytes();
        return b.Length == 4 && (b[0] == 10 || b[0] == 172 && b[1] >= 16 && b[1] < 32 || b[0] == 192 && b[1] == 168);
    }
}
