/*
 * Serves as the remote-call surface for a connected UI and turns each call into work for the
 * shared contract dispatcher. Most methods log the call, build a contract object from the
 * arguments, wrap it in a matching contract-logic object and return whatever
 * EmpowerIncomingContractLogic.ContractResponseAsync produces. A few lifecycle calls (logout,
 * suspend, resume, quit) call named methods on that dispatcher instead, and a few others go
 * straight to the inherited StatusProvider. The isWeb flag and the liveAppInstance id are fixed at
 * construction and shared by every call. Calls guarded by NotAllowedOnWeb fail with a remote error
 * before any contract logic is created when the service runs for a web client.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using StreamJsonRpc;
using Shared.Debug;
using System;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
	public class EmpowerRpcService : EmpowerRpcServiceHandshake
	{
		/// <summary>
		/// The one dispatcher that every contract-based call goes through. It also receives the
		/// logout, suspend, resume and shutdown requests.
		/// </summary>
		private EmpowerIncomingContractLogic incomingContractLogic;
		/// <summary>
		/// Read only by NotAllowedOnWeb. When true, the guarded calls throw instead of running.
		/// </summary>
		private bool isWeb;
		/// <summary>
		/// Put on the SAML login, switch-user and app-triggered contracts so the receiving logic
		/// can tell which live app instance sent the request. The Guid.Empty initializer is always
		/// overwritten by the constructor.
		/// </summary>
		private Guid liveAppInstance = Guid.Empty;

		/// <summary>
		/// The StatusProvider goes to the handshake base class, which exposes it as the
		/// StatusProvider property used below. The other three arguments are stored as they are.
		/// </summary>
		public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid liveAppInstance) : base(statusProvider)
		{
			this.incomingContractLogic = incomingContractLogic;
			this.isWeb = isWeb;
			this.liveAppInstance = liveAppInstance;
		}

		/// <summary>
		/// Awaits the status provider's ready step first, so the login-error removal below runs
		/// only after readiness has completed. If ReadyAsync throws, no removal happens.
		/// </summary>
		public async Task readyAsync(bool autoLogin = true, String storedSettingsBlob = null)
		{
			// ConfigureAwait(false) is used on every await in this class, so continuations do not
			// resume on a captured synchronization context.
			await StatusProvider.ReadyAsync(new ReadyParams() { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob }).ConfigureAwait(false);

			// We only want to remove the login error if it's a start up for the web client.
			if (StatusProvider.AppSettings.ClientType == ClientType.Web)
			{
				// Runs the same contract logic as removeLoginErrorAsync. Its result is discarded,
				// because readyAsync returns a plain Task. The check above reads the client type
				// from app settings, not the isWeb flag passed to the constructor.
				await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);

			}
		}

		/// <summary>
		/// The profile string is logged and forwarded unchanged. Checking it is left to
		/// SetProfileContractLogic.
		/// </summary>
		public async Task<object> setProfileAsync(String profile)
		{
			Log.Debug($"setProfile to '{profile}'");
			return await incomingContractLogic.ContractResponseAsync<SetProfileContract>(new SetProfileContractLogic(new SetProfileContract()
			{
				Profile = profile
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Reuses SetProfileContract as the payload, but RemoveProfileContractLogic decides what
		/// happens to it. The web guard runs first, so a web caller gets an error and no contract
		/// logic is built.
		/// </summary>
		public async Task<object> removeProfileAsync(String profile)
		{
			Log.Debug($"removeProfile '{profile}'");
			NotAllowedOnWeb(nameof(removeProfileAsync));
			return await incomingContractLogic.ContractResponseAsync<SetProfileContract>(new RemoveProfileContractLogic(new SetProfileContract()
			{
				Profile = profile
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// The web guard throws inside the async method, so the returned Task faults rather than
		/// the call throwing directly.
		/// </summary>
		public async Task<object> setAutoStartAsync(Boolean autoStart)
		{
			Log.Debug($"SetAutoStart to '{autoStart}'");
			NotAllowedOnWeb(nameof(setAutoStartAsync));
			return await incomingContractLogic.ContractResponseAsync<SetAutoStartContract>(new SetAutoStartContractLogic(new SetAutoStartContract()
			{
				AutoStart = autoStart
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Unlike the neighbouring setters, this one has no web guard, so web clients may also
		/// change the auto-SAML setting.
		/// </summary>
		public async Task<object> setAutoSamlAsync(Boolean autoSaml)
		{
			Log.Debug($"SetAutoSaml to '{autoSaml}'");
			return await incomingContractLogic.ContractResponseAsync<SetAutoSamlContract>(new SetAutoSamlContractLogic(new SetAutoSamlContract()
			{
				AutoSaml = autoSaml
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Blocked for web clients. The boolean is passed through as PinCaching.
		/// </summary>
		public async Task<object> setPinCachingAsync(Boolean pinCaching)
		{
			Log.Debug($"SetPinCaching to '{pinCaching}'");
			NotAllowedOnWeb(nameof(setPinCachingAsync));
			return await incomingContractLogic.ContractResponseAsync<SetPinCachingContract>(new SetPinCachingContractLogic(new SetPinCachingContract()
			{
				PinCaching = pinCaching
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// The unnamed optional string lets a caller send one argument or none. It is never read.
		/// </summary>
		public async Task<object> verifyUserApprovalAsync(String _ = null)
		{
			Log.Debug("VerifyUserApproval");
			return await incomingContractLogic.ContractResponseAsync<VerifyUserApprovalContract>(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract())).ConfigureAwait(false);
		}

		/// <summary>
		/// Goes through the same SetMimeUrlContractLogic as setMimeUrlAsync, but never sets
		/// AutoLogin, so the contract's default value for it applies.
		/// </summary>
		public async Task<object> setProvidedUrlAsync(String url)
		{
			Log.Debug($"SetProvidedUrl with '{url}'");
			NotAllowedOnWeb(nameof(setProvidedUrlAsync));
			return await incomingContractLogic.ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract()
			{
				Url = url
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Uses the same UrlContract payload as the two URL setters, but ValidateUrlContractLogic
		/// decides the outcome.
		/// </summary>
		public async Task<object> validateUrlAsync(String url)
		{
			Log.Debug($"ValidateUrl with '{url}'");
			NotAllowedOnWeb(nameof(validateUrlAsync));
			return await incomingContractLogic.ContractResponseAsync<UrlContract>(new ValidateUrlContractLogic(new UrlContract()
			{
				Url = url
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// The only URL call that sets AutoLogin, taken from the caller's second argument.
		/// </summary>
		public async Task<object> setMimeUrlAsync(String url, Boolean autoLogin)
		{
			Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
			NotAllowedOnWeb(nameof(setMimeUrlAsync));
			return await incomingContractLogic.ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract()
			{
				Url = url,
				AutoLogin = autoLogin
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Not web-guarded, so web clients can change the locale too.
		/// </summary>
		public async Task<object> setLocaleAsync(String locale)
		{
			Log.Debug($"setLocale to '{locale}'");
			return await incomingContractLogic.ContractResponseAsync<SetLocaleContract>(new SetLocaleContractLogic(new SetLocaleContract()
			{
				Locale = locale
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Only the username is logged. The password, remember-me flag and stored-credentials flag
		/// go only into the contract. The crypto key from app settings is handed to the contract
		/// logic together with the contract.
		/// </summary>
		public async Task<object> loginCredentialsAsync(String username, String password, bool rememberMe = false, bool useStoredCredentials = false)
		{
			Log.Debug($"LoginCredentials with username '{username}'");
			return await incomingContractLogic.ContractResponseAsync<LoginCredentialsContract>(
				new LoginCredentialsContractLogic(
					new LoginCredentialsContract()
					{
						Username = username,
						Password = password,
						RememberMe = rememberMe,
						UseStoredCredentials = useStoredCredentials
					},
					StatusProvider.AppSettings.CryptoKey
				)
			).ConfigureAwait(false);
		}

		/// <summary>
		/// Attaches liveAppInstance so the SAML logic knows which instance started the login.
		/// SwitchUser keeps its default here.
		/// </summary>
		public async Task<object> loginSamlAsync(String _ = null)
		{
			Log.Debug("LoginSaml");
			return await incomingContractLogic.ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract()
			{
				LiveAppInstance = liveAppInstance
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Same contract logic as loginSamlAsync. The only difference is SwitchUser = true, which
		/// marks this request as a user switch rather than a first login.
		/// </summary>
		public async Task<object> switchUserExternalAsync(String _ = null)
		{
			Log.Debug("SwitchUserExternal");
			return await incomingContractLogic.ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract()
			{
				SwitchUser = true,
				LiveAppInstance = liveAppInstance
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Only the certificate thumbprint is set. Pin, CancelPin and Refresh keep their defaults.
		/// </summary>
		public async Task<object> loginCertificateAsync(String thumbprint)
		{
			Log.Debug("LoginCertificate");
			return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificateContractLogic(new LoginCertificateContract() { Thumbprint = thumbprint }))
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Shares LoginCertificatePinContractLogic with loginCertificatePinCancelAsync. Here Pin
		/// carries the value and CancelPin stays at its default. The PIN itself is not logged.
		/// </summary>
		public async Task<object> loginCertificatePinAsync(String pin)
		{
			Log.Debug("LoginCertificatePin");
			return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract() { Pin = pin }))
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Same logic as the PIN entry above, but sends CancelPin = true and no PIN.
		/// </summary>
		public async Task<object> loginCertificatePinCancelAsync(String _ = null)
		{
			Log.Debug("LoginCertificatePinCancel");
			return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract() { CancelPin = true }))
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Uses its own refresh logic, and the contract has Refresh set to true.
		/// </summary>
		public async Task<object> loginCertificateRefreshAsync(String _ = null)
		{
			Log.Debug("loginCertificateRefresh");
			return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificateRefreshContractLogic(new LoginCertificateContract() { Refresh = true }))
				.ConfigureAwait(false);
		}

		/// <summary>
		/// The MFA code is sent in the Pin field and is not written to the log.
		/// </summary>
		public async Task<object> loginMfaCodeAsync(String pin)
		{
			Log.Debug("LoginMfaCode");
			return await incomingContractLogic.ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaCodeContractLogic(new LoginMfaCodeContract() { Pin = pin })).ConfigureAwait(false);
		}

		/// <summary>
		/// Sends an EmptyContract, because starting a FIDO2 step carries no data from the UI.
		/// </summary>
		public async Task<object> loginMfaFido2Async(String _ = null)
		{
			Log.Debug("LoginMfaFido2");
			return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract())).ConfigureAwait(false);
		}

		/// <summary>
		/// Reuses LoginMfaCodeContract for the FIDO2 PIN, but routes it to the FIDO2-specific
		/// logic.
		/// </summary>
		public async Task<object> loginMfaFido2PinAsync(String pin)
		{
			Log.Debug("LoginMFaFido2Pin");
			return await incomingContractLogic.ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract() { Pin = pin })).ConfigureAwait(false);
		}

		/// <summary>
		/// Carries no data. The push step is driven entirely by LoginMfaPushContractLogic.
		/// </summary>
		public async Task<object> loginMfaPushAsync(String _ = null)
		{
			Log.Debug("LoginMfaPush");
			return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract())).ConfigureAwait(false);
		}

		/// <summary>
		/// The explicit form of the removal that readyAsync also runs for web clients. Here the
		/// result is returned to the caller.
		/// </summary>
		public async Task<object> removeLoginErrorAsync(String _ = null)
		{
			Log.Debug("removeLoginError");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()))
				.ConfigureAwait(false);
		}

		public async Task<object> abortProfileSelectionAsync(String _ = null)
		{
			Log.Debug("AbortProfileSelection");
			return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new AbortProfileSelectionContractLogic(new EmptyContract())).ConfigureAwait(false);
		}

		public async Task<object> cancelAutoLoginAsync(String _ = null)
		{
			Log.Debug("CancelAutoLogin");
			return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new CancelAutoLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
		}

		public async Task<object> cancelLoginAsync(String _ = null)
		{
			Log.Debug("CancelLogin");
			return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new CancelLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
		}

		/// <summary>
		/// Synchronous, and it returns nothing to the caller. It delegates straight to the
		/// dispatcher's Logout without building a contract.
		/// </summary>
		public void logout(String _ = null)
		{
			Log.Debug("Logout");
			incomingContractLogic.Logout();
		}

		/// <summary>
		/// Blocked for web clients. Otherwise it awaits the dispatcher's SuspendAsync.
		/// </summary>
		public async Task suspendAsync(String _ = null)
		{
			Log.Debug("Suspend");
			NotAllowedOnWeb(nameof(suspendAsync));
			await incomingContractLogic.SuspendAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Synchronous counterpart to suspendAsync. For web clients the guard throws directly from
		/// this method.
		/// </summary>
		public void resume(String _ = null)
		{
			Log.Debug("Resume");
			NotAllowedOnWeb(nameof(resume));
			incomingContractLogic.Resume();
		}

		/// <summary>
		/// Logged at Info, unlike the Debug lines elsewhere, so a shutdown request shows up at
		/// default log levels. Web clients cannot trigger it.
		/// </summary>
		public void quit(String _ = null)
		{
			Log.Info("Quit request received from UI.");
			NotAllowedOnWeb(nameof(quit));
			incomingContractLogic.Shutdown();
		}

		/// <summary>
		/// The message-of-the-day id is sent in its own contract type, not the generic response
		/// contract.
		/// </summary>
		public async Task<object> respondMotdAsync(String id)
		{
			Log.Debug($"respondMotd with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<MessageOfTheDayContract>(new RespondMotdContractLogic(new MessageOfTheDayContract()
			{
				Id = id
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Uses RespondGenericContract, where the only field set is Id.
		/// </summary>
		public async Task<object> respondUnsupportedShortcutAsync(String id)
		{
			Log.Debug($"respondUnsupportedShortcut with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract()
			{
				Id = id
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Shares UserActionContract with deactivateUserActionAsync. The two differ only in which
		/// contract logic handles the id.
		/// </summary>
		public async Task<object> activateUserActionAsync(String id)
		{
			Log.Debug($"activateUserAction with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<UserActionContract>(new ActivateActionContractLogic(new UserActionContract()
			{
				Id = id
			})).ConfigureAwait(false);
		}

		public async Task<object> deactivateUserActionAsync(String id)
		{
			Log.Debug($"deactivateUserAction with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<UserActionContract>(new DeactivateActionContractLogic(new UserActionContract()
			{
				Id = id
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Generic id-only response, handled by RespondMessageContractLogic.
		/// </summary>
		public async Task<object> respondMessageAsync(String id)
		{
			Log.Debug($"RespondMessage with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondMessageContractLogic(new RespondGenericContract()
			{
				Id = id
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// The only response that carries free-text reason alongside the id. Both values are
		/// logged.
		/// </summary>
		public async Task<object> respondReasonAsync(String id, String reason)
		{
			Log.Debug($"RespondReason with id:{id} and reason: {reason}");
			return await incomingContractLogic.ContractResponseAsync<RespondReasonContract>(new RespondReasonContractLogic(new RespondReasonContract()
			{
				Id = id,
				Reason = reason
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Only the id is logged. The new password travels only inside RespondCredentialsContract.
		/// </summary>
		public async Task<object> respondRenewCredentialsAsync(String id, String password)
		{
			Log.Debug($"RespondRenewCredentials with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondCredentialsContract>(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract()
			{
				Id = id,
				Password = password
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Id-only response. The PIN variant below uses a separate contract type.
		/// </summary>
		public async Task<object> respondRenewCertificateAsync(String id)
		{
			Log.Debug($"RespondRenewCertificate with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondRenewCertificateContractLogic(new RespondGenericContract() { Id = id }))
				.ConfigureAwait(false);
		}

		/// <summary>
		/// The PIN is placed in the contract but left out of the log line.
		/// </summary>
		public async Task<object> respondRenewCertificatePinAsync(String id, String pin)
		{
			Log.Debug($"RespondRenewCertificatePin with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondCertificatePinContract>(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract() { Id = id, Pin = pin }))
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Id-only response for external renewal, sent in the generic contract.
		/// </summary>
		public async Task<object> respondRenewExternalAsync(String id)
		{
			Log.Debug($"RespondRenewExternal with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondRenewExternalContractLogic(new RespondGenericContract() { Id = id })).ConfigureAwait(false);
		}

		/// <summary>
		/// The id ties the code to the pending MFA prompt. The code itself goes in Pin and is not
		/// logged.
		/// </summary>
		public async Task<object> respondMfaCodeAsync(String id, String pin)
		{
			Log.Debug($"RespondMfaCode with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondMfaContract>(new RespondMfaContractLogic(new RespondMfaContract() { Id = id, Pin = pin })).ConfigureAwait(false);
		}

		/// <summary>
		/// Sends just the prompt id. The FIDO2 PIN follow-up is respondMfaFido2PinAsync.
		/// </summary>
		public async Task<object> respondMfaFido2Async(String id)
		{
			Log.Debug($"RespondMfaFido2 with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondMfaFido2ContractLogic(new RespondGenericContract() { Id = id })).ConfigureAwait(false);
		}

		/// <summary>
		/// Uses the same RespondMfaContract as respondMfaCodeAsync, but routes to the FIDO2 PIN
		/// logic.
		/// </summary>
		public async Task<object> respondMfaFido2PinAsync(String id, String pin)
		{
			Log.Debug($"RespondMfaFido2Pin with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondMfaContract>(new RespondMfaFido2PinContractLogic(new RespondMfaContract() { Id = id, Pin = pin }))
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Reuses UserActionContract to carry the prompt id for the push response.
		/// </summary>
		public async Task<object> respondMfaPushAsync(String id)
		{
			Log.Debug($"RespondMfaPush with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<UserActionContract>(new RespondMfaPushContractLogic(new UserActionContract() { Id = id })).ConfigureAwait(false);
		}

		/// <summary>
		/// Same payload type as respondRenewCredentialsAsync, but handled by the enter-password
		/// logic. The password is not logged.
		/// </summary>
		public async Task<object> respondEnterPasswordAsync(String id, String password)
		{
			Log.Debug($"respondEnterPassword with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondCredentialsContract>(new RespondEnterPasswordContractLogic(new RespondCredentialsContract()
			{
				Id = id,
				Password = password
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// One-argument overload: it sends only the id, to
		/// RespondEnterPasswordCertificateContractLogic.
		/// </summary>
		public async Task<object> respondEnterPasswordCertificateAsync(String id)
		{
			Log.Debug($"respondEnterPasswordCertificate with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract()
			{
				Id = id
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Two-argument overload with the same name: adding a PIN switches both the contract type
		/// and the logic to the PIN variant. Both overloads write the same log text.
		/// </summary>
		public async Task<object> respondEnterPasswordCertificateAsync(String id, String pin)
		{
			Log.Debug($"respondEnterPasswordCertificate with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<RespondCertificatePinContract>(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract()
			{
				Id = id,
				Pin = pin
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Id-only response, routed to the external enter-password logic.
		/// </summary>
		public async Task<object> respondEnterPasswordExternalAsync(String id)
		{
			Log.Debug($"respondEnterPasswordExternal with id:{id}");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract()
			{
				Id = id
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Takes no arguments, unlike most calls here, so it cannot receive the optional ignored
		/// string. It sends an empty generic contract.
		/// </summary>
		public async Task<object> respondReconnectFallbackProfileAsync()
		{
			Log.Debug("respondReconnectFallbackProfile");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondReconnectFallbackProfileContractLogic(new RespondGenericContract()))
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Mirror of the call above. Same empty payload, but routed to the cancel logic.
		/// </summary>
		public async Task<object> respondCancelReconnectFallbackProfileAsync()
		{
			Log.Debug("respondCancelReconnectFallbackProfile");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondReconnectFallbackProfileCancelContractLogic(new RespondGenericContract()))
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Carries no data. The update decision belongs to RespondClientUpdateContractLogic.
		/// </summary>
		public async Task<object> respondClientUpdateAsync(String _ = null)
		{
			Log.Debug("respondClientUpdate");
			return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new RespondClientUpdateContractLogic(new EmptyContract())).ConfigureAwait(false);
		}

		/// <summary>
		/// The log line omits the id, although the contract carries it.
		/// </summary>
		public async Task<object> respondProfileConfigurationUpdateAsync(String id)
		{
			Log.Debug("respondProfileConfigurationUpdate");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract()
			{
				Id = id
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// The log text says respondUserActionBack, not the method name, so searches in the log
		/// need that string.
		/// </summary>
		public async Task<object> triggerUserActionBackAsync(String id)
		{
			Log.Debug("respondUserActionBack");
			return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondUserActionBackContractLogic(new RespondGenericContract()
			{
				Id = id
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Along with the SAML calls, one of the places liveAppInstance is attached, here next to
		/// the triggered app id.
		/// </summary>
		public async Task<object> appTriggeredAsync(String id)
		{
			Log.Debug($"appTriggered with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<AppTriggeredContract>(new AppTriggeredContractLogic(new AppTriggeredContract()
			{
				Id = id,
				LiveAppInstance = liveAppInstance
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// The id is optional and may reach the contract as null.
		/// </summary>
		public async Task<object> appCancelledAsync(String id = null)
		{
			Log.Debug($"respondAppCancelled with id: {id}");
			return await incomingContractLogic.ContractResponseAsync<AppCancelledContract>(new AppCancelledContractLogic(new AppCancelledContract()
			{
				Id = id
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Bypasses the contract dispatcher and returns the string from
		/// StatusProvider.SaveLogsAsync as it is.
		/// </summary>
		public async Task<String> saveLogs(String _ = null)
		{
			Log.Debug("saveLogs");
			return await StatusProvider.SaveLogsAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Sends an EmptyContract. The entitlements come back through the returned object.
		/// </summary>
		public async Task<object> getEntitlementsAsync(String _ = null)
		{
			Log.Debug("getEntitlements");
			return await incomingContractLogic.ContractResponseAsync<EmptyContract>(new GetEntitlementsContractLogic(new EmptyContract())).ConfigureAwait(false);
		}

		/// <summary>
		/// Copies all five values into the contract unchanged. The log line leaves out the browser
		/// and host values.
		/// </summary>
		public async Task<object> systemInformationAsync(String locale, String os, String deviceId, BrowserInformation browser, String host)
		{
			Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
			return await incomingContractLogic.ContractResponseAsync<SetSystemInformationContract>(new SetSystemInformationContractLogic(new SetSystemInformationContract()
			{
				Locale = locale,
				Os = os,
				DeviceId = deviceId,
				Browser = browser,
				Host = host
			})).ConfigureAwait(false);
		}

		/// <summary>
		/// Synchronous notification straight to StatusProvider, with nothing returned to the
		/// caller.
		/// </summary>
		public void portalBannerShown()
		{
			Log.Debug("Portal introduction banner has been shown");
			StatusProvider.PortalIntroductionShown();
		}

		/// <summary>
		/// Always passes true. No call here can set the flag back to false.
		/// </summary>
		public void setNoIntroMessage()
		{
			Log.Debug("setNoIntroMessage received");
			StatusProvider.SetNoIntroMessage(true);
		}

		/// <summary>
		/// Logs a warning on every call and then asks StatusProvider to reload the web profiles.
		/// The call is not web-guarded.
		/// </summary>
		public void reloadWebProfiles()
		{
			Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
			StatusProvider.ReloadWebProfiles();
		}

		/// <summary>
		/// Guard used by the calls that web clients may not make. It returns at once for non-web
		/// instances.
		/// </summary>
		private void NotAllowedOnWeb(string apiName)
		{
			if (!isWeb)
			{
				return;
			}

			Log.Warn($"Web Client attempted an API that is not allowed.");
			// A RemoteInvocationException from StreamJsonRpc, with message "Not allowed", error
			// code -10 and an inner exception that names the blocked call. Callers see this error,
			// and the caller's method never reaches its contract logic.
			throw new RemoteInvocationException("Not allowed", -10, new Exception($"Web Client attempted to invoke '{apiName}'"));
		}
	}
}
