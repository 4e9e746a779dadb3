/*
 * Sorts VpnErrorCode values into client, server and CA certificate failures, with IsBadCertificate
 * as their union. It also maps codes to exceptions and formats driver errors for logs. ToException
 * turns only four codes into CertificateInvalidException, and every other code, including
 * DecodeError, CrlMissing and BadServerCertificate, becomes a localized SslConnectException.
 */
using Shared.Client.Resources;
using Shared.Ssl.Exceptions;
using System;

namespace Shared.Vpn;

public static class VpnDriverErrorExtensions
{
    public static bool IsBadClientCertificate(this VpnErrorCode vpnErrorCode) => vpnErrorCode switch
    {
        VpnErrorCode.DecodeError => true,
        VpnErrorCode.BadClientCertificate => true,
        VpnErrorCode.CrlCertRevoked => true,
        _ => false
    };

    public static bool IsBadServerCertificate(this VpnErrorCode vpnErrorCode) => vpnErrorCode switch
    {
        VpnErrorCode.BadServerCertificate => true,
        VpnErrorCode.ServerNameError => true,
        VpnErrorCode.CrlMissing => true,
        _ => false
    };

    public static bool IsBadCACertificate(this VpnErrorCode vpnErrorCode) => vpnErrorCode switch
    {
        VpnErrorCode.BadCACertificate => true,
        _ => false
    };

    public static bool IsBadCertificate(this VpnErrorCode vpnErrorCode) =>
        vpnErrorCode.IsBadClientCertificate() || vpnErrorCode.IsBadServerCertificate() || vpnErrorCode.IsBadCACertificate();

    public static Exception ToException(this VpnErrorCode vpnErrorCode)
    {
        return vpnErrorCode switch
        {
            VpnErrorCode.BadClientCertificate => new CertificateInvalidException(false),
            VpnErrorCode.ServerNameError => new CertificateInvalidException(false),
            VpnErrorCode.BadCACertificate => new CertificateInvalidException(true),
            VpnErrorCode.CrlCertRevoked => new CertificateInvalidException(false),
            _ => new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail")),
        };
    }

    /// <summary>
    /// Produces text such as "BadClientCertificate - " followed by the driver's error text.
    /// </summary>
    public static string ToLogString(this VpnDriverError error)
    {
        return $"{error.VpnErrorCode} - {error.VpnErrorText}";
    }
}
