// Stand-in for WmiLight.WmiObject of the WmiLight NuGet package (not served here): the members the
// Windows client calls, reading the properties of a System.Management object.
using System.Management;

namespace WmiLight;

/// <summary>
/// One object of a WMI query result.
/// </summary>
public sealed class WmiObject
{
    private readonly ManagementBaseObject _managementObject;

    internal WmiObject(ManagementBaseObject managementObject)
    {
        _managementObject = managementObject;
    }

    public object? this[string propertyName] => GetPropertyValue(propertyName);

    public object? GetPropertyValue(string propertyName) => _managementObject.GetPropertyValue(propertyName);

    /// <summary>
    /// The property converted to <typeparamref name="T"/>; default when the property is null.
    /// </summary>
    public T GetPropertyValue<T>(string propertyName)
    {
        object? value = GetPropertyValue(propertyName);
        return value switch
        {
            null => default!,
            T typed => typed,
            _ => (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
        };
    }
}
