/*
 * Runs the ECHelper executable under mono with the repository's netsh script first on PATH, and
 * checks the helper's exit code and the URL reservations and firewall rules that script saves in a
 * JSON file. Each test instance has its own file, so reservations from one test don't carry into
 * another.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using BraneZa;

namespace BrideRen.Tests;

/// <summary>
/// The ECHelper run as a process under Mono, against the stand-in netsh.
/// </summary>
public class EcHelperTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh file name; the refused
    /// runs below expect no file to be written.
    /// </summary>
    private readonly string netshState = Path.Combine(Path.GetTempPath(), "netsh-" + Guid.NewGuid().ToString("N") + ".json");

    private int Run(string fileName, string arguments, string language = "en_US.UTF-8")
    {
        var start = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Puts the repository's stubs/netsh folder ahead of the inherited PATH, so a bare netsh
        // call resolves there.
        start.EnvironmentVariables["PATH"] = Path.Combine(KillfeedWindowFixture.RepoRoot, "stubs", "netsh") + ":" + Environment.GetEnvironmentVariable("PATH");
        start.EnvironmentVariables["NETSH_STUB_STATE"] = netshState;
        start.EnvironmentVariables["LANG"] = language;
        // LC_ALL and LC_MESSAGES take precedence over LANG, so removing them lets the language
        // argument alone set the locale.
        start.EnvironmentVariables.Remove("LC_ALL");
        start.EnvironmentVariables.Remove("LC_MESSAGES");
        using var process = Process.Start(start)!;
        // Both redirected streams are read to the end before WaitForExit, so the child is not left
        // waiting on a full pipe while the test waits for it to exit.
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    private int RunHelper(string arguments, string language = "en_US.UTF-8")
    {
        var helper = Path.Combine(Path.GetDirectoryName(typeof(EcHelperTests).Assembly.Location)!, "BRIREREN Killfeed ECHelper.exe");
        return Run("mono", $"\"{helper}\" {arguments}", language);
    }

    private (string[] urls, string[] ports) NetshState()
    {
        // Throws if netsh never wrote the file; url and localport are read from each entry in file
        // order.
        var state = JsonNode.Parse(File.ReadAllText(netshState))!;
        return (state["urlacl"]!.AsArray().Select(u => u!["url"]!.ToString()).ToArray(),
                state["rules"]!.AsArray().Select(r => r!["localport"]!.ToString()).ToArray());
    }

    [Fact]
    public void NewPortReplacesTheOldReservationAndRuleAndCleanupRemovesThem()
    {
        var netsh = Path.Combine(KillfeedWindowFixture.RepoRoot, "stubs", "netsh", "netsh");
        // Port 7001 is reserved and opened through netsh first, so the helper has an existing
        // reservation and rule to replace.
        Run(netsh, new NetshArgs(7001).UrlAclAdd);
        Run(netsh, new NetshArgs(7001).AdvFirewallAdd);

        Assert.Equal(0, RunHelper("--newport=7002"));
        var (urls, ports) = NetshState();
        Assert.Equal(new[] { "http://+:7002/BrideRen.Websocket" }, urls);
        Assert.Equal(new[] { "7002" }, ports);

        Assert.Equal(0, RunHelper("--cleanup"));
        (urls, ports) = NetshState();
        Assert.Empty(urls);
        Assert.Empty(ports);
    }

    /// <summary>
    /// Exit code 3 for an out-of-range port or an unknown option, 4 on a German locale, and netsh
    /// state is written in none of these cases.
    /// </summary>
    [Theory]
    [InlineData("--newport=70000", "en_US.UTF-8", 3)]
    [InlineData("--verbose", "en_US.UTF-8", 3)]
    [InlineData("--cleanup", "de_DE.UTF-8", 4)]
    public void BadArgumentsAndNonEnglishSystemsAreRefused(string arguments, string language, int exitCode)
    {
        Assert.Equal(exitCode, RunHelper(arguments, language));
        Assert.False(File.Exists(netshState));
    }
}
