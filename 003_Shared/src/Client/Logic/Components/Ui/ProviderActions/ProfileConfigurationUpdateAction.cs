/*
 * A signal that the profile configuration was updated, carrying no message, source or group.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ProfileConfigurationUpdateAction : UserAction
{
    private const string FixedId = "profile-configuration-update";

    public ProfileConfigurationUpdateAction() : base(FixedId, null, null, null)
    {
    }

    public override string Type => "profileConfigurationUpdate";
}
