/*
 * Checks that kills appended to the watched Game.log are posted per feed to Discord and uploaded
 * to the stats server, each tagged with the install the shared window links. Records of service
 * calls build up over the whole collection, so each test counts them first and waits only for
 * records past that count. The silent-flag test relinks the window to another install and relinks
 * the first one in its finally block, so later tests still see the original realm. The last test
 * calls DiscordWebhooks directly, without the window.
 */
using System.Text.Json.Nodes;
using BrideRen.Webhooks;

namespace BrideRen.Tests;

/// <summary>
/// Kills from Game.log reach the Discord and stats stand-ins for the install the window links.
/// </summary>
[Collection("Killfeed window")]
public class DiscordAndStatsTests(KillfeedWindowFixture window)
{
    /// <summary>
    /// Picks the embed field with the given name; Single throws if the name is missing or repeated,
    /// which fails the test.
    /// </summary>
    private static string Field(JsonNode embed, string name) =>
        embed["fields"]!.AsArray().Single(f => f!["name"]!.ToString() == name)!["value"]!.ToString();

    /// <summary>
    /// A login line for another character, put ahead of the sample lines; the handle it sets
    /// differs from the player named in the expected posts.
    /// </summary>
    private static readonly string[] Relogin =
    {
        "<2026-12-01T19:59:00.000Z> [Notice] <AccountLoginCharacterStatus_Character> Character: name SomebodyElse - state STATE_CURRENT [Login]",
    };

    [Fact]
    public void KillsReachTheWebhooksAndTheStatsServerOfTheInstall()
    {
        // The counts taken now let WaitForNew return only the posts and uploads caused by this
        // test.
        int discordBefore = ServiceRecords.Read("discord").Count, statsBefore = ServiceRecords.Read("stats").Count;

        window.AppendToGameLog(Relogin.Concat(File.ReadAllLines(KillfeedWindowFixture.SampleLog)));
        // Waits for at least three new Discord posts; the feed assertion below fixes which feeds
        // they went to and in what order.
        var posts = ServiceRecords.WaitForNew("discord", discordBefore, p => p.Count >= 3);
        var uploads = ServiceRecords.WaitForNew("stats", statsBefore, u => u.Count >= 2);

        Assert.Equal(new[] { "pu_kf", "oopsies_kf", "ac_kf" }, posts.Select(p => p["feed"]!.ToString()));
        Assert.All(posts, p => Assert.Equal(ServiceRecords.TestSquadron, p["installGuid"]!.ToString()));
        // The body carries no flags when the linked realm does not suppress notifications; compare
        // the Quiet Wing test.
        Assert.All(posts, p => Assert.Null(p["body"]!["flags"]));

        var kill = posts[0]["body"]!["embeds"]![0]!;
        Assert.Equal("PlayerOne", Field(kill, "Attacker"));
        Assert.Equal("VictimGuy", Field(kill, "Victim"));
        Assert.Equal("VICTIMS", Field(kill, "Victim Org"));
        Assert.Equal("Bullet", Field(kill, "DeathType"));
        Assert.Equal("behr_rifle_ballistic_01", Field(kill, "Weapon"));
        Assert.Equal("OOC_Stanton_1_Hurston", Field(kill, "Zone"));
        Assert.Equal("PlayerOne", kill["author"]!["name"]!.ToString());
        Assert.Equal("https://killfeed-thumbs.example/resources/orgthumbs/mainorg.png", kill["author"]!["icon_url"]!.ToString());
        Assert.Equal("https://robertsspaceindustries.com/media/avatars/playerone.jpg", kill["thumbnail"]!["url"]!.ToString());
        Assert.Equal("2026-12-01T20:01:00.000Z", kill["timestamp"]!.ToString());

        Assert.Equal("Bullet", Field(posts[1]["body"]!["embeds"]![0]!, "DeathType"));

        // The arena summary embed: 2 kills and 1 death (see the ac upload below) give 2 / 1, shown
        // with three decimals as 2.000.
        var summary = posts[2]["body"]!["embeds"]![0]!;
        Assert.Equal("2", Field(summary, "Total Kills"));
        Assert.Equal("2.000", Field(summary, "K/D Ratio"));
        Assert.Equal("EA_FPSGunGame", Field(summary, "GameMode"));
        // The description lists each arena victim with a count, and ArenaFoe was killed twice.
        Assert.Contains("`ArenaFoe`   Count: 2", summary["description"]!.ToString());

        Assert.Equal(new[] { "insertKillData.php", "insertACSummary.php" }, uploads.Select(u => u["endpoint"]!.ToString()));
        Assert.All(uploads, u => Assert.Equal(ServiceRecords.TestSquadron, u["installGuid"]!.ToString()));
        var upload = uploads[0]["payload"]!;
        // Realm is compared as text, so the payload must hold exactly the ToString of the test
        // install's realm.
        Assert.Equal(new[] { "PlayerOne", "VictimGuy", "Bullet", "behr_rifle_ballistic_01", "OOC_Stanton_1_Hurston", ServiceRecords.TestSquadronRealm.ToString() },
            new[] { "Attacker", "Victim", "DeathType", "Weapon", "Zone", "Realm" }.Select(k => upload[k]!.ToString()));
        var acUpload = uploads[1]["payload"]!;
        Assert.Equal(new[] { "PlayerOne", "EA_FPSGunGame", "2", "1" },
            new[] { "RSIHandle", "GameMode", "Kills", "Deaths" }.Select(k => acUpload[k]!.ToString()));
    }

    [Fact]
    public void RealmThatSuppressesNotificationsGetsTheSilentFlag()
    {
        int discordBefore = ServiceRecords.Read("discord").Count;
        // Entering a GUID in the Discord menu box relinks the window, and the terminal line naming
        // the realm confirms it before any log lines are appended.
        ApplyInstallGuid(ServiceRecords.QuietWing);
        window.WaitForTerminal("Discord Server Identifier Set: Quiet Wing");
        try
        {
            // Only the first five sample lines are appended, and a single post is awaited from
            // them.
            window.AppendToGameLog(Relogin.Concat(File.ReadAllLines(KillfeedWindowFixture.SampleLog).Take(5)));
            var posts = ServiceRecords.WaitForNew("discord", discordBefore, p => p.Count >= 1);

            Assert.Equal(ServiceRecords.QuietWing, posts.Single()["installGuid"]!.ToString());
            // 4096 is the flags value the post must carry when the linked realm suppresses
            // notifications.
            Assert.Equal(4096, (int)posts.Single()["body"]!["flags"]!);
        }
        finally
        {
            // The fixture already printed this confirmation at start-up, so the count is taken
            // before relinking and the wait asks for one more.
            int identified = window.CountInTerminal("Discord Server Identifier Set: Test Squadron");
            ApplyInstallGuid(ServiceRecords.TestSquadron);
            window.WaitForTerminal("Discord Server Identifier Set: Test Squadron", identified + 1);
        }
    }

    [Fact]
    public async Task OverlappingFetchesOfOneWebhookBothGetItsSecret()
    {
        // The webhook client is built directly with the test install's GUID.
        var webhooks = new DiscordWebhooks(Color.White, "test") { guid = Guid.Parse(ServiceRecords.TestSquadron) };
        // Both fetches for the same feed start before either ends, so they overlap; each must
        // still return a non-empty secret.
        var secrets = await Task.WhenAll(webhooks.FetchWebhookSecret(DiscordWebhookURLs.pu_kf), webhooks.FetchWebhookSecret(DiscordWebhookURLs.pu_kf));
        Assert.All(secrets, secret => Assert.True(secret.Length > 0));
    }

    /// <summary>
    /// EnterInMenuBox works on controls, so it is marshalled onto the window's UI thread.
    /// </summary>
    private void ApplyInstallGuid(string guid) => window.OnUI(() => window.EnterInMenuBox("discordMenu", "installGuidBox", guid));
}
