/*
 * Copies each batch of finished activities into a list and hands it to the telemetry sink. The
 * batch is always reported as a success.
 */
using OpenTelemetry;
using System.Diagnostics;

namespace Shared.Telemetry.Exporters;

public sealed class SinkActivityExporter : BaseExporter<Activity>
{
    private ITelemetryDataSink _sink;

    public SinkActivityExporter(ITelemetryDataSink sink) => _sink = sink;

    public override ExportResult Export(in Batch<Activity> batch)
    {
        // Batch can only be enumerated, so it is copied into a list the sink can index and count.
        var activities = new List<Activity>();
        foreach (var activity in batch)
            activities.Add(activity);

        _sink.OnActivitiesExported(activities);
        return ExportResult.Success;
    }
}
