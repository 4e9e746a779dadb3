/*
 * Contract for reading and changing client configuration: controller URL, credentials, CA and
 * authentication certificates, and profiles controlled by admin collectives, mostly through
 * asynchronous calls. Two members have default bodies, so implementations may omit them: setting
 * UseLocalComputerCertificateStore does nothing, and GetLocalComputerCertificatesAsync returns an
 * empty list.
 */
using Shared.Client.Tokens;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.App.Interfaces;

public interface IConfiguratorManager
{
    Task ReloadConfigurationAsync();
    Uri? ControllerUrl { get; set; }
    string? PreferredAuthenticationCertificateName { get; set; }
    Task RemoveControllerUrlAsync();
    Task RemoveProfilesControlledByAdminCollectivesAsync();
    Task RemoveCredentialsAsync();
    Task RemoveCaCertAsync(string? hostname);
    Task RemoveAuthenticationCertificateNameAsync();
    Task StoreCredentialsAsync(Credentials credentials);
    Task<string?> StoreAuthenticationCertAsync(string? authenticationCertificatePath, string? authenticationCertificatePassword);
    Task<Credentials?> GetCredentialsAsync();
    Task<SecureCertificate?> GetAuthenticationCertAsync();

    bool UseLocalComputerCertificateStore
    {
        set { }
    }

#pragma warning disable CA1822 // warning that it can be member method instead of extension method.
    Task<List<SecureCertificate>> GetLocalComputerCertificatesAsync() => Task.FromResult(new List<SecureCertificate>());
#pragma warning restore CA1822
}
