/*
 * A notice that a password will expire, holding the expiry timestamp exactly as received.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class PasswordExpirationAction : UserAction
{
    private const string FixedId = "password-expiration";

    /// <summary>
    /// The timestamp stays a string and is never parsed here.
    /// </summary>
    public PasswordExpirationAction(string message, string expirationTimestamp) : base(FixedId, message, null)
    {
        ExpirationTimestamp = expirationTimestamp;
    }

    public string ExpirationTimestamp { get; }

    public override string ToString()
    {
        return "Message: " + Message + ", ExpirationTimestamp: " + ExpirationTimestamp;
    }

    public override string Type => "passwordExpiration";
}
