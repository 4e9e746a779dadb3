// Stand-in for CredentialManagement.CredentialSet of the CredentialManagement NuGet package (not
// served here): the credentials whose target matches a filter, listed through CredEnumerate.
using System.Runtime.InteropServices;

namespace CredentialManagement;

public class CredentialSet : List<Credential>, IDisposable
{
    /// <summary>
    /// Target filter; a trailing '*' matches any ending.
    /// </summary>
    private readonly string _filter;

    public CredentialSet(string filter)
    {
        _filter = filter;
    }

    /// <summary>
    /// Adds every matching credential; none match when the store has none.
    /// </summary>
    public CredentialSet Load()
    {
        if (!NativeMethods.CredEnumerate(string.IsNullOrEmpty(_filter) ? null : _filter, 0, out int count, out IntPtr credentials))
        {
            return this;
        }

        try
        {
            for (int i = 0; i < count; i++)
            {
                IntPtr credentialPtr = Marshal.ReadIntPtr(credentials, i * IntPtr.Size);
                Credential credential = new Credential();
                credential.LoadFrom(Marshal.PtrToStructure<NativeMethods.CREDENTIAL>(credentialPtr));
                Add(credential);
            }
        }
        finally
        {
            NativeMethods.CredFree(credentials);
        }

        return this;
    }

    public void Dispose()
    {
        ForEach(credential => credential.Dispose());
        Clear();
    }
}
