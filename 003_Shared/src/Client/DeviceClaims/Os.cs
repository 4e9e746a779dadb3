using System.Text.Json.Serialization;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Represents user operating system information.
/// </summary>
public class Os
{
    public Os()
    {
    }

    public Os(string name, string family, string version, string type, string platform, string hostname,
        string parent = null)
    {
        Name = name;
        Family = family;
        Version = version;
        Type = type;
        Platform = platform;
        Hostname = hostname;
        Parent = parent;
    }

    /// <summary>
    /// Operating system name e.g. Windows 7 or Mac OS X 10.6.2.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; protected set; }

    /// <summary>
    /// Operating system family e.g. Windows, Mac OS X
    /// </summary>
    [JsonPropertyName("family")]
    public string Family { get; protected set; }

    /// <summary>
    /// Operating system version e.g. 5.4.2 or it's marketing name like Windows 7.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; protected set; }

    /// <summary>
    /// Operating system type i.e. Workstation, Server etc.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; protected set; }

    /// <summary>
    /// Operating system type I.e. Windows, macOS or Linux
    /// </summary>
    [JsonPropertyName("platform")]
    public string Platform { get; protected set; }

    /// <summary>
    /// Hostname of device = Computer name, Device name
    /// </summary>
    [JsonPropertyName("hostname")]
    public string Hostname { get; protected set; }

    /// <summary>
    /// For mobile devices they have a parent OS e.g android
    /// </summary>
    [JsonPropertyName("parent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Parent { get; protected set; }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        // Parent is left out of equality and the hash, so two values differing only in Parent
        // compare equal.
        return obj is Os os && Equals(os);
    }

    private bool Equals(Os other)
    {
        return Equals(Name, other.Name) && Equals(Family, other.Family) && Equals(Version, other.Version) &&
               Equals(Type, other.Type) &&
               Equals(Platform, other.Platform) && Equals(Hostname, other.Hostname);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Each step multiplies by 397 and XORs the next field; a null field adds 0. unchecked
            // lets the product wrap instead of throwing.
            var hashCode = Name?.GetHashCode() ?? 0;
            hashCode = (hashCode * 397) ^ (Family?.GetHashCode() ?? 0);
            hashCode = (hashCode * 397) ^ (Version?.GetHashCode() ?? 0);
            hashCode = (hashCode * 397) ^ (Type?.GetHashCode() ?? 0);
            hashCode = (hashCode * 397) ^ (Platform?.GetHashCode() ?? 0);
            hashCode = (hashCode * 397) ^ (Hostname?.GetHashCode() ?? 0);
            return hashCode;
        }
    }
}
