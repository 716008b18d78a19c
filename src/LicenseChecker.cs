/*
 * Runs an external helper executable with a verb and its operands passed as separate arguments,
 * waits up to twenty seconds, and returns its standard output only when that parses as a JSON
 * object. Every other outcome becomes a {"valid":false,"reason":...} string built by NotValid.
 * That covers an empty or missing helper path, a start failure, a timeout, a nonzero exit code,
 * unparsable output and any thrown exception, so callers always get JSON text back.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace App;

/// <summary>
/// Asks the licence helper program and returns the JSON it prints. Anything else, a missing helper,
/// a failure, a timeout or output that is not a JSON object, comes back as a licence that is not valid.
/// </summary>
internal sealed class LicenseChecker {
    private const int Timeout = 20_000;

    /// <summary>
    /// With refresh, the helper receives "status" and "refresh" as two separate arguments, not as
    /// one string.
    /// </summary>
    internal string QueryLicense(string helper, bool refresh) => Run(helper, refresh ? ["status", "refresh"] : ["status"]);

    internal string ActivateLicense(string helper, string key) => Run(helper, ["activate", key]);

    internal static string RunProbe(string helper) => Run(helper, ["probe"]);

    private static string Run(string helper, string[] request) {
        if (string.IsNullOrEmpty(helper) || !File.Exists(helper)) {
            return NotValid("The licence helper was not found.");
        }
        try {
            ProcessStartInfo info = new(helper) {UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true};
            foreach (string arg in request) {
                info.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(info) ?? throw new InvalidOperationException("The licence helper did not start.");
            // Both pipes are drained concurrently before waiting, because a helper that fills an
            // unread pipe would block and never exit.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(Timeout)) {
                try {
                    // Kill throws InvalidOperationException if the helper exits between the
                    // timeout and this call; it is swallowed so the timeout reason is still
                    // returned.
                    process.Kill();
                } catch (InvalidOperationException) {
                }
                return NotValid("The licence helper did not answer in time.");
            }
            if (process.ExitCode != 0) {
                return NotValid("The licence helper failed: " + error.Result.Trim());
            }
            // Text that is not JSON, including empty output, makes Parse throw, which the catch
            // turns into a reason. Valid JSON that is not an object, such as an array, gives the
            // "no answer" result.
            return JsonNode.Parse(output.Result) is JsonObject answer ? answer.ToJsonString() : NotValid("The licence helper gave no answer.");
        } catch (Exception e) {
            return NotValid(e.Message);
        }
    }

    private static string NotValid(string reason) => new JsonObject { ["valid"] = false, ["reason"] = reason }.ToJsonString();
}
