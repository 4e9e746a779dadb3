/*
 * Receives exported batches of System.Diagnostics activities and metric snapshots as read-only
 * lists.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Shared.Telemetry;

public interface ITelemetryDataSink
{
    void OnActivitiesExported(IReadOnlyList<Activity> activities);
    void OnMetricsExported(IReadOnlyList<MetricSnapshot> metrics);
}
