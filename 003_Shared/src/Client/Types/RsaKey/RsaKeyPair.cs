/*
 * Immutable pair of public and private key strings with value equality. ==, != and Equals compare
 * both strings ordinally, and the hash combines both.
 */
namespace Shared.Client.Types.RsaKey;

public struct RsaKeyPair
{
    public RsaKeyPair(string publicKey, string privateKey)
    {
        PublicKey = publicKey;
        PrivateKey = privateKey;
    }

    public string PublicKey { get; }
    public string PrivateKey { get; }

    #region Overloaded Operators

    public static bool operator ==(RsaKeyPair a, RsaKeyPair b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(RsaKeyPair a, RsaKeyPair b)
    {
        return !a.Equals(b);
    }

    private bool Equals(RsaKeyPair other)
    {
        return Equals(PublicKey, other.PublicKey) && Equals(PrivateKey, other.PrivateKey);
    }

    public override bool Equals(object? obj)
    {
        if (obj is not RsaKeyPair rsaKeyPair) return false;

        return Equals(rsaKeyPair);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // A default RsaKeyPair has null strings, so nulls hash as 0. Multiplying by 397 makes
            // swapped pairs hash differently in general.
            return ((PublicKey != null ? PublicKey.GetHashCode() : 0) * 397) ^
                   (PrivateKey != null ? PrivateKey.GetHashCode() : 0);
        }
    }
    #endregion
}
