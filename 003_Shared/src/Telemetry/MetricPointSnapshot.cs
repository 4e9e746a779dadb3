/*
 * Immutable snapshot of one metric point: its time range, tags, nullable sum, gauge and histogram
 * values, and its histogram buckets.
 */
using System;
using System.Collections.Generic;

namespace Shared.Telemetry;

public sealed record MetricPointSnapshot(
    DateTimeOffset StartTime,
    DateTimeOffset EndTime,
    IReadOnlyDictionary<string, object?> Tags,
    long? LongSum,
    double? DoubleSum,
    long? LongGauge,
    double? DoubleGauge,
    long? HistogramCount,
    double? HistogramSum,
    double? HistogramMin,
    double? HistogramMax,
    IReadOnlyList<HistogramBucketSnapshot> HistogramBuckets);

/// <summary>
/// Pairs one explicit histogram bound with its bucket's count.
/// </summary>
public sealed record HistogramBucketSnapshot(double ExplicitBound, long BucketCount);
