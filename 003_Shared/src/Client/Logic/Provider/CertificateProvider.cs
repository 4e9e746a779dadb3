/*
 * Keeps the CA and VPN client certificates in memory and raises an event when they change. The CA
 * certificate is read from secure storage and is fetched from the controller only when storage has
 * none and the caller allows it. A next CA certificate, used for CA rotation, can be fetched and
 * stored separately. The VPN certificate is reused from storage unless a forced VPN update is set;
 * otherwise a new key pair is generated, the controller signs its public key, and the combined
 * certificate is stored. It also builds the SPA configuration from an entitlement token and
 * removes the stored client certificate.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Telemetry;

namespace Shared.Client.Logic.Provider
{
	public class CertificateProvider : ICertificateProvider
	{
		private readonly ISecureStorage _secureStorage;
		private readonly ITokenProvider _tokenProvider;
		private readonly ISslProvider _sslProvider;

		private string? _caCertificate;
		private string? _vpnCertificate;
		
		public event VpnCertificateInfoUpdated? OnVpnCertificateUpdated;
		public event CaCertificateInfoUpdated? OnCaCertificateUpdated;

		public string? CaCertificate
		{
			get => _caCertificate;
			set
			{
				if (_caCertificate == value)
				{
					return;
				}
			
				_caCertificate = value;
				OnCaCertificateUpdated?.Invoke();
			}
		}

		/// <summary>
		/// Only the VpnCert value changes behavior here: it makes RetrieveVpnCertificateAsync
		/// ignore the stored certificate. It is reset to NoUpdate after a successful signing.
		/// </summary>
		public CertificationForceUpdate CertificationForceUpdate { get; set; }

		public string? VpnCertificate
		{
			get => _vpnCertificate;
			// Unlike CaCertificate, this raises the update event on every assignment, including an
			// unchanged value or null.
			private set
			{
				_vpnCertificate = value;
			    OnVpnCertificateUpdated?.Invoke();
            }
		}

		/// <summary>
		/// Uses a new SslProvider for key generation and for building the certificate.
		/// </summary>
		public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
			: this(secureStorage, tokenProvider, new SslProvider())
		{
		}

		public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
		{
			_secureStorage = secureStorage;
			_tokenProvider = tokenProvider;
			_sslProvider = sslProvider;
		}

		/// <summary>
		/// Returns null when the certificate came from storage and the fetched value when it came
		/// from the controller, so a non-null result means the controller supplied it.
		/// </summary>
		public async Task<string?> RetrieveCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem)
		{
			var caCertificateStored = await storage.FetchCaCertificateAsync(controllerUrl.Url?.Host, throwIfNotStoredInSystem).ConfigureAwait(false);
			if (!string.IsNullOrEmpty(caCertificateStored))
			{
				Log.Info($"CA certificate found in the storage for '{controllerUrl.Url?.Host}'.");
				CaCertificate = caCertificateStored;
				return null;
			}

			// With the flag set, a missing stored certificate aborts with
			// CertificateInvalidException without asking the controller.
			if (throwIfNotStoredInSystem)
			{
				Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
				throw new CertificateInvalidException(false);
			}

			Log.Info("No CA certificate found in storage. Retrieving from controller.");
			var caCertificate = await fetcher.GetCaCertificateAsync(controllerUrl).ConfigureAwait(false);
			CaCertificate = caCertificate;
			return CaCertificate;
		}

		/// <summary>
		/// Initiates retrieval and storing of the next CA certificate, if such a certificate exists on the controller.
		/// This queries the controller to check if a "next" certificate is available (usable when rotating CAs). If
		/// the controller returns the next certificate, it is stored securely and associated with the host (via
		/// controllerUrl.Url.Host). If there is no next certificate (404 Not Found), the method returns without
		/// error.
		/// </summary>
		/// <param name="controllerUrl">The controller URL used to derive the host value under which the next CA cert is stored.</param>
		/// <param name="fetcher">An ICaCertificateFetcher instance that will query the controller for the next CA certificate.</param>
		public async Task RetrieveNextCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
		{
			// Only HttpNotFoundException is handled, so any other failure from the fetcher or
			// storage reaches the caller.
			try
			{
				Log.Info("Checking next CA certificate.");
				var nextCaCertificate = await fetcher.GetNextCaCertificateAsync().ConfigureAwait(false);
				if (nextCaCertificate == null)
				{
					Log.Info("No next CA certificate returned. Nothing to store.");
					return;
				}
				var host = controllerUrl.Url?.Host;
				if (host == null)
				{
					Log.Info("No host name to associate with certificate; skipping.");
					return;
				}
				Log.Info("Received a next CA certificate. Storing it.");
				await _secureStorage.StoreNextCaCertificateAsync(host, nextCaCertificate).ConfigureAwait(false);
			}
			catch (HttpNotFoundException) // Not Found == no next CA
			{
				Log.Info("No next CA certificate in the system.");
			}
		}

		/// <summary>
		/// Clears only the in-memory VPN certificate and raises its update event; storage is left
		/// unchanged.
		/// </summary>
		public void CleanLoginTokens()
		{
			VpnCertificate = null;
		}

		/// <summary>
		/// Returns an empty SpaConfig when the site has no SPA key. Otherwise the name falls back
		/// to the site Id when no key name is set.
		/// </summary>
		public SpaConfig GetSpa(EntitlementToken entitlementToken)
		{
			var spaConfig = new SpaConfig();
			if (entitlementToken.SiteInfo.SpaKey != null)
			{
				spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
				spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
			}
			return spaConfig;
		}

		/// <summary>
		/// Returns true when a stored certificate is reused or a new one is signed and stored.
		/// Returns false when signing fails or any exception is thrown, because every exception is
		/// caught and logged here.
		/// </summary>
		public async Task<bool> RetrieveVpnCertificateAsync(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
		{
			var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
			try
			{

				var vpnCertificateStored = await storage.FetchClientCertificateAsync(storageName).ConfigureAwait(false);

				if (!string.IsNullOrEmpty(vpnCertificateStored) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
				{
					VpnCertificate = vpnCertificateStored;
					
					Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
					return true;
				}
				
				// The message is chosen by the in-memory certificate, not by what storage
				// returned.
				Log.Info(VpnCertificate == null
					? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
					: $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");

				const string activityName = "evsatix.signin.vpn_certificate.generate_key_pair";
				// Key pair generation runs inside a telemetry activity with this name and the
				// current metadata.
				var keyPair = StratusTelemetry.RunActivityWithCurrentMetadata(activityName, _sslProvider.GenerateKeyPair);

				Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

				var (signSuccess, signedVpnCertificate)= await SignVpnCertificateAsync(keyPair.PublicKey, fetcher);
				if (!signSuccess || signedVpnCertificate == null)
				{
					Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
					// Writes the backing field directly, so no update event is raised. The value
					// is whatever storage returned, which may be null or empty.
					_vpnCertificate = vpnCertificateStored;
					return false;
				}
                
				Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
				Log.Debug(signedVpnCertificate);

				// Reset before the certificate is built and stored, so later calls reuse the
				// stored certificate again.
				CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
				
				Log.Info($"VPN certificate retrieved for {distinguishedName}.");
				// The setter raises the update event before the certificate is written to storage.
				VpnCertificate = _sslProvider.CreateCertificate(keyPair, signedVpnCertificate);

				await storage.StoreClientCertificateAsync(storageName, VpnCertificate).ConfigureAwait(false);
				return true;
			}
			catch (Exception ex)
			{
				Log.Error(ex.ToString());
			}

			return false;
		}

		/// <summary>
		/// Success means only that the fetcher returned a non-null certificate.
		/// </summary>
		private static async Task<(bool, string?)> SignVpnCertificateAsync(string rsaPublicKey, IVpnCertificateFetcher fetcher )
		{
			var result = await fetcher.SignVpnCertificateAsync(rsaPublicKey).ConfigureAwait(false);
			return (result != null, result);
		}

		/// <summary>
		/// Does nothing without a claims token, because the storage name is built from the
		/// controller URL and that token's distinguished name.
		/// </summary>
		public async Task RemoveClientCertificateAsync(ControllerUrl controllerUrl)
		{
			if (_tokenProvider.ClaimsToken == null) return;
			var vpnCertificateStorageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl,
				_tokenProvider.ClaimsToken.Info.DistinguishedName);
			await _secureStorage.RemoveClientCertificateAsync(vpnCertificateStorageName).ConfigureAwait(false);
		}
	}
}
