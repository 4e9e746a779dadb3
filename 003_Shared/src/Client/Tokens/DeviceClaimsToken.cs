/*
 * Collects device claims in a thread-safe dictionary keyed by claim name, where a later write to a
 * key overwrites the earlier one. Reason claims live one level down, in a string dictionary stored
 * under the key "reason". Equality compares dictionary contents, and the hash is built from keys
 * only.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Tokens;

public class DeviceClaimsToken
{
    private const string ReasonNamespaceName = "reason";

    #region .ctor

    public ConcurrentDictionary<string, object> Plain { get; }

    public DeviceClaimsToken()
    {
        Plain = new ConcurrentDictionary<string, object>();
    }

    public DeviceClaimsToken(Dictionary<string, object> plain)
    {
        Plain = new ConcurrentDictionary<string, object>(plain);
    }
    
    public void AddClaim(string claim, object value)
    {
        Plain[claim] = value;
    }

    public void AddClaims(Dictionary<string, object> dict)
    {
        foreach ((var key, object value) in dict)
        {
            AddClaim(key, value);
        }
    }

    public void AddReasonClaim(string claimSuffix, string value)
    {
        Log.Info($"Reason for '{claimSuffix}' has been entered.");
        Dictionary<string, string> reasonClaims;

        // If "reason" is missing or holds any other kind of value, a new empty dictionary replaces
        // it, and whatever was stored there before is lost.
        if (!Plain.ContainsKey(ReasonNamespaceName) || Plain[ReasonNamespaceName] is not Dictionary<string, string>)
        {
            reasonClaims = new Dictionary<string, string>();
            Plain[ReasonNamespaceName] = reasonClaims;
        }
        else
        {
            reasonClaims = (Dictionary<string, string>) Plain[ReasonNamespaceName];
        }

        if (reasonClaims != null)
        {
            reasonClaims[claimSuffix] = value;
        }
    }

    public void RemoveClaim(string claimName)
    {
        Plain.Remove(claimName, out _);
    }

    public override string ToString() => $"[DeviceClaimsToken: Plain={Plain.ToArrayString()}]";

    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;
        return obj is DeviceClaimsToken other && Equals(other);
    }

    protected bool Equals(DeviceClaimsToken other) => other.Plain.ContentEquals(Plain);

    public override int GetHashCode()
    {
        int hash = Plain.Count;
        // XOR does not depend on order, so two dictionaries with the same keys hash alike however
        // they enumerate; values take no part. Example: keys "a" and "b" give 2 ^ hash("a") ^
        // hash("b").
        foreach (string key in Plain.Keys)
            hash ^= key.GetHashCode();
        return hash;
    }

    #endregion
}
