// Stand-in for CredentialManagement.PersistanceType of the CredentialManagement NuGet package (not
// served here): the Win32 CRED_PERSIST_* values in use.
namespace CredentialManagement;

public enum PersistanceType : uint
{
    LocalComputer = 2
}
