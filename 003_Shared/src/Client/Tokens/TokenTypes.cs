/*
 * Defines enums for connection handshakes and certificate purposes, plus a sequential-layout
 * struct holding two smart card PIN flags.
 */
using System.Runtime.InteropServices;

namespace Shared.Client.Tokens;

public enum ConnectionHandshake
{
    Tls,
    Dtls,
    Quic
}

public enum SecureCertificatePurpose
{
    Certificate,
    SmartCardReader
}

[StructLayout(LayoutKind.Sequential)]
public struct SmartCardProperties
{
    public bool PinRequired;

    public bool HardwarePin;
}
