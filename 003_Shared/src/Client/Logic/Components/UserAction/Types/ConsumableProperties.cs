namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// A single instance may be shared across a batch and changed during it; see
/// CreateMultipleUserInteractionsAsync.
/// </summary>
public class ConsumableProperties
{
    /// <summary>
    /// When true, dims the background when the Consumable is being processed.
    /// </summary>
    public bool ShowFullscreen { get; set; }

    /// <summary>
    /// The name that should be displayed in the progress portion of the Fullscreen UI.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// If this consumable can be dismissed by the user.
    /// </summary>
    public bool Dismissible { get; set; }
}
