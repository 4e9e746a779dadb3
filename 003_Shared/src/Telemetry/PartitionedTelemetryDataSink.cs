/*
 * Routes exported activities and metric points to per-profile sinks, found by a profile id carried
 * on each item. Sessions register one sink per profile id. Each export call splits its batch into
 * one sub-batch per resolved sink and forwards each sub-batch once. Items whose id is missing or
 * unregistered are logged and dropped. One lock guards the registry, and sinks are called outside
 * it.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Shared.Telemetry;

public sealed class PartitionedTelemetryDataSink : ITelemetryDataSink
{
    /// <summary>
    /// Guards _profileSinks for registration and lookup; it is never held while a sink is being
    /// called.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, ITelemetryDataSink> _profileSinks = new();

    public void RegisterProfileSink(string profileId, ITelemetryDataSink sink)
    {
        lock (_lock)
        {
            // The indexer replaces any sink already registered for this id, so the latest
            // registration wins.
            _profileSinks[profileId] = sink;
        }
    }

    public void UnregisterProfileSink(string profileId)
    {
        lock (_lock)
        {
            _profileSinks.Remove(profileId);
        }
    }

    public bool TryGetProfileSink(string profileId, out ITelemetryDataSink? sink)
    {
        lock (_lock)
        {
            return _profileSinks.TryGetValue(profileId, out sink);
        }
    }

    /// <summary>
    /// The scope's constructor registers the sink under profileId, so routing to it starts once
    /// this returns.
    /// </summary>
    public SessionTelemetryScope CreateSessionScope(string profileId, ITelemetryDataSink sink, string? profileName = null)
    {
        return new SessionTelemetryScope(profileId, profileName, this, sink);
    }

    public void OnActivitiesExported(IReadOnlyList<Activity> activities)
    {
        // Keyed by sink, so profiles that resolve to the same sink instance share one forwarded
        // list.
        var partitions = new Dictionary<ITelemetryDataSink, List<Activity>>();

        foreach (var activity in activities)
        {
            // The id is read from a custom property, where the factory stores it, and not from the
            // tags; a missing or non-string value gives null, and the activity is dropped.
            var profileId = activity.GetCustomProperty(ProfileTelemetryActivityFactory.ProfileIdTag) as string;
            var sink = ResolveSink(profileId);

            if (sink is null)
            {
                LogDroppedActivity(activity.DisplayName, profileId);
                continue;
            }

            GetOrAddList(partitions, sink).Add(activity);
        }

        foreach (var (sink, partitionedActivities) in partitions)
        {
            sink.OnActivitiesExported(partitionedActivities);
        }
    }

    public void OnMetricsExported(IReadOnlyList<MetricSnapshot> metrics)
    {
        // For each metric, partition its points by the sink identified by the
        // stamped profile-id, then re-dispatch per sink with the sub-metric.
        // Points missing or with an unregistered profile id are dropped with
        // a warning, rather than falling back to a generic sink.
        var partitionsBySink = new Dictionary<ITelemetryDataSink, List<MetricSnapshot>>();

        foreach (var metric in metrics)
        {
            var perSinkPoints = new Dictionary<ITelemetryDataSink, List<MetricPointSnapshot>>();

            foreach (var point in metric.Points)
            {
                // A missing tag or a non-string value yields a null id, which ResolveSink treats
                // as unregistered.
                var raw = point.Tags.TryGetValue(ProfileTelemetryActivityFactory.ProfileIdTag, out var value) ? value : null;
                var profileId = raw as string;
                var sink = ResolveSink(profileId);

                if (sink is null)
                {
                    Debug.Log.Warn(
                        $"Dropping metric point for '{metric.Name}' with no registered profile sink (profileId: '{profileId}').");
                    continue;
                }

                GetOrAddList(perSinkPoints, sink).Add(point);
            }

            foreach (var (sink, points) in perSinkPoints)
            {
                // Each sink gets a copy of the metric holding only its own points. For example,
                // three points, two for profile A and one for B, give A a two-point copy and B a
                // one-point copy; a metric whose points were all dropped reaches no sink.
                GetOrAddList(partitionsBySink, sink).Add(metric with { Points = points });
            }
        }

        foreach (var (sink, partitionedMetrics) in partitionsBySink)
        {
            sink.OnMetricsExported(partitionedMetrics);
        }
    }

    private ITelemetryDataSink? ResolveSink(string? profileId)
    {
        if (profileId is null)
        {
            return null;
        }

        // Each lookup takes the lock on its own, so a registration that changes during an export
        // can route later items in the same batch differently.
        lock (_lock)
        {
            return _profileSinks.GetValueOrDefault(profileId);
        }
    }

    private static void LogDroppedActivity(string activityName, string? profileId)
    {
        Debug.Log.Warn(
            $"Dropping activity '{activityName}' with no registered profile sink (profileId: '{profileId}').");
    }

    private static List<T> GetOrAddList<T>(Dictionary<ITelemetryDataSink, List<T>> map, ITelemetryDataSink key)
    {
        if (!map.TryGetValue(key, out var list))
        {
            list = new List<T>();
            map[key] = list;
        }
        return list;
    }
}
