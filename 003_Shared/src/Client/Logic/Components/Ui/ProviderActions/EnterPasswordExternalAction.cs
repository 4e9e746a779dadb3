using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordExternalAction : UserAction
{
    public RemedyProperties RemedyProperties { get; }
    public string Name { get; }

    public override string Type => "enterPasswordExternal";
}
