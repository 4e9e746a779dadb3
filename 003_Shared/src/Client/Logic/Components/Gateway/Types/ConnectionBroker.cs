/*
 * Immutable broker identity with an id and an address, mapped to the JSON names "id" and
 * "address". Two instances are equal when both strings match ordinally, and the hash is built from
 * the same two fields, so it agrees with equality.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

public readonly struct ConnectionBroker
{
    [JsonPropertyName("id")]
    public string Id { get; }

    [JsonPropertyName("address")]
    public string Address { get; }

    public ConnectionBroker(string id, string address)
    {
        Id = id;
        Address = address;
    }

    public override string ToString()
    {
        return "Id: " + Id + ", Address: " + Address;
    }

    private bool Equals(ConnectionBroker other)
    {
        return string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj))
            return false;

        return obj is ConnectionBroker broker && Equals(broker);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Address's hash is multiplied by 397 and XORed with Id's hash, with overflow
            // wrapping. Null fields count as 0, so default(ConnectionBroker) hashes to 0.
            return ((Address != null ? Address.GetHashCode() : 0) * 397) ^ (Id != null ? Id.GetHashCode() : 0);
        }
    }

    public static bool operator ==(ConnectionBroker left, ConnectionBroker right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(ConnectionBroker left, ConnectionBroker right)
    {
        return !left.Equals(right);
    }
}
