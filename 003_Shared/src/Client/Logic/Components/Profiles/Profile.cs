/*
 * Models a saved connection profile. The constructor requires a controller URL and an identity
 * provider, and the profile also holds CA fingerprints, priority, configuring collective and
 * optional grouping. Identity is the ExtractedId string, a hash mixed from the controller URL, the
 * provider name and the group id, and Equals compares only that string. Profiles persist through
 * ProfileJsonContract: CreateFromJson rebuilds the ControllerUrl from the stored URL string and
 * SPA config, and ToJsonString writes the same fields back. CreateOutgoingContract and ToLogString
 * carry the same id outward.
 */
using System;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Url;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Profiles;

public class Profile
{
    public Profile(
        string name,
        ControllerUrl controllerUrl,
        string caFingerprint,
        IdentityProvider identityProvider,
        int priority = 0,
        string configuringCollective = null,
        string nextCaFingerprint = null,
        ProfileGrouping grouping = null)
    {
        Name = name;
        Priority = priority;
        // A null URL or provider throws an exception carrying a display message. The other
        // arguments may be null.
        ControllerUrl = controllerUrl ?? throw new UrlException("Invalid Controller URL.", DisplayMessages.InvalidControllerUrl);
        IdentityProvider = identityProvider ?? throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        CaFingerprint = caFingerprint;
        NextCaFingerprint = nextCaFingerprint;
        ConfiguringCollective = configuringCollective;
        Grouping = grouping;
    }

    public string Name { get; set; }
    public int Priority { get; set; } = 0;

    public ControllerUrl ControllerUrl { get; private set; }

    public IdentityProvider IdentityProvider { get; private set; }

    public string CaFingerprint { get; set; }
    public string NextCaFingerprint { get; set; }
    public string ConfiguringCollective { get; set; }
    public ProfileGrouping Grouping { get; set; }

    public string ExtractedId
    {
        get
        {
            // Nullable arithmetic applies here: a null ControllerUrl or provider name makes hash
            // null, and a null int? formats as an empty string. ExtractedId is therefore never
            // null, but such profiles share the same empty id.
            var hash = (ControllerUrl?.GetHashCode() * 397) ^ IdentityProvider?.Name?.GetStableHashCode();
            return (Grouping == null ? hash : (hash * 397) ^ Grouping.GroupId.GetHashCode()).ToString();
        }
    }

    /// <summary>
    /// A configuration holds only the provider name, so the resolved provider is passed separately.
    /// NextCaFingerprint starts null.
    /// </summary>
    public Profile(ProfileConfiguration conf, IdentityProvider identityProvider, string configuringCollective) :
        this(conf.Name, conf.ControllerUrl, conf.CaFingerprint, identityProvider, conf.Priority, configuringCollective, null, conf.Grouping)
    { }

    public void UpdateControllerUrl(ControllerUrl controllerUrl) =>
        ControllerUrl = controllerUrl;

    public void UpdateIdentityProvider(IdentityProvider provider) =>
        IdentityProvider = provider;

    /// <summary>
    /// Throws ArgumentNullException when parsing yields nothing or lacks a URL, and
    /// UriFormatException for a malformed URL. It also throws from the constructor when the
    /// provider is missing.
    /// </summary>
    public static Profile CreateFromJson(string json)
    {
        var jsonContract = Serializer.ToObject<ProfileJsonContract>(json);

        if (jsonContract?.ControllerUrl == null)
        {
            throw new ArgumentNullException(nameof(json), "Profile JSON is missing required ControllerUrl.");
        }

        ControllerUrl controllerUrl = new ControllerUrl(new Uri(jsonContract.ControllerUrl), jsonContract.Spa);

        return new Profile(
            name: jsonContract.Name,
            controllerUrl: controllerUrl,
            caFingerprint: jsonContract.CaFingerprint,
            identityProvider: jsonContract.IdentityProvider,
            priority: jsonContract.Priority,
            configuringCollective: jsonContract.ConfiguringCollective,
            nextCaFingerprint: jsonContract.NextCaFingerprint,
            grouping: jsonContract.Grouping);
    }

    public string ToJsonString() => Serializer.ToJson(new ProfileJsonContract
    {
        Name = Name,
        Priority = Priority,
        ControllerUrl = ControllerUrl?.Url?.ToString(),
        Spa = ControllerUrl?.Spa,
        IdentityProvider = IdentityProvider,
        CaFingerprint = CaFingerprint,
        ConfiguringCollective = ConfiguringCollective,
        NextCaFingerprint = NextCaFingerprint,
        Grouping = Grouping
    });

    public string ToLogString()
    {
        var profileString = $"profile: '{Name}' ({ExtractedId})";
        return Grouping != null ? $"profile group: '{Grouping.GroupName}' ({Grouping.GroupId}) - {profileString} priority: {Priority}" : profileString;
    }

    /// <summary>
    /// A grouped profile is presented under its group name rather than its own name.
    /// </summary>
    public ProfileOutgoingContract CreateOutgoingContract() =>
        new ProfileOutgoingContract
        {
            Id = ExtractedId,
            Name = Grouping?.GroupName ?? Name,
            Server = ControllerUrl?.Url?.Host,
            IdentityProvider = IdentityProvider?.Name
        };

    /// <summary>
    /// An overload, not an override of object.Equals, so it runs only where a Profile-typed Equals
    /// is called. Two profiles are equal when their ExtractedId strings match.
    /// </summary>
    public bool Equals(Profile other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return this.ExtractedId == other.ExtractedId;
    }

    /// <summary>
    /// Persisted shape with camelCase keys. The URL is stored as a plain string and the SPA config
    /// is stored beside it.
    /// </summary>
    public class ProfileJsonContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("priority")]
        public int Priority { get; set; }

        [JsonPropertyName("controllerUrl")]
        public string ControllerUrl { get; set; }

        [JsonPropertyName("configuringCollective")]
        public string ConfiguringCollective { get; set; }

        [JsonPropertyName("caFingerprint")]
        public string CaFingerprint { get; set; }

        [JsonPropertyName("spa")]
        public SpaConfig Spa { get; set; }

        [JsonPropertyName("identityProvider")]
        public IdentityProvider IdentityProvider { get; set; }

        [JsonPropertyName("nextCaFingerprint")]
        public string NextCaFingerprint { get; set; }

        [JsonPropertyName("grouping")]
        public ProfileGrouping Grouping { get; set; }
    }
}
