using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks the user to sign in again to renew the claims token; Done is called once that happened.
/// </summary>
public class TokenRenewalConsumable(Action done) : IConsumable
{
    public Action Done { get; } = done;
}
