// Stand-in for CredentialManagement.CredentialType of the CredentialManagement NuGet package (not
// served here): the Win32 CRED_TYPE_* value in use.
namespace CredentialManagement;

public enum CredentialType : uint
{
    Generic = 1
}
