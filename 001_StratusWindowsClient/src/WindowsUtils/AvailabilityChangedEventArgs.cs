/*
 * Event data carrying one read-only flag, set at construction, for availability changes.
 */
using System;

namespace Stratus.WindowsClient.WindowsUtils;

public class AvailabilityChangedEventArgs : EventArgs
{
    public AvailabilityChangedEventArgs(bool isAvailable) => Available = isAvailable;

    public bool Available { get; }
}
