using System.Text.Json;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Tokens;
using Shared.Extensions;
using Tests.Support;
using Xunit;

namespace Tests.Logic;

public class LogicTests
{
    /// <summary>
    /// An app-update from the control channel becomes one client app per shortcut, ids
    /// "&lt;entitlement&gt;-&lt;shortcut&gt;", with its remedies; an entitlement with a bad URL is dropped whole.
    /// </summary>
    [Fact]
    public void AppUpdateBecomesClientAppsWithRemedies()
    {
        const string json = """
        {"apps": {
          "e1": {"displayName": "Intranet", "status": "remedy",
                 "appDatas": [{"name": "web", "url": "https://intranet.example"}, {"name": "mail", "url": "mailto:it@example"}],
                 "remedies": [{"method": "otp", "active": true, "groupId": "g1",
                               "params": {"claimsSuffix": "Mfa", "providerId": "6f1c0a52-7a55-4c52-9c43-5b0f4a1e2d3c", "actionIdentifier": "a1", "message": "Enter code"}}]},
          "e2": {"displayName": "Broken", "status": "available", "appData": {"name": "x", "url": "no uri here"}}
        }}
        """;

        var apps = ClientAppParser.ParseSiteApps("site", JsonSerializer.Deserialize<AppsContract>(json));

        Assert.Equal(["e1-web", "e1-mail"], apps.Select(a => a.Id));
        var app = apps[0];
        Assert.Equal(ClientAppStatus.Remedy, app.Status);
        Assert.Equal("https://intranet.example", app.Data.Uri);
        var remedy = Assert.Single(app.Remedies!);
        Assert.Equal("a1", remedy.Params.ActionIdentifier);
        Assert.Equal(Guid.Parse("6f1c0a52-7a55-4c52-9c43-5b0f4a1e2d3c"), remedy.Params.Properties!.ProviderId);
    }

    /// <summary>
    /// Prompts that share a group are alternatives: settling one takes the whole group off the UI
    /// list and marks the settled prompt done.
    /// </summary>
    [Fact]
    public async Task SettlingOnePromptRemovesItsGroup()
    {
        var actionCenter = new ActionCenter(new DummyShortcutHandler());
        var updates = 0;
        actionCenter.OnPendingConsumerActionsUpdatedAsync += () => { updates++; return Task.CompletedTask; };
        var reason = new ReasonAction("r1", "Reason", "Why?", "site", "g1");
        var other = new ReasonAction("r2", "Reason", "Or why?", "site", "g1");
        var unrelated = new ReasonAction("r3", "Reason", "Else?", "site", "g2");

        await actionCenter.RequestNewInputAsync(reason);
        await actionCenter.RequestNewInputAsync(other);
        await actionCenter.RequestNewInputAsync(unrelated);
        Assert.Equal(3, actionCenter.GetPendingConsumerActions().Count);

        await actionCenter.RemoveRequestAsync(reason);

        Assert.Equal([unrelated], actionCenter.GetPendingConsumerActions());
        Assert.Equal(ActionState.Done, reason.State);
        Assert.Equal(4, updates);
    }

    /// <summary>
    /// A site config built anew from the same sites, rules and settings equals the one the driver
    /// already has, so it is not deployed again; a changed source address makes it differ.
    /// </summary>
    [Fact]
    public void SiteConfigsBuiltFromEqualSettingsAreEqual()
    {
        SiteConfig Build(string overrideSrcIp) => new([new SiteDefinition("s1", "10.0.0.2", null!, [], [], false, ["10.1.0.0/16"], [], null!)])
        {
            DnsServers = ["10.0.0.53"],
            Controllers = null,
            RingfenceRules = [new RingfenceContract { Name = "r1", Action = "allow", Protocol = "tcp", Direction = "out", Hosts = ["10.1.0.1"], Ports = ["443"] }],
            OverrideSrcIp = overrideSrcIp,
        };

        Assert.True(Build("10.0.0.9") == Build("10.0.0.9"));
        Assert.Equal(Build("10.0.0.9").GetHashCode(), Build("10.0.0.9").GetHashCode());
        Assert.True(Build("10.0.0.9") != Build("10.0.0.10"));
    }

    /// <summary>
    /// A saved profile that a collective configured, with no grouping, is not updated when the
    /// collective configures it again unchanged.
    /// </summary>
    [Fact]
    public void UnchangedUngroupedProfileIsNotUpdated()
    {
        var configured = new List<ProfileContract>
        {
            new() { Name = "Corp", ControllerUrl = "https://controller.example.test", CaFingerprint = "AB12CD", SpaKey = "key", SpaName = "spa", IdentityProviderName = "local" },
        }.ToProfileConfigurations();
        var saved = new Profile(configured[0], new CredentialProvider("local", false, new Credentials()), "AB12CD").ToJsonString().ToProfileSafe()!;

        Assert.Empty(configured.SelectProfilesToBeUpdated([saved], "AB12CD"));
    }

    /// <summary>
    /// Every read jumps an hour ahead, as the wall clock does across a suspend.
    /// </summary>
    private sealed class SuspendingClock : ITimeProvider
    {
        private int _reads;
        public DateTime UtcNow => DateTime.UnixEpoch.AddHours(Interlocked.Increment(ref _reads));
    }

    /// <summary>
    /// The timing monitor ends by itself once it sees a suspend; stopping it then lets it be
    /// started again.
    /// </summary>
    [Fact]
    public async Task TimingMonitorRestartsAfterItSawASuspend()
    {
        using var monitor = new TimingMonitor(10, 5, new SuspendingClock());
        monitor.Start();
        await Wait.UntilAsync(monitor.SleepDetected);
        await Task.Delay(200); // the monitor thread ends right after it flags the suspend

        monitor.Stop();
        monitor.Start();

        await Wait.UntilAsync(monitor.SleepDetected);
    }

    /// <summary>
    /// A system idle counter that drops means the user just acted, so idle time starts again.
    /// </summary>
    [Fact]
    public async Task IdleTimeStartsAgainWhenTheSystemCounterDrops()
    {
        var idle = new IdleTimeAggregator();
        idle.SetSecondsIdle(0u);
        await Task.Delay(1100);
        Assert.Equal(1u, idle.GetSecondsIdle(60u));

        Assert.Equal(0u, idle.GetSecondsIdle(2u));
    }
}
