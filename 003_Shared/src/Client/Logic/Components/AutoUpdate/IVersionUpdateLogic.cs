using System.Diagnostics.CodeAnalysis;
using Shared.Client.App;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Controls client version updates, from triggering an update to reporting its progress.
/// </summary>
public interface IVersionUpdateLogic
{
    /// <summary>
    /// The url is the location of the update; forceUpdate is passed through with the trigger.
    /// </summary>
    Task<bool> TriggerVersionUpdateAsync([StringSyntax(StringSyntaxAttribute.Uri)] string url, bool forceUpdate);
    bool HasPendingVersionUpdate();
    /// <summary>
    /// Updates a new client. Returns a tuple that indicates whether the updater should be called replacing the current and an error message.
    /// </summary>
    Task<(bool, ErrorMessage)> StartUpdatingAsync();
    /// <summary>
    /// Raised with the result each time the update state changes.
    /// </summary>
    event Func<UpdateClientResult, Task> UpdateStateChangedAsync;
}
