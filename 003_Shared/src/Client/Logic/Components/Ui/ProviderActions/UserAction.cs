/*
 * Common base for user-facing actions, holding identity, message, source and display flags, plus
 * the abstract Type the subclasses use to name their prompt kind.
 */
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class UserAction : ProcessingAction, IUserAction
{
    protected UserAction(string id, string message, string source, string groupId = null, bool prioritized = false)
    {
        Id = id;
        Message = message;
        Source = source;
        Prioritized = prioritized;
        // A null groupId gives an empty list rather than a list holding null, so GroupIds is never
        // null after construction.
        GroupIds = groupId != null ? new List<string> { groupId } : new List<string>();
    }

    public string Id { get; set; }
    public string Message { get; set; }
    public string Source { get; set; }
    /// <summary>
    /// Each subclass returns its own fixed or flag-derived type name.
    /// </summary>
    public abstract string Type { get; }
    public bool Initializing { get; set; }
    public bool ShowSuccessfulCheck { get; set; }
    public bool ShowFullscreen { get; set; }
    public bool Dismissable { get; set; }
    public bool Prioritized { get; set; }
    public bool NotSupported { get; set; }
}
