/*
 * Selects which subject alternative name type to take from a certificate; FirstSupported is the
 * zero default.
 */
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography;

public enum SubjectAlternativeNameSelection
{
    FirstSupported,

    OtherName,

    OtherNameUpn,
    Rfc822Name,
    DnsName,

    UniformResourceIdentifier
}
