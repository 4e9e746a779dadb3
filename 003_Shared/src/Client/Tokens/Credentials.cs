/*
 * Carries a username with its password held as SecureBytes. The Password property turns those
 * bytes back into a UTF-8 string on each read, and Deconstruct returns both values through that
 * property.
 */
using System;
using System.Text;
using Shared.Cryptography;

namespace Shared.Client.Tokens;

public class Credentials
{
    #region Fields

    public static readonly string UsernameKey = "username";
    public static readonly string PasswordKey = "password";

    #endregion

    #region Properties

    public string Username { get; }
    public SecureBytes SecurePassword { get; }
    public string Password => SecurePassword != null ? Encoding.UTF8.GetString(SecurePassword.AsSpan()) : null;

    #endregion

    #region .ctor

    public void Deconstruct(out string username, out string password)
    {
        var user = Username;
        var pass = Password;
        username = user;
        password = pass;
    }
    
    public Credentials()
    {
    }
    
    public Credentials(string username, string password)
    {
        Username = username;
        // A null password is stored as empty SecureBytes rather than null, so IsNullOrEmpty
        // reports true through the Length check.
        SecurePassword = password == null ? new SecureBytes(Array.Empty<byte>()) : new SecureBytes(Encoding.UTF8.GetBytes(password));
    }

    public Credentials(string username, SecureBytes password)
    {
        Username = username;
        SecurePassword = password;
    }

    public override string ToString() => $"[Username '{Username}']";

    /// <summary>
    /// Also true for the parameterless constructor, since SecurePassword is then null.
    /// </summary>
    public bool IsNullOrEmpty() => string.IsNullOrEmpty(Username) || SecurePassword == null || SecurePassword.Length == 0;

    #endregion
}
