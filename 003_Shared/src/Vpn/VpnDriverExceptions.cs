using System;
using System.Runtime.InteropServices;

namespace Shared.Vpn;

/// <summary>
/// Ordered by growing connectivity: Down, then Connected, then Up.
/// </summary>
public enum VpnSiteStatus
{
    // no further communication is possible
    Down,

    // client is connected to a gateway, can talk to it but no connectivity to protected resources
    Connected,

    // client is connected to a gateway and has connectivity to protected resources
    Up
}

/// <summary>
/// Pack 1 and the fixed 512-char text buffer must match the native struct layout exactly, or the
/// fields will be read at wrong offsets.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VpnDriverError
{
    public readonly VpnErrorCode VpnErrorCode;

    /// <summary>
    /// Longer native text is cut off at the buffer size.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public readonly string VpnErrorText;
}

/// <summary>
/// Marked as flags, but the values are plain codes (3 equals 1 OR 2), so compare them with
/// equality.
/// </summary>
[Flags]
public enum VpnErrorCode
{
    None = 0,
    GenericError = 1,
    DecodeError = 2,
    SslError = 3,
    BadClientCertificate = 4,
    BadServerCertificate = 5,
    BadCACertificate = 6,
    ServerNameError = 7,
    TimeoutError = 8,
    SpaError = 9,
    CrlMissing = 10,
    CrlCertRevoked = 11,
    /// <summary>
    /// Codes from 100 up form a second group, kept apart from the transport and certificate errors
    /// below 100.
    /// </summary>
    IllegalParameter = 100,
    NoSuchVpnName = 101,
    InvalidRequest = 102,
    NoSuchMethod = 103,
    IpAddressChanged = 104,
    SuspendedResumed = 105,
    IntegrityCheckFailed = 106,
    NetworkError = 107,
    Unknown = 108
}
