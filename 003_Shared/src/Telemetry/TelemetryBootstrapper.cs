/*
 * Builds the OpenTelemetry tracer and meter providers. They share one resource that names the
 * client-service and the application version, and both export data from the "client-service"
 * source and meter to a single sink. Spans are batched in the background, metrics are pushed
 * periodically, and disposing the bootstrapper shuts down both providers.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Shared.Telemetry.Exporters;
using Shared.Utility.Version;

namespace Shared.Telemetry;

using System;

public sealed class TelemetryBootstrapper : IDisposable
{
    private readonly TracerProvider _tracerProvider;
    private readonly MeterProvider _meterProvider;

    public TelemetryBootstrapper(ITelemetryDataSink sink)
    {
        var appVersion = ApplicationVersion.Current();
        var resource = ResourceBuilder.CreateDefault()
            .AddService(
                StratusTelemetry.Name,
                serviceNamespace: "evsatix.client",
                serviceVersion: appVersion.Version);

        // Up to 2048 spans are queued and exported every 5 seconds in batches of at most 512, with
        // a 30-second timeout for each export.
        _tracerProvider = Sdk.CreateTracerProviderBuilder()
            .SetResourceBuilder(resource)
            .AddSource(StratusTelemetry.Name)
            // Non-simple so the exporter/sink doesn't block Activity.Dispose().
            .AddProcessor(new BatchActivityExportProcessor(
                exporter: new SinkActivityExporter(sink),
                maxQueueSize: 2048,
                scheduledDelayMilliseconds: 5_000,
                exporterTimeoutMilliseconds: 30_000,
                maxExportBatchSize: 512))
            .Build();

        _meterProvider = Sdk.CreateMeterProviderBuilder()
            .SetResourceBuilder(resource)
            .AddMeter(StratusTelemetry.Name)
            .AddReader(new PeriodicExportingMetricReader(
                exporter: new SinkMetricExporter(sink),
                exportIntervalMilliseconds: 60_000,
                exportTimeoutMilliseconds: 30_000))
            .Build();
    }

    public void Dispose()
    {
        // Disposing a provider shuts down its processor or reader, which attempts a final export
        // to the sink.
        _tracerProvider.Dispose();
        _meterProvider.Dispose();
    }
}
