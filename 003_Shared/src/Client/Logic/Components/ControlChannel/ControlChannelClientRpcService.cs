using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Logic.Components.ControlChannel
{
	/// <summary>
	/// Exposes the JSON-RPC methods the gateway calls on this client. Each method turns the payload
	/// into a contract and passes it on to the receiver; it keeps no state of its own.
	/// </summary>
	public class ControlChannelClientRpcService
	{
		private readonly IControlChannelRemedyEvents _controlChannelRemedyEvents;

		public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
		{
			_controlChannelRemedyEvents = receiver;
		}

		[JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
		// JsonNode is used to match input
		public void GatewayConfigRelay(JsonNode node)
		{
			// ConvertToContract throws InvalidRequest back to the caller when the payload
			// deserializes to null, so no handler ever sees a null contract.
			GatewayConfigRelayContract contract = ConvertToContract<GatewayConfigRelayContract>(node);

			Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");

			_controlChannelRemedyEvents.HandleGatewayConfigRelay(new(contract.Gateways));
		}

		[JsonRpcMethod("otel-config", UseSingleObjectParameterDeserialization = true)]
		// JsonNode is used to match input
		public void OtelConfig(JsonNode node)
		{
			OtelConfigContract contract = ConvertToContract<OtelConfigContract>(node);

			Log.Debug($"Received otel config relay for collector ipv4 '{contract.CollectorIpv4}', ipv6 '{contract.CollectorIpv6}', port {contract.CollectorPort}");

			_controlChannelRemedyEvents.HandleOtelConfig(new(contract));
		}

		// RPC calls should return void or Task (and be capitalized). Currently, Remedies are the only RPC calls that return Task


		[JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
		/// <summary>
		/// Handles one-of client apps received from the service
		/// </summary>
		/// <param name="node">The action as json node </param>
		public async Task RemedyActionsOneOfAsync(JsonNode node)
		{
			OneOfContract contract = ConvertToContract<OneOfContract>(node);

			Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions?.Count}");

			// A missing Actions list is treated as empty, so a one-of with no actions does
			// nothing.
			foreach (RemedyContract remedyContract in contract.Actions ?? new())
			{
				// Actions run one after another, each awaited before the next starts. A type that
				// is not listed is skipped without an error.
				switch (remedyContract.Type)
				{
					case "display-message":
						await _controlChannelRemedyEvents.HandleDisplayMessageAsync(new(remedyContract.Message, remedyContract.ActionIdentifier, contract.GroupId));
						break;
					case "otp-authentication":
						// In a grouped action the group's DisplayName labels the prompt, not the
						// action's own name, and GroupId ties the action to the group.
						await _controlChannelRemedyEvents.HandleOtpAsync(new(remedyContract.Message, new(remedyContract.ClaimSuffix, remedyContract.ProviderId, contract.DisplayName), remedyContract.ActionIdentifier, contract.GroupId));
						break;
					case "password-authentication":
						await _controlChannelRemedyEvents.HandleEnterPasswordAsync(new(remedyContract.Message, new(remedyContract.ClaimSuffix, remedyContract.ProviderId, contract.DisplayName), remedyContract.ActionIdentifier, contract.GroupId));
						break;
					case "reason":
						// A reason prompt has no provider, so Guid.Empty is passed in place of a
						// provider id.
						await _controlChannelRemedyEvents.HandleReasonAsync(new(remedyContract.Message, new(remedyContract.ClaimSuffix, Guid.Empty, contract.DisplayName), remedyContract.ActionIdentifier, contract.GroupId));
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Handles Remedy Action Display Message received from the service or older client build.
		/// </summary>
		/// <param name="node">The action as json node </param>
		[JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
		public async Task DisplayMessageAsync(JsonNode node)
		{
			DisplayMessageContract contract = ConvertToContract<DisplayMessageContract>(node);

			Log.Debug("Display Message '" + contract.Message + "'");

			// A stand-alone action has no group, so a null group id is passed.
			await _controlChannelRemedyEvents.HandleDisplayMessageAsync(new(contract.Message, contract.ActionIdentifier, null));
		}

		/// <summary>
		/// Handles Remedy Action Otp received from the service or older client build.
		/// </summary>
		/// <param name="node">The action as json node </param>
		[JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
		public async Task OtpAuthenticationAsync(JsonNode node)
		{
			RemedyContract contract = ConvertToContract<RemedyContract>(node);

			Log.Debug("On Otp '" + contract.ProviderId + "'");

			// The label falls back from Name to DisplayName; see ParseRemedyName.
			await _controlChannelRemedyEvents.HandleOtpAsync(new(contract.Message, new(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier, null));
		}

		/// <summary>
		/// Handles Remedy Action Password received from the service or older client build.
		/// </summary>
		/// <param name="node">The action as json node </param>
		[JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
		public async Task PasswordAuthenticationAsync(JsonNode node)
		{
			RemedyContract contract = ConvertToContract<RemedyContract>(node);

			Log.Debug("On EnterPassword '" + contract.Message + "'");

			await _controlChannelRemedyEvents.HandleEnterPasswordAsync(new(contract.Message, new(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier, null));
		}

		/// <summary>
		/// Handles Remedy Action Reason received from the service or older client build.
		/// </summary>
		/// <param name="node">The action as json node </param>
		[JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
		public async Task ReasonAsync(JsonNode node)
		{
			RemedyContract contract = ConvertToContract<RemedyContract>(node);

			Log.Debug("On Reason '" + contract.Message + "'");

			// As in the one-of path, a reason carries Guid.Empty as its provider id.
			await _controlChannelRemedyEvents.HandleReasonAsync(new(contract.Message, new(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)), contract.ActionIdentifier, null));
		}

		/// <summary>
		/// Handles Token Renewal Notification
		/// </summary>
		/// <param name="node">Contract received from the service</param>
		[JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
		public void TokenRenewalNotification(JsonNode node)
		{
			TokenRenewalNotificationContract contract = ConvertToContract<TokenRenewalNotificationContract>(node);

			Log.Debug("On Token renewal notification '" + contract.Id + "'");

			// TimeLeft is passed through unchanged. The receiver hands it to UpdateTokenId
			// together with the id.
			_controlChannelRemedyEvents.HandleTokenRenewal(new(contract.Id, contract.TimeLeft));
		}

		/// <summary>
		/// Handles Token Revocation Notification
		/// </summary>
		/// <param name="node">Contract received from the service</param>
		[JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
		public void TokenRevocation(JsonNode node)
		{
			TokenRevocationContract contract = ConvertToContract<TokenRevocationContract>(node);

			Log.Debug("On Token revocation notification '" + contract.Id + "'");

			_controlChannelRemedyEvents.HandleTokenRevocation(new(contract.Id, contract.Reason, contract.TimeLeft));
		}

		/// <summary>
		/// Handles Session Removed Notification
		/// </summary>
		/// <param name="node">Contract received from the service</param>
		[JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
		public void SessionRemoved(JsonNode node)
		{
			SessionRemovedContract contract = ConvertToContract<SessionRemovedContract>(node);

			Log.Debug("On Session removed notification '" + contract.Reason + "'");

			// Only the reason is forwarded. The receiver takes the token id from the token
			// provider.
			_controlChannelRemedyEvents.HandleSessionRemoved(new(contract.Reason));
		}

		/// <summary>
		/// Handles App update Notification
		/// </summary>
		/// <param name="apps">Apps contract received from the service</param>
		[JsonRpcMethod("app-update")]
		public void AppUpdate(Dictionary<string, AppContract> apps)
		{
			// The guard skips serializing the whole app map when debug logging is off.
			if (Log.IsDebugEnabled)
			{
				Log.Debug("On Apps Update notification '" + Utility.Json.Serializer.ToJson(apps) + "'");
			}
			// This is the only method here that does not use single-object deserialization.
			// StreamJsonRpc binds the params straight to the dictionary, so a null payload is not
			// checked here.
			_controlChannelRemedyEvents.HandleAppUpdate(new AppsContract { Apps = apps });
		}

		/// <summary>
		/// Handles sent logs notification
		/// </summary>
		/// <param name="node">The command to send logs from the service</param>
		[JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
		public void SendLogs(JsonNode node)
		{
			// The raw node is logged before conversion, so a payload that fails to convert still
			// shows up in the debug log.
			if (Log.IsDebugEnabled)
			{
				Log.Debug("On Send Logs notification '" + Utility.Json.Serializer.ToJson(node) + "'");
			}

			SendLogsContract contract = ConvertToContract<SendLogsContract>(node);
			// A request without Id or Hostname is dropped quietly rather than returned as an error
			// to the gateway.
			if (contract.Id == null || contract.Hostname == null)
			{
				Log.Warn($"Send Logs notification missing Id or Hostname; skipping. Id: '{contract.Id ?? "null"}', Hostname: '{contract.Hostname ?? "null"}'");
				return;
			}
			try
			{
				// The receiver only starts the collection in the background. Exceptions caught
				// here come from starting it; failures during collection are not reported back
				// over RPC.
				_controlChannelRemedyEvents.HandleSendLogs(contract.Id, contract.Hostname);
			}
			catch(NotImplementedException)
			{
				// NotImplementedException means this client has no log support. It is reported
				// under CollectLogsFailure so the gateway can tell it apart from a general
				// TransactionFailed.
				throw new RemoteInvocationException("Log collection is not supported on this Client.", (int)ControlChannelError.CollectLogsFailure, (object?)null);
			}
			catch (Exception ex)
			{
				Debug.Log.Error("Failed to collect logs. " + ex);
				throw new RemoteInvocationException("Failed to collect logs. " + ex.Message, (int)ControlChannelError.TransactionFailed, (object?)null);
			}
		}

		private static string? ParseRemedyName(RemedyContract contract)
		{
			// An empty Name counts the same as a missing one. For example, Name "" and DisplayName
			// "Corp" gives "Corp".
			return string.IsNullOrEmpty(contract.Name) ? contract.DisplayName : contract.Name;
		}
		private static T ConvertToContract<T>(JsonNode node)
		{
			T? contract = JsonSerializer.Deserialize<T>(node);
			if (contract != null)
			{
				return contract;
			}

			Log.Warn("Failed to convert control channel contract.");
			// A RemoteInvocationException carries the InvalidRequest code back to the gateway as a
			// JSON-RPC error, instead of failing only on this side.
			throw new RemoteInvocationException("Invalid request", (int)JsonRpcErrorCode.InvalidRequest, (object?)null);
		}
	}
}
