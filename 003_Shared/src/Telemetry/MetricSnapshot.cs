/*
 * Immutable record describing one exported metric, its meter and type, with its point snapshots.
 */
using System.Collections.Generic;

namespace Shared.Telemetry;

public sealed record MetricSnapshot(
    string Name,
    string Description,
    string Unit,
    string MeterName,
    string MeterVersion,
    string MetricType,
    IReadOnlyList<MetricPointSnapshot> Points);
