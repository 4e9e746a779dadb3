/*
 * Consumes an IConsumable asynchronously; an overload also takes ConsumableProperties for the
 * call.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

public interface IRemedyConsumer
{
    Task ConsumeAsync(IConsumable consumable);
    Task ConsumeAsync(IConsumable consumable, ConsumableProperties props);
}
