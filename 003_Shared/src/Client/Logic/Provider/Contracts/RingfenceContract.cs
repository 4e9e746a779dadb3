/*
 * Holds one ringfence rule as read from JSON and gives it value equality: two rules are equal, and
 * hash alike, when their four strings match and their host and port lists hold the same entries in
 * the same order.
 */
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Extensions;
namespace Shared.Client.Logic.Provider.Contracts;

public class RingfenceContract
{
    /// <summary>
    /// Every field defaults to an empty string or empty list when the JSON omits it.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("action")] public string Action { get; set; } = "";
    [JsonPropertyName("protocol")] public string Protocol { get; set; } = "";
    [JsonPropertyName("direction")] public string Direction { get; set; } = "";
    [JsonPropertyName("hosts")] public List<string> Hosts { get; set; } = [];
    [JsonPropertyName("ports")] public List<string> Ports { get; set; } = [];

    #region Equals, ToString, GetHashCode

    /// <summary>
    /// String fields compare ordinally and case-sensitively, and list order matters, so hosts
    /// ["a","b"] and ["b","a"] make two contracts unequal.
    /// </summary>
    private bool Equals(RingfenceContract other)
    {
        // Hosts and Ports are compared item by item, in order, so two contracts with the same host and
        // port entries in separate lists are equal.
        return string.Equals(Name, other.Name) &&
               string.Equals(Action, other.Action) &&
               string.Equals(Protocol, other.Protocol) &&
               string.Equals(Direction, other.Direction) &&
               (Hosts == other.Hosts || (Hosts != null && other.Hosts != null && Hosts.SequenceEqual(other.Hosts))) &&
               (Ports == other.Ports || (Ports != null && other.Ports != null && Ports.SequenceEqual(other.Ports)));
    }
    
    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requires the exact same runtime type, so an instance of a derived class never equals a
        // plain RingfenceContract.
        if (obj.GetType() != GetType()) return false;
        return Equals((RingfenceContract)obj);
    }

    public override int GetHashCode()
    {
        // Unchecked keeps the multiply-and-xor steps from throwing on overflow even in a checked
        // build.
        unchecked
        {
            // String hash codes vary between process runs in current .NET, so this value suits
            // in-memory sets and dictionaries, not storage.
            var hashCode = Name.GetHashCode();
            hashCode = (hashCode * 397) ^ Action.GetHashCode();
            hashCode = (hashCode * 397) ^ Protocol.GetHashCode();
            hashCode = (hashCode * 397) ^ Direction.GetHashCode();
            // Hashes the list items in order, which agrees with the item comparison in
            // Equals.
            hashCode = (hashCode * 397) ^ Hosts.ContentHashCode();
            hashCode = (hashCode * 397) ^ Ports.ContentHashCode();
            return hashCode;
        }
    }
    
    public override string ToString()
    {
        return $"{nameof(Name)}: {Name}, {nameof(Action)}: {Action}, {nameof(Protocol)}: {Protocol}, {nameof(Direction)}: {Direction}, {nameof(Hosts)}: {Hosts}, {nameof(Ports)}: {Ports}";
    }
    #endregion
}
