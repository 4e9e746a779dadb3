using System.Text.Json;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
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
}
