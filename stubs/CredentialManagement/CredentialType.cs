// Stand-in for CredentialManagement.CredentialType of the CredentialManagement NuGet package (not
// served here): the Win32 CRED_TYPE_* values.
namespace CredentialManagement;

public enum CredentialType : uint
{
    None = 0,
    Generic = 1,
    DomainPassword = 2,
    DomainCertificate = 3,
    DomainVisiblePassword = 4
}
