using System.Text.Json.Nodes;

namespace BrideRen.Tests;

/// <summary>
/// What the stand-in services (stubs/services, started by test.sh) recorded.
/// </summary>
public static class ServiceRecords
{
    public const string TestSquadron = "11111111-2222-3333-4444-555555555555";
    public const long TestSquadronRealm = 424242424242;
    public const string QuietWing = "66666666-7777-8888-9999-000000000000";

    private static string PathOf(string name) =>
        Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR") ?? "/tmp/kf-services", "records", name + ".jsonl");

    public static List<JsonNode> Read(string name) =>
        File.Exists(PathOf(name)) ? File.ReadAllLines(PathOf(name)).Select(l => JsonNode.Parse(l)!).ToList() : new List<JsonNode>();

    /// <summary>
    /// Records added after the first `skip`, once `until` holds for them (or the time is up).
    /// </summary>
    public static List<JsonNode> WaitForNew(string name, int skip, Func<List<JsonNode>, bool> until, int seconds = 60)
    {
        List<JsonNode> added = new();
        SpinWait.SpinUntil(() => until(added = Read(name).Skip(skip).ToList()), seconds * 1000);
        return added;
    }
}
