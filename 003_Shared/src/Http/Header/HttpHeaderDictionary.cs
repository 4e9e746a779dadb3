/*
 * Stores HTTP header name/value pairs with case-insensitive names and one value per name, and
 * offers typed lookups. The copy constructor lets each request or response own a separate set.
 */
namespace Shared.Http.Header;

public class HttpHeaderDictionary()
{
    private readonly Dictionary<string, string> _headers = new(StringComparer.OrdinalIgnoreCase);

    public HttpHeaderDictionary(HttpHeaderDictionary dictionary) : this()
    {
       foreach (var pair in dictionary.Headers)
            _headers.Add(pair.Key, pair.Value);
    }

    /// <summary>
    /// Returns the live inner dictionary, not a copy, so changes made through it show in this
    /// instance.
    /// </summary>
    public Dictionary<string, string> Headers => _headers;

    public void Add(string name, string value)
    {
        // The last write wins. Adding "content-type" after "Content-Type" replaces the earlier
        // value, because name matching ignores case.
        if (_headers.TryGetValue(name, out _))
        {
            Debug.Log.Debug("We already have a key for " + name + " overwriting...");
            _headers.Remove(name);
        }

        _headers.Add(name, value);
    }

    public void Add(string name, int value)
    {
        Add(name, value.ToString());
    }

    public bool Exists(string name)
    {
        return _headers.ContainsKey(name) ;
    }

    public string Get(string name)
    {
        return _headers[name];
    }

    public bool GetInt(string name, out int intValue)
    {
        // A missing or empty header gives false with -1. A non-numeric value makes int.Parse throw
        // instead.
        if (!_headers.TryGetValue(name, out var headerValueString) || string.IsNullOrEmpty(headerValueString))
        {
            intValue = -1;
            return false;
        }

        intValue = int.Parse(headerValueString);
        return true;
    }

    public string? GetString(string name)
    {
        if (!_headers.TryGetValue(name, out var value))
            return null;

        return value;
    }
}
