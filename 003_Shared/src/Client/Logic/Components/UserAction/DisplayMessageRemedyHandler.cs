/*
 * Turns a remedy display-message consumable into a DisplayMessageAction request that carries its
 * identifier, message and group id. Once that action is processed, the handler removes the request
 * from the lifecycle logic. Other consumable and action types are ignored.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.UserAction;

public class DisplayMessageRemedyHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
{
    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is RemedyDisplayMessage displayMessage)
        {
            var providerAction = new DisplayMessageAction(displayMessage.ActionIdentifier, displayMessage.Message, displayMessage.GroupId);
            await RequestActionAsync(providerAction, props).ConfigureAwait(false);
        }
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is DisplayMessageAction displayMessageAction)
        {
            // Processing a shown message only withdraws its request; nothing else is done with it.
            await Logic.RemoveRequestAsync(action);
        }
    }
}
