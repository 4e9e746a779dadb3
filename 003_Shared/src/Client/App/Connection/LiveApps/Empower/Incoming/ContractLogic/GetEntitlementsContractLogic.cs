/*
 * Answers a request with no payload with the entitlement contracts of the current session, taken
 * from the status provider's session details handler. The lookup is synchronous, so each outcome
 * is wrapped in Task.FromResult.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class GetEntitlementsContractLogic(EmptyContract contract) :
        EmpowerContractLogic<EmptyContract>(contract)
{
    protected override Task<EmpowerJsonRpcResult> ProcessAsync(
            EmptyContract contract,
            ILoginAction loginAction,
            StatusProvider statusProvider,
            IActionCenterSession actionCenter)
    {
        try
        {
            // When SessionDetailsHandler is null, the conditional access yields null, and that
            // null becomes the result payload.
            var entitlements = statusProvider.SessionDetailsHandler?.GetEntitlementsContracts();
            return Task.FromResult(EmpowerJsonRpcResult.CreateResult(entitlements));
        }
        catch (ErrorMessageException e)
        {
            // Both ErrorMessageException and InvalidOperationException become an error result that
            // carries the exception's message. Other exception types propagate.
            return Task.FromResult(EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message));
        }
        catch (InvalidOperationException e)
        {
            return Task.FromResult(EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message));
        }
    }
}
