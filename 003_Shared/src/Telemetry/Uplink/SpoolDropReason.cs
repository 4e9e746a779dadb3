/*
 * Reasons a spooled telemetry item is dropped: time-to-live or size limit.
 */
namespace Shared.Telemetry.Uplink;

public enum SpoolDropReason
{
    Ttl,
    SizeLimit
}
