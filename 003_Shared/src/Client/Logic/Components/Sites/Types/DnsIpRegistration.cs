/*
 * Holds one domain's IPv4 and IPv6 addresses, with JSON names for serialization and value equality
 * over all three fields. The == operator and Equals(object) both end in the private field
 * comparison, and GetHashCode combines the same three fields, so equal registrations hash alike
 * and behave correctly in SequenceEqual and hashed collections.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

public class DnsIpRegistration
{
    private bool Equals(DnsIpRegistration other)
    {
        return Domain == other.Domain && Ipv4 == other.Ipv4 && Ipv6 == other.Ipv6;
    }

    [JsonPropertyName("domain")]
    public string Domain { get; set; }

    [JsonPropertyName("ipv4")]
    public string? Ipv4 { get; set; }

    [JsonPropertyName("ipv6")]
    public string? Ipv6 { get; set; }

    public override string ToString()
    {
        return $"{nameof(Domain)}: {Domain}, {nameof(Ipv4)}: {Ipv4}, {nameof(Ipv6)}: {Ipv6}";
    }

    public static bool operator ==(DnsIpRegistration a, DnsIpRegistration b)
    {
        // Two nulls are equal through ReferenceEquals; a single null is unequal.
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;
        return a.Equals(b);
    }

    public static bool operator !=(DnsIpRegistration a, DnsIpRegistration b)
    {
        return !(a == b);
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requires the exact same runtime type, so a derived instance never equals a base one.
        return obj.GetType() == GetType() && Equals((DnsIpRegistration)obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Domain, Ipv4, Ipv6);
    }
}
