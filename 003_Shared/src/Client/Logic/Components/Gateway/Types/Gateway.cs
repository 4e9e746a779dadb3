/*
 * Immutable gateway endpoint with id, address, protocol and weight, mapped to lower-case JSON
 * names. Equality requires all four fields to match, with strings compared ordinally, and the hash
 * combines the same fields.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

public readonly struct Gateway
{
    [JsonPropertyName("id")]
    public string Id { get; }

    [JsonPropertyName("address")]
    public string Address { get; }

    [JsonPropertyName("protocol")]
    public string Protocol { get; }

    [JsonPropertyName("weight")]
    public int Weight { get; }

    public Gateway(string id, string address, string protocol, int weight)
    {
        Id = id;
        Address = address;
        Protocol = protocol;
        Weight = weight;
    }

    public override string ToString()
    {
        return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
    }

    private bool Equals(Gateway other)
    {
        // Weight is checked first, so gateways with different weights are rejected before any
        // string is compared.
        return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj))
            return false;

        return obj is Gateway gateway && Equals(gateway);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Starts from Weight, then multiplies by 397 and XORs in Protocol, Address and Id,
            // with null strings counting as 0. Example: weight 1 with all strings null gives 397³
            // = 62,570,773. String hashes are randomised per process in .NET, so these values are
            // not stable across runs.
            var hashCode = Weight;
            hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
            return hashCode;
        }
    }

    public static bool operator ==(Gateway left, Gateway right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(Gateway left, Gateway right)
    {
        return !left.Equals(right);
    }
}
