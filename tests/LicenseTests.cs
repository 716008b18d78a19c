/*
 * Checks that the licence checker reports an invalid licence (JSON with valid false) for a helper
 * script under stubs, for a missing path, and for helpers that fail or print nothing.
 */
using System.Text.Json.Nodes;
using App;
using Xunit;

namespace Program.Tests;

public class LicenseTests
{
    private static string Helper()
    {
        // Walks up from the test binary folder through each parent until one holds
        // stubs/licence-helper.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder!.FullName, "stubs", "licence-helper"))) folder = folder.Parent;
        return Path.Combine(folder.FullName, "stubs", "licence-helper");
    }

    [Fact]
    public void StatusActivationAndProbeAreRefusedByTheStandIn()
    {
        var license = new LicenseChecker();
        // The query, the activation with a key and the probe each return JSON text, so one loop
        // checks all three.
        foreach (string answer in new[] { license.QueryLicense(Helper(), false), license.ActivateLicense(Helper(), "ABCD-EFGH"), LicenseChecker.RunProbe(Helper()) })
        {
            Assert.False(JsonNode.Parse(answer)!["valid"]!.GetValue<bool>());
            Assert.Contains("refuses", answer);
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("/nowhere/licence-helper")]
    public void AMissingHelperIsNotAValidLicence(string helper)
    {
        var answer = JsonNode.Parse(new LicenseChecker().QueryLicense(helper, false))!;
        Assert.False(answer["valid"]!.GetValue<bool>());
        Assert.Equal("The licence helper was not found.", answer["reason"]!.GetValue<string>());
    }

    [Theory]
    [InlineData("/bin/false")]
    [InlineData("/bin/true")]
    public void AHelperThatFailsOrPrintsNoJsonIsNotAValidLicence(string helper)
    {
        // /bin/false exits with a failing status and /bin/true exits with success but prints
        // nothing, so neither gives JSON to accept.
        Assert.False(JsonNode.Parse(LicenseChecker.RunProbe(helper))!["valid"]!.GetValue<bool>());
    }
}
