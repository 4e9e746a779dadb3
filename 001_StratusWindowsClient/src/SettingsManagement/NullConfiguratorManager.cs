/*
 * Implements IConfiguratorManager with no effect: the two properties simply hold whatever is
 * assigned, every operation completes at once, and every store or get result is a completed task
 * carrying null.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Stratus.WindowsClient.SettingsManagement;

public class NullConfiguratorManager : IConfiguratorManager
{
	public Uri? ControllerUrl { get; set; } = null;
	public string? PreferredAuthenticationCertificateName { get; set; } = null;
	public Task ReloadConfigurationAsync() => Task.CompletedTask;
	public Task RemoveControllerUrlAsync() => Task.CompletedTask;
	public Task RemoveProfilesControlledByAdminCollectivesAsync() => Task.CompletedTask;
	public Task RemoveCredentialsAsync() => Task.CompletedTask;
	public Task RemoveCaCertAsync(string hostname) => Task.CompletedTask;
	public Task RemoveAuthenticationCertificateNameAsync() => Task.CompletedTask;
	public Task StoreCredentialsAsync(Credentials credentials) => Task.CompletedTask;
	/// <summary>
	/// Callers receive null instead of a certificate name, credentials or a certificate, so they
	/// must cope with a null result.
	/// </summary>
	public Task<string> StoreAuthenticationCertAsync(string authenticationCertificatePath, string authenticationCertificatePassword) => Task.FromResult<string>(null);
	public Task<Credentials> GetCredentialsAsync() => Task.FromResult<Credentials>(null);
	public Task<SecureCertificate> GetAuthenticationCertAsync() => Task.FromResult<SecureCertificate>(null);
}
