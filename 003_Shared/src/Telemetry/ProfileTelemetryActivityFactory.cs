using System.Diagnostics;

namespace Shared.Telemetry;

/// <summary>
/// Creates spans on the shared <see cref="StratusTelemetry.ActivitySource"/>
/// stamped with the owning profile id. Direct-construct and inject wherever
/// session-less activities are needed; scope-based activities go through
/// <see cref="SessionTelemetryScope.StartActivity"/>.
/// </summary>
internal sealed class ProfileTelemetryActivityFactory
{
    /// <summary>
    /// Set as a custom property by this factory and looked up under the same key in metric point
    /// tags when routing.
    /// </summary>
    public const string ProfileIdTag = "evsatix.profile.id";
    public const string ProfileNameTag = "evsatix.profile.name";

    private readonly string _profileId;
    private readonly string? _profileName;

    public ProfileTelemetryActivityFactory(string profileId, string? profileName)
    {
        _profileId = profileId;
        _profileName = profileName;
    }

    public Activity? StartActivity(string name, ActivityContext parentContext)
        => StartActivity(name, parentContext, ActivityKind.Internal);

    public Activity? StartActivity(string name, ActivityContext parentContext, ActivityKind kind)
    {
        // Null when nothing listens on the source; the null-conditional calls then skip stamping.
        var activity = StratusTelemetry.ActivitySource.StartActivity(name, kind, parentContext);
        // A custom property stays in process, so the id routes the span without being exported.
        activity?.SetCustomProperty(ProfileIdTag, _profileId);
        if (_profileName is not null)
        {
            // The name is only a tag for display; routing uses the id alone.
            activity?.SetTag(ProfileNameTag, _profileName);
        }
        return activity;
    }
}
