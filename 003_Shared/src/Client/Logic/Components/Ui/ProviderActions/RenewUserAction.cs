/*
 * Base for renewal prompts, which are always prioritized and shown fullscreen.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class RenewUserAction : UserAction
{
    /// <summary>
    /// The name serves as both the message and Name, and no source or group is set.
    /// </summary>
    protected RenewUserAction(string id, string name) : base(id, name, null, null, true)
    {
        Name = name;
        ShowFullscreen = true;
    }

    public string Name { get; }
}
