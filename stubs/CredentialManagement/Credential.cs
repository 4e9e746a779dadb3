// Stand-in for CredentialManagement.Credential of the CredentialManagement NuGet package (not
// served here): one entry of the Windows credential store, read and written through advapi32.
using System.Runtime.InteropServices;
using System.Text;

namespace CredentialManagement;

/// <summary>
/// A credential identified by <see cref="Target"/> and <see cref="Type"/>; the password is stored
/// as its UTF-16 bytes, as the package does.
/// </summary>
public class Credential : IDisposable
{
    public CredentialType Type { get; set; } = CredentialType.Generic;

    public PersistanceType PersistanceType { get; set; }

    public string? Target { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    /// <summary>
    /// Writes the credential, replacing one with the same target and type.
    /// </summary>
    public bool Save()
    {
        RequireTarget();
        byte[] blob = Encoding.Unicode.GetBytes(Password ?? string.Empty);
        IntPtr target = Marshal.StringToCoTaskMemUni(Target);
        IntPtr userName = Marshal.StringToCoTaskMemUni(Username ?? string.Empty);
        IntPtr blobPtr = Marshal.AllocCoTaskMem(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, blobPtr, blob.Length);
            NativeMethods.CREDENTIAL credential = new NativeMethods.CREDENTIAL
            {
                Type = Type,
                TargetName = target,
                UserName = userName,
                CredentialBlob = blobPtr,
                CredentialBlobSize = (uint)blob.Length,
                Persist = PersistanceType
            };
            return NativeMethods.CredWrite(ref credential, 0);
        }
        finally
        {
            Marshal.FreeCoTaskMem(target);
            Marshal.FreeCoTaskMem(userName);
            Marshal.FreeCoTaskMem(blobPtr);
        }
    }

    /// <summary>
    /// Reads the stored user name and password; false, with the properties unchanged, when there is
    /// no such credential.
    /// </summary>
    public bool Load()
    {
        RequireTarget();
        if (!NativeMethods.CredRead(Target!, Type, 0, out IntPtr credentialPtr))
        {
            return false;
        }

        try
        {
            LoadFrom(Marshal.PtrToStructure<NativeMethods.CREDENTIAL>(credentialPtr));
            return true;
        }
        finally
        {
            NativeMethods.CredFree(credentialPtr);
        }
    }

    public bool Delete()
    {
        RequireTarget();
        return NativeMethods.CredDelete(Target!, Type, 0);
    }

    internal void LoadFrom(NativeMethods.CREDENTIAL credential)
    {
        Type = credential.Type;
        PersistanceType = credential.Persist;
        Target = Marshal.PtrToStringUni(credential.TargetName);
        Username = Marshal.PtrToStringUni(credential.UserName);
        Password = credential.CredentialBlobSize > 0
            ? Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2)
            : null;
    }

    private void RequireTarget()
    {
        if (string.IsNullOrEmpty(Target))
        {
            throw new InvalidOperationException("Target must be specified.");
        }
    }

    public void Dispose()
    {
        Password = null;
    }
}
