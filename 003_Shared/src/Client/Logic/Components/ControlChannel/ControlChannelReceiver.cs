using System.Threading.Tasks;
using System;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;
using System.Collections.Generic;
using Shared.Client.Tokens;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel
{
	/// <summary>
	/// This class implements the IControlChannelRemedyEvents contract. 
	/// Logic in here should be kept to a Minimum.
	/// </summary>
	public class ControlChannelReceiver : IControlChannelRemedyEvents
	{
		/// <summary>
		/// This site id selects the entitlement token that gateway, otel and app updates act on.
		/// </summary>
		private readonly string _siteId;
		private readonly string _debugName;
		private readonly IRemedyConsumer _remedyConsumer;
		private readonly ITokenProvider _tokenProvider;
		private readonly ClientAppSource _clientAppSource;
		private readonly LogPackageHandler _logPackageHandler;
		/// <summary>
		/// One ConsumableProperties instance is shared by every remedy this receiver consumes.
		/// </summary>
		private readonly ConsumableProperties _remedyProps;

		public ControlChannelReceiver(string siteId, string debugName, IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
		{
			_siteId = siteId;
			_debugName = debugName;
			_remedyConsumer = remedyConsumer;
			_tokenProvider = tokenProvider;
			_clientAppSource = clientAppSource;
			_logPackageHandler = logPackageHandler;
			_remedyProps = new ConsumableProperties();
		}

		/// <summary>
		/// Handles updating the gateway configuration received from the gateway.
		/// </summary>
		/// <param name="gatewayConfigRelay">the gateway endpoint changes to update</param>
		public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
		{
			Log.Info($"Gateway config relay is received by '{_debugName}'. {gatewayConfigRelay}");

			EntitlementToken? entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
			if (entitlementToken == null)
			{
				Log.Warn(_debugName.CreateCallerLog("Could not find entitlement for site with id '" + _siteId + "'"));
				return;
			}

			// Gateways is the list held inside the entitlement token, and it is changed in place
			// below, so the token itself sees the new gateways.
			List<GatewayInfo>? existingGateways = entitlementToken.SiteInfo.Gateways;
			// An empty list is rejected because the VPN protocol for the new entries is copied
			// from the first existing gateway.
			if (existingGateways == null || existingGateways.Count <= 0)
			{
				Log.Warn(_debugName.CreateCallerLog("No gateways found for site with id '" + _siteId + "'. Cannot process gateway config relay."));
				return;
			}

			// The relay carries no protocol, so every relayed gateway gets the protocol the site
			// already used.
			ConnectionHandshake vpnProtocol = existingGateways.First().VpnProtocol;

			List<GatewayUpdate> relayedGateways = gatewayConfigRelay.Gateways;
			// The list is replaced as a whole, not merged. If the relay is empty, the site is left
			// with no gateways.
			existingGateways.Clear();
			existingGateways.AddRange(relayedGateways.Select(gateway => new GatewayInfo()
			{
				Host = gateway.Hostname,
				Name = gateway.Name,
				VpnProtocol = vpnProtocol,
				Weight = gateway.Weight,
			}));

			// Listeners are signalled only after the list has been fully rebuilt.
			_tokenProvider.GatewaysUpdated();
		}

		public void HandleOtelConfig(OtelCollectorEndpoint endpoint)
		{
			Log.Info($"Otel config relay is received by '{_debugName}'.");
			Log.Debug($"Endpoint IP: {endpoint}");

			if (!endpoint.IsValid)
			{
				Log.Warn(_debugName.CreateCallerLog($"Received an invalid otel collector endpoint: {endpoint}"));
				return;
			}

			EntitlementToken? entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
			if (entitlementToken == null)
			{
				Log.Warn(_debugName.CreateCallerLog("Could not find entitlement for site with id '" + _siteId + "'"));
				return;
			}

			// IsUpdated decides whether the endpoint changed. Only the log line depends on the
			// result here.
			if (!entitlementToken.SiteInfo.OtelCollector.IsUpdated(endpoint))
			{
				Log.Debug("Otel collector endpoint for site with id '" + _siteId + "' is unchanged. Nothing more to do.");
				return;
			}

			Log.Info("Otel collector endpoint for site with id '" + _siteId + "' is updated.");
			Log.Debug($"Endpoint IP: {endpoint}");
		}

		/// <summary>
		/// Consumes a Display Message Remedy.
		/// </summary>
		/// <param name="displayMessage">the display message remedy requested to be displayed by the control channel</param>
		public async Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage)
		{
			Log.Info($"Display Message remedy action is received by '{_debugName}'. {displayMessage}");
			await _remedyConsumer.ConsumeAsync(displayMessage,
				_remedyProps);
		}

		/// <summary>
		/// Consumes an Otp Remedy.
		/// </summary>
		/// <param name="otp">the otp remedy requested to be displayed by the control channel</param>
		public async Task HandleOtpAsync(RemedyOtp otp)
		{
			Log.Info($"OTP remedy action is received by '{_debugName}'. {otp}");
			await _remedyConsumer.ConsumeAsync(otp,
				_remedyProps);
		}

		/// <summary>
		/// Consumes a Reason Remedy.
		/// </summary>
		/// <param name="reason">the Reason remedy requested to be displayed by the control channel</param>
		public async Task HandleReasonAsync(RemedyReason reason)
		{
			Log.Info($"Reason remedy action is received by '{_debugName}'. {reason}");
			await _remedyConsumer.ConsumeAsync(reason,
				_remedyProps);
		}

		/// <summary>
		/// Consumes a Password Remedy.
		/// </summary>
		/// <param name="enterPassword">the Password remedy requested to be displayed by the control channel</param>
		public async Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword)
		{
			Log.Info($"Password remedy action is received by '{_debugName}'. {enterPassword}");
			await _remedyConsumer.ConsumeAsync(enterPassword,
				_remedyProps);
		}

		/// <summary>
		/// Updates the Token information with the provided token revocation.
		/// </summary>
		/// <param name="tokenRevocation">Token revocation to be processed.</param>
		public void HandleTokenRevocation(TokenRevocation tokenRevocation)
		{
			Log.Info($"Token revocation for [{tokenRevocation.TokenId ?? "null"}] is received by '{_debugName}'. Will update the token.");
			// Revocation and renewal both go through UpdateTokenId. The token provider tells them
			// apart only by TimeLeft.
			_tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
		}

		/// <summary>
		/// Updates the Token information with the provided token renewal.
		/// </summary>
		/// <param name="tokenRenewal">Token renewal to be processed.</param>
		public void HandleTokenRenewal(TokenRenewal tokenRenewal)
		{
			Log.Info($"Token renewal for [{tokenRenewal.TokenId ?? "null"}] is received by '{_debugName}'. Will update the token.");
			_tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
		}

		/// <summary>
		/// Updates the Token information when a sessions is terminated
		/// </summary>
		/// <param name="reason">The session removal to be processed.</param>
		public void HandleSessionRemoved(SessionRemoved reason)
		{
			// If there is no claims token, tokenId is null and null is passed on.
			string? tokenId = _tokenProvider.ClaimsToken?.Info.TokenId;
			Log.Info($"Session removed for [{tokenId}] is received by '{_debugName}'. Will update the token if not logging out.");

			// A TimeLeft of 0 marks the session's token as expired.
			_tokenProvider.UpdateTokenId(tokenId, 0);
		}

		/// <summary>
		/// Updates the ClientApps information with the provided Apps contract.
		/// </summary>
		/// <param name="appsContract">The apps to be updated in the ClicentApps in the ClientAppProvider</param>
		public void HandleAppUpdate(AppsContract appsContract)
		{
			EntitlementToken? entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
			if (entitlementToken == null)
			{
				Log.Warn(_debugName.CreateCallerLog("Could not find entitlement for site with id '" + _siteId + "'"));
				return;
			}
			SiteInfo siteInfo = entitlementToken.SiteInfo;
			// The whole app list is replaced, not merged, and tagged with the site's name.
			_clientAppSource.ClientApps = ClientAppParser.ParseSiteApps(siteInfo.Name, appsContract);
		}

		/// <summary>
		/// Saves logs and signals the token provider with the result.
		/// </summary>
		public void HandleSendLogs(string id, string hostname)
		{
			Log.Info($"Sends logs received by '{_debugName}'.");

			// Fire-and-forget: the RPC call returns before the logs are saved. Errors inside the
			// task are only logged, never sent back to the gateway.
			_ = Task.Run(async () =>
			{
				try
				{
					string zipPath = await _logPackageHandler.SaveLogsAsync().ConfigureAwait(false);
					// The result is handed over through the SendLogs property only after the zip
					// exists.
					_tokenProvider.SendLogs = (_debugName, id, hostname, zipPath);
				}
				catch (Exception ex)
				{
					Log.Error("Failed to collect logs. " + ex);
				}
			});
		}
	}
}
