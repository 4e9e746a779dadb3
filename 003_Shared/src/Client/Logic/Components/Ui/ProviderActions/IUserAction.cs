namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An action the user has to complete, with how it is shown.
/// </summary>
public interface IUserAction : IAction
{
    /// <summary>
    /// True when this action goes before the others.
    /// </summary>
    bool Prioritized { get; }

    string Type { get; }

    string? Id { get; set; }

    bool Processing { get; set; }

    /// <summary>
    /// True while the action is still being set up.
    /// </summary>
    bool Initializing { get; set; }

    /// <summary>
    /// Shows a success check once the action completes.
    /// </summary>
    bool ShowSuccessfulCheck { get; set; }

    string Message { get; }

    /// <summary>
    /// Where the action came from; may be null.
    /// </summary>
    string? Source { get; set; }

    /// <summary>
    /// Determines if the user action will be shown full screen or not
    /// </summary>
    bool ShowFullscreen { get; set; }

    /// <summary>
    /// Determines if the device is supported for this user action
    /// </summary>
    bool NotSupported { get; set; }

    /// <summary>
    /// Determines if the user action will be dismissable or not
    /// </summary>
    bool Dismissable { get; set; }
}
