/*
 * Sends configurator requests to the running service over JSON-RPC, one named method per public
 * call, and returns the typed reply contract. Every call goes through FetchContractAsync. It opens
 * a new connection from the factory, waits for the reply under a timeout, and disposes the
 * connection before returning, so no connection is kept between calls.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Shared.Debug;
using Shared.Utility;

namespace Stratus.WindowsClient.Configurator
{
	class ServiceContext
	{
		private readonly ITextCommunicationFactory _configuratorCommunicationFactory;

		public ServiceContext(ITextCommunicationFactory configuratorCommunicationFactory) => _configuratorCommunicationFactory = configuratorCommunicationFactory;

		public Task<ConfigurationResponseContract> SendConfigurationAsync(ConfigurationContract contract)
			=> FetchContractAsync<ConfigurationResponseContract>("send-config", contract);

		public Task<GenericContract> RemoveConfigAsync() => FetchContractAsync<GenericContract>("remove-config");

		public Task<GenericContract> RequestReloadAsync() => FetchContractAsync<GenericContract>("request-reload");

		public Task<StoredConfigurationContract> GetConfigAsync() => FetchContractAsync<StoredConfigurationContract>("get-config");

		public Task<StatusResponseContract> GetStatusAsync() => FetchContractAsync<StatusResponseContract>("get-status", new StatusContract());

		/// <summary>
		/// Status and details share the get-status method and differ only in the ShowDetails flag
		/// of the contract sent.
		/// </summary>
		public Task<StatusResponseContract> GetDetailsAsync() => FetchContractAsync<StatusResponseContract>("get-status", new StatusContract() { ShowDetails = true });

		[System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
		private async Task<T> FetchContractAsync<T>(string method, object? contract = null)
		{
			try
			{
				Log.Info("Connecting to the service.");

				var communication = _configuratorCommunicationFactory.Create();

				using var rpc = JsonRpcFactory.CreateJsonRpc(communication, "ConfiguratorServiceRpc");
				{
					rpc.StartListening();

					Log.Info($"Connection succeeded. Sending {method} request.");

					// A call without a contract invokes the method with no parameter object at
					// all.
					var invokeTask = contract is null ? rpc.InvokeWithParameterObjectAsync<T>(method) : rpc.InvokeWithParameterObjectAsync<T>(method, contract);

					// The timeout source is created after the request has been sent.
					// WithCancellation only abandons the wait by throwing
					// OperationCanceledException; it does not cancel the remote call.
					using var cancellationTokenSource = CommunicationHelper.GetTimeoutTokenSource();

					var result = await invokeTask.WithCancellation(cancellationTokenSource.Token).ConfigureAwait(false);

					Log.Info("Response received.");

					// The result is serialised only when debug logging is on, so the cost is
					// avoided otherwise.
					if(Log.IsDebugEnabled)
					{
						Log.Debug($"Returned JSON '{(result is null ? null : Shared.Utility.Json.Serializer.ToJson(result)) ?? "null"}'");
					}

					return result;
				}
			}
			catch (Exception ex)
			{
				Log.Warn($"Unexpected error: '{ex.Message}'");
				// Rethrows the inner exception when there is one, so callers see the underlying
				// cause rather than its wrapper.
				throw ex.InnerException ?? ex;
			}
		}
	}
}
