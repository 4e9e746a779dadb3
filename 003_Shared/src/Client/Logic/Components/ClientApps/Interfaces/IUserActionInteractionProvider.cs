/*
 * Pairs two interfaces. The provider builds user interactions from one consumable or from several,
 * sharing one set of properties. It is also handed a listener, whose UserActionFinished call
 * signals that an action ended.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IUserActionEndListener
{
    void UserActionFinished();
}

public interface IUserActionInteractionProvider
{
    Task CreateUserInteractionAsync(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props);
    Task CreateMultipleUserInteractionsAsync(IEnumerable<IConsumable> userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props);
    void TryRemoveExisting();
}
