/*
 * Covers how realm settings are parsed and cached, what the token manager returns for an install
 * the services don't know, and the org text found for a handle. The cache test reads the bot's
 * recorded call count around two refreshes, to show that the time-to-live holds back the second
 * request.
 */
using System.Text.Json;
using BrideRen.KFO;
using BrideRen.Managers.RealmSettings;
using BrideRen.Security;

namespace BrideRen.Tests;

/// <summary>
/// Realm settings and org lookups against the stand-in services.
/// </summary>
public class RealmSettingsAndOrgTests
{
    /// <summary>
    /// Numbers are true unless zero, the string "FALSE" is false while "1" and "yes" are true, and
    /// a missing key falls back to true.
    /// </summary>
    [Theory]
    [InlineData("true", true)]
    [InlineData("false", false)]
    [InlineData("0", false)]
    [InlineData("-1", true)]
    [InlineData("\"FALSE\"", false)]
    [InlineData("\"1\"", true)]
    [InlineData("\"yes\"", true)]
    [InlineData("1.5", true)]
    [InlineData(null, true)]
    public void SuppressSettingReadsBooleansNumbersAndStringsElseFallsBackToTrue(string? json, bool expected)
    {
        var raw = new Dictionary<string, JsonElement>();
        if (json != null)
            raw["discord:suppressKillfeedNotifications"] = JsonDocument.Parse(json).RootElement;
        Assert.Equal(expected, RealmSettingsRegistry.MapToTyped(raw).DiscordSuppressKillfeedNotifications);
    }

    [Fact]
    public async Task BotIsAskedOncePerTimeToLiveAndOtherRealmsAreUnauthorized()
    {
        // A five-minute lifetime, so the second refresh within this test still finds the realm
        // cached.
        var manager = new RealmSettingsManager(TimeSpan.FromMinutes(5));
        var unauthorized = new List<ulong>();
        var failures = new List<string>();
        manager.AuthorizationChanged += (s, realms) => unauthorized.AddRange(realms);
        manager.SettingsFetchFailed += (s, message) => failures.Add(message);
        var token = await EphemeralTokenManager.GetWriteTokenAsync(Guid.Parse(ServiceRecords.TestSquadron));
        int asked = ServiceRecords.Read("bot").Count;

        // This token may not read realm 999, so it is reported through AuthorizationChanged, while
        // the known realm is fetched.
        await manager.RefreshAsync(new[] { (ulong)ServiceRecords.TestSquadronRealm, 999UL }, token);
        await manager.RefreshAsync(new[] { (ulong)ServiceRecords.TestSquadronRealm }, token);

        Assert.Empty(failures);
        Assert.Equal(new[] { 999UL }, unauthorized);
        Assert.True(manager.TryGet((ulong)ServiceRecords.TestSquadronRealm, out var settings));
        Assert.False(settings.DiscordSuppressKillfeedNotifications);
        // Two refreshes of the known realm made one bot request; the second was answered from the
        // cache.
        Assert.Equal(asked + 1, ServiceRecords.Read("bot").Count);

        // A bad token is reported through SettingsFetchFailed, and RefreshAsync is not expected to
        // throw.
        await manager.RefreshAsync(new[] { 1UL }, "not-a-token");
        Assert.Single(failures);
    }

    [Fact]
    public async Task UnknownInstallGetsAnEmptyTokenAnEmptyWebhookAndNoRealm()
    {
        var unknown = Guid.NewGuid();

        // An unknown install gets an empty token, an empty webhook that reports read-only and a
        // null realm.
        Assert.Equal(string.Empty, await EphemeralTokenManager.GetWriteTokenAsync(unknown));
        var webhook = await EphemeralTokenManager.FetchKFWebhook(unknown, "pu_kf");
        Assert.Equal(0, webhook.Length);
        Assert.True(webhook.IsReadOnly());
        Assert.Null(await EphemeralTokenManager.FetchGuidRealm(unknown));
    }

    /// <summary>
    /// A handle with an org gives its primary org, one without gives *No Org*, an unknown handle
    /// gives *Invalid handle*, and an empty handle gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("PlayerOne", "MAINORG")]
    [InlineData("RivalPilot", "*No Org*")]
    [InlineData("NoSuchCitizen", "*Invalid handle*")]
    [InlineData("", "")]
    public async Task OrgLookupGivesThePrimaryOrgOrAStatus(string handle, string expected)
    {
        Assert.Equal(expected, await KillfeedOrchestrator.FetchOrgFromRSIHandleAsync(handle));
    }
}
