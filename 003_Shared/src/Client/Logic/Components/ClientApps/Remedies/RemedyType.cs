/*
 * A set of remedy kinds backed by strings and compared by their stored value. Each static property
 * builds a fresh instance, and Equals and GetHashCode both use the value, so instances returned by
 * GetRemedyType match the properties.
 */
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Remedies;

public class RemedyType
{
    private RemedyType(string value)
    {
        Value = value;
    }

    private string Value { get; }

    public static RemedyType DisplayMessage => new("DisplayMessage");
    public static RemedyType Otp => new("OtpAuthentication");
    public static RemedyType Password => new("Reason");
    public static RemedyType Reason => new("PasswordAuthentication");
    /// <summary>
    /// Private, so callers reach it only as the fallback of GetRemedyType.
    /// </summary>
    private static RemedyType Unknown => new("Unknown");
    
    public bool IsDisplayMessage()
    {
        return Value == DisplayMessage.Value;
    }
    
    public static RemedyType GetRemedyType(ClientAppRemedy appRemedy)
    {
        return GetRemedyType(appRemedy.Type);
    }

    public static RemedyType GetRemedyType(string type)
    {
        // Matching is exact and case-sensitive, so "otpauthentication" falls to Unknown.
        return type switch
        {
            "DisplayMessage" => DisplayMessage,
            "OtpAuthentication" => Otp,
            "Reason" => Reason,
            "PasswordAuthentication" => Password,
            _ => Unknown
        };
    }

    public override bool Equals(object? obj)
    {
        return obj is RemedyType rem && rem.Value == this.Value;
    }

    public override int GetHashCode()
    {
        // Equal values give equal hashes, which keeps the type usable as a dictionary key.
        return Value?.GetHashCode() ?? 0;
    }
}
