/*
 * Entry point for incoming requests. It forwards logout, shutdown, suspend, resume and
 * portal-introduction commands straight to the shared StatusProvider. It also runs a contract
 * logic object against the login action found among the pending consumer actions, and turns the
 * outcome into a return value or a thrown RemoteInvocationException.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    public class EmpowerIncomingContractLogic : IDisposable
    {
        private readonly StatusProvider _statusProvider;

        public EmpowerIncomingContractLogic(StatusProvider statusProvider)
        {
            _statusProvider = statusProvider;
        }

        /// <summary>
        /// Read afresh on each access; the null-conditional makes it null when
        /// GetPendingConsumerActions returns null.
        /// </summary>
        private ILoginAction LoginAction => _statusProvider.GetPendingConsumerActions()?.FindFirstLoginAction();

        private AppSettings AppSettings => _statusProvider.AppSettings;

        public void Dispose()
        {
        }

        public void Logout()
        {
            _statusProvider.Logout(true);
        }

        public void Shutdown()
        {
            _statusProvider.Shutdown();
        }

        public async Task SuspendAsync()
        {
            await _statusProvider.SuspendAsync();
        }

        public void Resume()
        {
            _statusProvider.Resume();
        }

        public void PortalIntroductionShown()
        {
            _statusProvider.PortalIntroductionShown();
        }

        public async Task<object> ContractResponseAsync<TContract>(EmpowerContractLogic<TContract> contractLogic)
        {
            // Yields the success payload, or throws from GetResultObject for any error result,
            // including the internal error produced by the catch below.
            var result = await RunContractResponseAsync(contractLogic).ConfigureAwait(false);
            return result.GetResultObject();
        }

        private async Task<EmpowerJsonRpcResult> RunContractResponseAsync<TContract>(EmpowerContractLogic<TContract> contractLogic)
        {
            try
            {
                // Read inside the try so that a failure while looking up the login action is also
                // logged and mapped to InternalError (-2) instead of escaping.
                var loginAction = LoginAction;
                return await contractLogic.ProcessAsync(loginAction, _statusProvider).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"Error while handling empower requests. $'{ex}'");
                return EmpowerJsonRpcReturnCodes.InternalError;
            }
        }
    }
}
