/*
 * Pairs a raw claims token string with its parsed ClaimsTokenInfo. ==, Equals and GetHashCode all
 * rest on the raw string alone, so two instances with the same Token but different Info compare
 * equal.
 */
namespace Shared.Client.Tokens;

public class ClaimsToken(string token, ClaimsTokenInfo claimsTokenInfo)
{
    public ClaimsTokenInfo Info { get; } = claimsTokenInfo;
    public string Token { get; } = token;

    /// <summary>
    /// Only the parsed info is printed; the raw token string stays out of the output.
    /// </summary>
    public override string ToString() => $"[ClaimsTokenInfo: '{Info}']";

    public static bool operator ==(ClaimsToken a, ClaimsToken b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (ReferenceEquals(a, null))
            return false;
        if (ReferenceEquals(b, null))
            return false;

        return a.Token == b.Token;
    }

    public static bool operator !=(ClaimsToken a, ClaimsToken b) => !(a == b);

    protected bool Equals(ClaimsToken other) => Equals(Token, other.Token);

    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        if (obj.GetType() != this.GetType())
            return false;
        return Equals((ClaimsToken) obj);
    }

    public override int GetHashCode() => (Token != null ? Token.GetHashCode() : 0) * 397;
}
