/*
 * Pairs a CA fingerprint with a URL host and round-trips them as one comma-joined string. ToString
 * writes "fingerprint,host" and the string constructor splits it back into its parts.
 */
using System;
using System.Linq;

namespace Shared.Client.Logic.Components.Profiles;

public class ConfiguringCollectiveIdentifier
{
    public string CaFingerprint { get; }
    public string UrlHost { get; }

    public ConfiguringCollectiveIdentifier(string caFingerprint, string urlHost)
    {
        CaFingerprint = caFingerprint;
        UrlHost = urlHost;
    }

    public ConfiguringCollectiveIdentifier(string identifier)
    {
        // Exactly one comma is required. "ab,cd" parses, while "a,b,c" or an empty string (which
        // splits into one part) throws FormatException.
        var split = identifier.Split(',');
        if (split.Length != 2)
        {
            throw new FormatException("ConfiguringCollectiveIdentifier (" + identifier + ") has invalid format");
        }

        CaFingerprint = split.First();
        UrlHost = split.Last();
    }

    public override string ToString() => CaFingerprint + "," + UrlHost;
}
