/*
 * Turns each OpenTelemetry metric batch into plain snapshot records and passes them to the
 * telemetry sink. Every point of every metric is copied by CreatePointSnapshot, which fills only
 * the value fields that match the metric type. The snapshots therefore hold plain values instead
 * of the SDK's point structs. Export always reports success, even for metric types it only partly
 * captures.
 */
using OpenTelemetry;
using OpenTelemetry.Metrics;
using Shared.Debug;

namespace Shared.Telemetry.Exporters;

public sealed class SinkMetricExporter : BaseExporter<Metric>
{
    private ITelemetryDataSink _sink;

    public SinkMetricExporter(ITelemetryDataSink sink) => _sink = sink;

    public override ExportResult Export(in Batch<Metric> batch)
    {
        var metrics = new List<MetricSnapshot>();
        foreach (var metric in batch)
        {
            var pointEntries = new List<MetricPointSnapshot>();
            // `ref readonly` enumerates the MetricPoint structs without copying each one.
            foreach (ref readonly var point in metric.GetMetricPoints())
                pointEntries.Add(CreatePointSnapshot(metric.MetricType, in point));
            metrics.Add(new MetricSnapshot(
                metric.Name, metric.Description, metric.Unit, metric.MeterName, metric.MeterVersion, metric.MetricType.ToString(), pointEntries));
        }

        _sink.OnMetricsExported(metrics);
        return ExportResult.Success;
    }

    /// <summary>
    /// Copies the tags, start time and end time, plus the values belonging to `metricType`. For a
    /// LongGauge, for example, only `gaugeLong` is set and the sum and histogram fields stay null.
    /// Consumers can tell which kind of value a point holds by which fields are non-null.
    /// </summary>
    private static MetricPointSnapshot CreatePointSnapshot(MetricType metricType, in MetricPoint point)
    {
        var tags = new Dictionary<string, object?>();
        foreach (var tag in point.Tags)
            tags[tag.Key] = tag.Value;

        long? sumLong = null;
        double? sumDouble = null;
        long? gaugeLong = null;
        double? gaugeDouble = null;
        long? histogramCount = null;
        double? histogramSum = null;
        double? histogramMin = null;
        double? histogramMax = null;
        List<HistogramBucketSnapshot>? histogramBuckets = null;

        switch (metricType)
        {
            // Monotonic and non-monotonic sums are read the same way, so the snapshot does not
            // record monotonicity beyond the type string.
            case MetricType.LongSum:
            case MetricType.LongSumNonMonotonic:
                sumLong = point.GetSumLong();
                break;

            case MetricType.DoubleSum:
            case MetricType.DoubleSumNonMonotonic:
                sumDouble = point.GetSumDouble();
                break;

            case MetricType.LongGauge:
                gaugeLong = point.GetGaugeLastValueLong();
                break;

            case MetricType.DoubleGauge:
                gaugeDouble = point.GetGaugeLastValueDouble();
                break;

            case MetricType.Histogram:
                histogramCount = point.GetHistogramCount();
                histogramSum = point.GetHistogramSum();
                // Min and max are only available when the histogram records them; otherwise both
                // stay null.
                if (point.TryGetHistogramMinMaxValues(out var min, out var max))
                {
                    histogramMin = min;
                    histogramMax = max;
                }

                // Each bucket keeps its explicit upper bound and the count of values that fell
                // into it.
                histogramBuckets = [];
                foreach (var bucket in point.GetHistogramBuckets())
                    histogramBuckets.Add(new HistogramBucketSnapshot(bucket.ExplicitBound, bucket.BucketCount));
                break;

            // Any other metric type produces a point with only times and tags, and a warning is
            // logged.
            default:
                Log.Warn($"Metric point of type '{metricType}' isn't supported by {nameof(SinkMetricExporter)} yet; exporting without any histogram values.");
                break;
        }

        return new MetricPointSnapshot(
            point.StartTime, point.EndTime, tags, sumLong, sumDouble, gaugeLong, gaugeDouble, histogramCount, histogramSum,
            histogramMin, histogramMax, histogramBuckets);
    }
}
