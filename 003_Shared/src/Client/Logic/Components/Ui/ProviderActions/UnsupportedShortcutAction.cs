/*
 * Reports a shortcut that cannot be handled, shown fullscreen with the given source.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class UnsupportedShortcutAction : UserAction
{
    private const string FixedId = "unsupported-shortcut";

    public UnsupportedShortcutAction(string source) : base(FixedId, null, null, null)
    {
        ShowFullscreen = true;
        // Replaces the null source given to the base constructor.
        Source = source;
    }

    public override string Type => "unsupportedShortcut";
}
