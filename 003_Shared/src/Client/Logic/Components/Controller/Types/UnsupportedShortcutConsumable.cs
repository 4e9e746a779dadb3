using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// An app shortcut link this client cannot open; Source is the link.
/// </summary>
public class UnsupportedShortcutConsumable(string source) : IConsumable
{
    public string Source { get; } = source;
}
