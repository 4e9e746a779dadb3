/*
 * Extension helpers that pick actions by interface type from a sequence, passing the sequence
 * through OrEmptyIfNull before iterating.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class ActionExtensions
{
    /// <summary>
    /// Returns the first ILoginAction in sequence order, or null when none matches.
    /// </summary>
    public static ILoginAction FindFirstLoginAction(this IEnumerable<IAction> actions)
    {
        foreach (var action in actions.OrEmptyIfNull())
        {
            if (action is ILoginAction loginAction)
            {
                return loginAction;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a new list on each call, keeping sequence order; the list is empty when nothing
    /// matches.
    /// </summary>
    public static List<IUserAction> GetUserActions(this IEnumerable<IAction> actions)
    {
        var userActions = new List<IUserAction>();

        foreach (var action in actions.OrEmptyIfNull())
        {
            if (action is IUserAction userAction)
            {
                userActions.Add(userAction);
            }
        }

        return userActions;
    }

    public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
    {
        // Login actions of any other type are left unchanged.
        if (action is AuthenticationLoginAction authenticationLoginAction)
        {
            authenticationLoginAction.AutoLoginOngoing = autoLoginOngoing;
        }
    }
}
