using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Shared.Telemetry;

/// <summary>
/// Represents a profile sign-in event with all associated telemetry
/// spans for each phase.
/// Created by <see cref="PartitionedTelemetryDataSink.CreateSessionScope"/>.
/// Must be disposed when the sign-in flow completes (success or failure).
/// </summary>
public sealed class SessionTelemetryScope : IAsyncDisposable
{
    private readonly PartitionedTelemetryDataSink _registry;
    private readonly string _profileId;
    /// <summary>
    /// Creates activities stamped with the current profile.
    /// </summary>
    private readonly ProfileTelemetryActivityFactory _activityFactory;
    private readonly ITelemetryDataSink _sink;

    /// <summary>Signin + phases with correct parent hierarchy.</summary>
    public SigninTelemetryScope Signin { get; }

    /// <summary>SKS connect, tunnel, health check.</summary>
    public SiteConnectionTelemetry SiteConnection { get; }

    internal SessionTelemetryScope(
        string profileId,
        string? profileName,
        PartitionedTelemetryDataSink registry,
        ITelemetryDataSink sink)
    {
        // Checked before registration so a null sink is never stored in the registry.
        ArgumentNullException.ThrowIfNull(sink);
        _profileId = profileId;
        _registry = registry;
        _activityFactory = new ProfileTelemetryActivityFactory(profileId, profileName);
        _sink = sink;
        // Registration in the constructor means records for this profile route as soon as the
        // scope exists, and registering the same id again replaces the earlier sink.
        _registry.RegisterProfileSink(profileId, _sink);

        // SiteConnection is built first because Signin takes it as an argument, sharing the same
        // factory.
        SiteConnection = new SiteConnectionTelemetry(_activityFactory);
        Signin = new SigninTelemetryScope(_activityFactory, SiteConnection);
    }

    /// <summary>
    /// Start an activity for this session. Stamps the profile id tag onto the
    /// activity so its metrics and traces can be routed to the correct
    /// visualizer.
    /// </summary>
    public Activity? StartActivity(string name, ActivityContext parentContext)
    {
        return _activityFactory.StartActivity(name, parentContext);
    }

    public async ValueTask DisposeAsync()
    {
        // Signin is disposed before unregistering so records it ends in disposal can still resolve
        // this profile; anything exported after unregistering is dropped.
        Signin.Dispose();
        // A newer scope for the same profile may have replaced this sink; its sink stays.
        if (_registry.TryGetProfileSink(_profileId, out var current) && ReferenceEquals(current, _sink))
        {
            _registry.UnregisterProfileSink(_profileId);
        }

        // The sink is disposed only when it implements IAsyncDisposable, and only after it is out
        // of the registry so routing can no longer pick it.
        if (_sink is IAsyncDisposable asyncDisposable)
        {
            await asyncDisposable.DisposeAsync();
        }
    }
}
