using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Abstract base class for handling empower contract logic with user action support.
/// This class provides common functionality for processing user action requests,
/// including validation, action data setting, and submission.
/// </summary>
/// <typeparam name="TContract">The type of user action contract to process,
/// must derive from UserActionContract.</typeparam>
/// <typeparam name="TActionType">The type of user action to handle,
/// must implement IUserAction interface.</typeparam>
public abstract class EmpowerUserActionContractLogic<TContract, TActionType>(TContract contract)
        : EmpowerContractLogic<TContract>(contract)
        where TContract : UserActionContract
        where TActionType : IUserAction
{
    /// <summary>
    /// Copies request fields onto the matched action before it is submitted; called only after the
    /// id lookup and the type check both passed.
    /// </summary>
    protected abstract void SetActionData(TContract contract, TActionType action);

    /// <summary>
    /// Processes the user action contract by validating the request,
    /// setting action data, and submitting the action.
    /// </summary>
    /// <param name="contract">The user action contract containing the request data.</param>
    /// <param name="loginAction">The current login action context.</param>
    /// <param name="statusProvider">The status provider for accessing session state.</param>
    /// <param name="actionCenter">The action center session.</param>
    /// <returns>A task representing the asynchronous operation with the result.</returns>
    protected override async Task<EmpowerJsonRpcResult> ProcessAsync(
                TContract contract,
                ILoginAction loginAction,
                StatusProvider statusProvider,
                IActionCenterSession actionCenter)
    {
        // An unknown id and an action of the wrong type both stop here, so nothing is set or
        // submitted.
        if (!ValidateUserAction(contract.Id, statusProvider, out var action, out var jsonRpcResult))
        {
            return jsonRpcResult;
        }

        // Data must be set before the old error is cleared and the action submitted, so the submit
        // sees the new values.
        SetActionData(contract, action);

        // We ignore the old message and display the new one.
        action.RemoveErrorMessage();

        // On success the result stays the GeneralSuccess set during validation.
        await action.SubmitAsync().ConfigureAwait(false);
        return jsonRpcResult;
    }

    /// <summary>
    /// Validates the user action request and retrieves the corresponding user action instance.
    /// </summary>
    /// <param name="id">The identifier of the user action request.</param>
    /// <param name="statusProvider">The status provider for accessing session state.</param>
    /// <param name="validatedAction">When validation succeeds, contains the retrieved user action instance.</param>
    /// <param name="jsonRpcResult">The JSON RPC result indicating success or error condition.</param>
    /// <returns>True if validation succeeds; otherwise, false.</returns>
    private static bool ValidateUserAction(
            string id,
            StatusProvider statusProvider,
            [NotNullWhen(true)] out TActionType? validatedAction,
            out EmpowerJsonRpcResult jsonRpcResult)
    {
        validatedAction = default;

        // The base result is reused only when the type check below passes; an unknown id yields a
        // null action and falls into the else branch.
        EmpowerDefaultUserActionContractLogic.ValidateUserActionBase(id, statusProvider, out var action, out jsonRpcResult);

        if (action is TActionType tAction)
        {
            validatedAction = tAction;
        }
        else
        {
            // This replaces UaRequestNotFoundError with GeneralError, so callers see the same code
            // for an unknown id and for a wrong action type.
            jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralError;
            return false;
        }

        return true;
    }
}

/// <summary>
/// Accepts any IUserAction and sets no data, so a generic response only submits the matched action.
/// </summary>
public class EmpowerDefaultUserActionContractLogic :
        EmpowerUserActionContractLogic<RespondGenericContract, IUserAction>
{
    protected EmpowerDefaultUserActionContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Nothing to copy: RespondGenericContract carries only the id.
    /// </summary>
    protected override void SetActionData(RespondGenericContract contract, IUserAction action)
    {
    }

    /// <summary>
    /// Validates the user action request by retrieving the user action.
    /// </summary>
    /// <param name="id">The identifier of the user action request.</param>
    /// <param name="statusProvider">The status provider for accessing session state.</param>
    /// <param name="validatedAction">When validation succeeds, contains the retrieved user action instance.</param>
    /// <param name="jsonRpcResult">The JSON RPC result indicating success or error condition.</param>
    /// <returns>True if validation succeeds; otherwise, false.</returns>
    public static bool ValidateUserActionBase(
            string id,
            StatusProvider statusProvider,
            [NotNullWhen(true)] out IUserAction? validatedAction,
            out EmpowerJsonRpcResult jsonRpcResult)
    {
        // Starts as success so the only failure reported from here is an id that matches no
        // action.
        jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralSuccess;
        validatedAction = null;

        // Validate that the user action request exists.
        var action = statusProvider.GetUserActionFromId(id);
        if (action is null)
        {
            jsonRpcResult = EmpowerJsonRpcReturnCodes.UaRequestNotFoundError;
            return false;
        }

        validatedAction = action;
        return true;
    }
}
