using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Dialogue;

namespace App.Memory;

/// <summary>
/// Tokens that let a paired tablet stream the clip the main window has open; each is bound to its
/// scope, peer and the clip's path.
/// </summary>
internal sealed class VideoControl {
    private readonly RandomNumberGenerator random;
    private readonly Dictionary<string, (string scope, string remote, string path)> tokens = [];

    internal VideoControl(RandomNumberGenerator? random) {
        this.random = random ?? RandomNumberGenerator.Create();
    }

    /// <summary>
    /// A fresh token for the clip, replacing this peer's earlier ones; a false result with no clip.
    /// </summary>
    internal object IssueToken(string scope, string remote, JsonObject payload, JsonNode? clip) {
        var path = (clip as JsonObject)?[Resources.Gp()]?.GetValue<string>();
        if (path == null) return new OkResult<bool>(false);
        var bytes = new byte[32];
        random.GetBytes(bytes);
        var token = Convert.ToHexString(bytes);
        lock (tokens) {
            foreach (var old in tokens.Where(t => t.Value.scope == scope && t.Value.remote == remote).ToList()) tokens.Remove(old.Key);
            tokens[token] = (scope, remote, path);
        }
        return new Result<bool, string>(true, token);
    }

    /// <summary>
    /// The clip's path for a token issued in this scope to this peer, else null.
    /// </summary>
    internal string? ResolveToken(string scope, string remote, string token) {
        lock (tokens) return tokens.TryGetValue(token, out var entry) && entry.scope == scope && entry.remote == remote ? entry.path : null;
    }
}
