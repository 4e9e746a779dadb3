/*
 * Decides whether an installer file may run: the file must carry a certificate, pass the
 * embedded-signature check, and have a certificate whose identity matches an allowed entry. The
 * identity check first tries SHA-256 thumbprint and subject simple-name pairs, comparing
 * thumbprints after both sides are normalized to lowercase hex digits only. If none match, it
 * compares the SHA-1 Thumbprint and simple name against the embedded base64 certificates. All
 * state is static and read-only, set when the type loads, so calls share nothing mutable.
 */
using Shared.Cryptography;
using Shared.Debug;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Stratus.WindowsClient.Updater;

public static partial class Verification
{
    /// <summary>
    /// Fallback allow-list of base64 certificate texts; only each one's Thumbprint and simple name
    /// are used, and each is parsed anew on every check.
    /// </summary>
    private static readonly List<string> CertificateList = new(2)
    {
        "MIIHfjCCBWagAwIBAgIQD8g+glo/NhENFZBdOtN0FTANBgkqhkiG9w0BAQsFADBp\nMQswCQYDVQQGEwJVUzEXMBUGA1UEChMORGlnaUNlcnQsIEluYy4xQTA/BgNVBAMT\nOERpZ2lDZXJ0IFRydXN0ZWQgRzQgQ29kZSBTaWduaW5nIFJTQTQwOTYgU0hBMzg0\nIDIwMjEgQ0ExMB4XDTIyMDIxODAwMDAwMFoXDTI1MDIxOTIzNTk1OVowgYIxCzAJ\nBgNVBAYTAlVTMRAwDgYDVQQIEwdGbG9yaWRhMRUwEwYDVQQHEwxDb3JhbCBHYWJs\nZXMxJDAiBgNVBAoTG0FwcGdhdGUgQ3liZXJzZWN1cml0eSwgSU5DLjEkMCIGA1UE\nAxMbQXBwZ2F0ZSBDeWJlcnNlY3VyaXR5LCBJTkMuMIICIjANBgkqhkiG9w0BAQEF\nAAOCAg8AMIICCgKCAgEAr98HLU071Fch5KoqZ9CqCg+uIozxE3ggEsLwFKk4zi0+\nRuf0hj8YX0ZwLeBgMgW8MiogKcygy0ij7Yyi3Rt6qkykHJb0X1R26l/+QZB7wMcC\nEAQg8IWXPJmHr3npzEaBiG1nO06F5f8/j8dUo62uUQbg3GIpJuNkcCQP7ea59mqY\nBrxKNXQjfSlAI8no+C/L2xUVTYuZ9Knk1TAGZa9ee5oLtJIlve6/60eK1bOJWTrK\nIk0wI1mIi9FhxTqNnLHSEIdgEl9UPRsUH3zPFettNA01gHJJYxOZCIrA3gO/SSvg\n91r2bUMlx9sUY/1Xzzo/FIPP05ZAWasx4zLkIj8wWdbjg2ayc5mGAwO5YTl2OOFb\nSaJ/AIu6+ISe9lto4AZzEjL2vmYgAmxar7FuiiNqEuNKY2pdVXnECio0rNd8SBOG\nT0m5J7Zv+BYqNQdAszR/dfs0ajT4gn6Ca1BuxaJxCGO25TFLHGeWWczliWryPKqG\nyqNk59DLf1bluHDYRUWKjK0AbC7evQ5G+d5lxHGFO8w1rN0hoA5lMgrQB2XnXwxu\nmFHCC3KkhstpxikV3sLZGm1cKkqIjaTq3Du15z6LM4MtQ9Mcwa+TdR4ZS9mkvSK3\nnjk18cE5ieag7fjzrKMxMBMxhydS67/FZ5/rPDwwiTmNuJjx4DoZ1b9H/vuioXkC\nAwEAAaOCAgYwggICMB8GA1UdIwQYMBaAFGg34Ou2O/hfEYb7/mF7CIhl9E5CMB0G\nA1UdDgQWBBSF9d9yZVmO3bUMuDJKpnx9oi6NmDAOBgNVHQ8BAf8EBAMCB4AwEwYD\nVR0lBAwwCgYIKwYBBQUHAwMwgbUGA1UdHwSBrTCBqjBToFGgT4ZNaHR0cDovL2Ny\nbDMuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1c3RlZEc0Q29kZVNpZ25pbmdSU0E0\nMDk2U0hBMzg0MjAyMUNBMS5jcmwwU6BRoE+GTWh0dHA6Ly9jcmw0LmRpZ2ljZXJ0\nLmNvbS9EaWdpQ2VydFRydXN0ZWRHNENvZGVTaWduaW5nUlNBNDA5NlNIQTM4NDIw\nMjFDQTEuY3JsMD4GA1UdIAQ3MDUwMwYGZ4EMAQQBMCkwJwYIKwYBBQUHAgEWG2h0\ndHA6Ly93d3cuZGlnaWNlcnQuY29tL0NQUzCBlAYIKwYBBQUHAQEEgYcwgYQwJAYI\nKwYBBQUHMAGGGGh0dHA6Ly9vY3NwLmRpZ2ljZXJ0LmNvbTBcBggrBgEFBQcwAoZQ\naHR0cDovL2NhY2VydHMuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1c3RlZEc0Q29k\nZVNpZ25pbmdSU0E0MDk2U0hBMzg0MjAyMUNBMS5jcnQwDAYDVR0TAQH/BAIwADAN\nBgkqhkiG9w0BAQsFAAOCAgEAgT9kBSWsNnCCpAwwxAuJe4NVfgp25wC5+6tiByfz\nYrACo4MhElXTc0msKFhzyJDyAHgdRORqNpBATenYOWYF/+cU0OX9MJ9YJ4AesDjG\nISyJHsN8BdQJlUv75CeelKo0OPSqhXojn1+NR0vy1QRaOln67O66gkiE2lrvYw0Z\nuo0NSvnDF8F9FUHB/7sWco+pe84FwqR6ZeyOd7L0ncHwRFIOfmUMnVEaLST3/za1\nIoR1kjNH8UtlzTAYLv112XnvNLX/WnwBxTh0gMBQHWEla/l2gqvRlfVcHeeJX2SX\nTDvP+GYtOv0e67dChXsuMbG49FlvN7/lUb9i4p5hQiIOIZWOo8IBUmrGxeqqBpmL\nnFFcpPjQBEp8FViawBMpRFXiNdMaqJ+R4b5aJuH4I4zjMze3OigK2uAfSfGWkG2Y\n8fMlRBoCPNyrR4YEyX6+KGHoxpgHzPOwyh61DvLsJwD85gVXi62+RdZuX6+HdDPP\nw4bo+mBXcj55OtCuJaDVUJULpLgnK3f+Pdi11s7rgmR1KVAFsg8XKAY44Ze/L1eu\nXbMMyVgC+XX79cudXuwQL4iJpfOFOLJ7UNMZK0fnCtXxncKtD4OBMn3AujW9Ottj\n++ggM3OwMshjUkFbne/78DJkq3dcjdu3R/ckkanjCz6LzMOS6MtdIoxGC1GkADIY\n3GA=",
        "MIIG+zCCBOOgAwIBAgIQCvKGDKMFrMGYJVSeTC2+IDANBgkqhkiG9w0BAQsFADBp\nMQswCQYDVQQGEwJVUzEXMBUGA1UEChMORGlnaUNlcnQsIEluYy4xQTA/BgNVBAMT\nOERpZ2lDZXJ0IFRydXN0ZWQgRzQgQ29kZSBTaWduaW5nIFJTQTQwOTYgU0hBMzg0\nIDIwMjEgQ0ExMB4XDTI0MDIyMzAwMDAwMFoXDTI3MDIyMjIzNTk1OVowgYIxCzAJ\nBgNVBAYTAlVTMRAwDgYDVQQIEwdGbG9yaWRhMRUwEwYDVQQHEwxDb3JhbCBHYWJs\nZXMxJDAiBgNVBAoTG0FwcGdhdGUgQ3liZXJzZWN1cml0eSwgSU5DLjEkMCIGA1UE\nAxMbQXBwZ2F0ZSBDeWJlcnNlY3VyaXR5LCBJTkMuMIIBojANBgkqhkiG9w0BAQEF\nAAOCAY8AMIIBigKCAYEApiMNy6mighs8lTlDkStZTnB9Dhf+/chpT/gOd2sYbpfn\nDWGxFBKeD0ZyQgpud0FUnXvVutjv/DXIhtQx/YzYTPrR6I/KHKCwDyFOguaccDPU\nmFCrsV5jJm1j2fWfI+fvbeFGbVoTgrXFJIK6Xm86xmyCGe9wDxtnrhU8P8bkr/sB\njGLdWtj+wyhbwIa6d3S7sJ+slsbKNtWPejJzbdTlEtvWdSp9rBQDjud4zwVjM8iw\nhZZebnsiNWZkrc2dfk0WDl+EUDnmIbMNCF4VqW0fXC6jthReN+Az7GuPwV85CUPE\nniK/Da4q9dILh1OfcvyLTt9hqsrK3KZeN/1oa4eE0JVs64PjrqsN8Dips1pEUTmB\nIJ3SFAAtvKhoSAV0Ba3e51IHxWuiwaXTWc1mbzUljOcgQ3CjoOQt0MEumUI1fO18\nK33BQRXk/IYnA9KOWWIRPCBHPKv2zAx0uAFZQZZQWqs7CtCDB6ayOX/NXhDDS9us\nqPQkYdZ8dwBbO1ts3aERAgMBAAGjggIDMIIB/zAfBgNVHSMEGDAWgBRoN+Drtjv4\nXxGG+/5hewiIZfROQjAdBgNVHQ4EFgQUY4A+i3H+EwRLlcuPP280hgFCrSQwPgYD\nVR0gBDcwNTAzBgZngQwBBAEwKTAnBggrBgEFBQcCARYbaHR0cDovL3d3dy5kaWdp\nY2VydC5jb20vQ1BTMA4GA1UdDwEB/wQEAwIHgDATBgNVHSUEDDAKBggrBgEFBQcD\nAzCBtQYDVR0fBIGtMIGqMFOgUaBPhk1odHRwOi8vY3JsMy5kaWdpY2VydC5jb20v\nRGlnaUNlcnRUcnVzdGVkRzRDb2RlU2lnbmluZ1JTQTQwOTZTSEEzODQyMDIxQ0Ex\nLmNybDBToFGgT4ZNaHR0cDovL2NybDQuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1\nc3RlZEc0Q29kZVNpZ25pbmdSU0E0MDk2U0hBMzg0MjAyMUNBMS5jcmwwgZQGCCsG\nAQUFBwEBBIGHMIGEMCQGCCsGAQUFBzABhhhodHRwOi8vb2NzcC5kaWdpY2VydC5j\nb20wXAYIKwYBBQUHMAKGUGh0dHA6Ly9jYWNlcnRzLmRpZ2ljZXJ0LmNvbS9EaWdp\nQ2VydFRydXN0ZWRHNENvZGVTaWduaW5nUlNBNDA5NlNIQTM4NDIwMjFDQTEuY3J0\nMAkGA1UdEwQCMAAwDQYJKoZIhvcNAQELBQADggIBABCuB6GuSMSh1SWaDzjxhlvL\neuLPnIzAvTNXkO3IgNj3+Kq/+6sDeEOnS+BogjB1HwNkQpGh1NZAO7+xmuwWtekt\nX1m1SI1b5rpJV3IVQn3B9lWbocnr67jlUnEnrEk+GWntpi+3QUS7QCt0+bydRNgN\nXo+WLXwfmFvro1q9uS+k/4RenvH0BxUt6u/WDPSz4cgNj/5rkeQQ3RksO/He41n8\nJf2LZ4hbMkKLFuW+KTq1dm48JgQHRvASw+jH+qsAWpU6VTAypElNqmFtFVfD5qty\nNqlXG8ZRVm7di8TLV5/GpGsnPRTTy72ZKn5EXQHm/5HbzOoct5IjcHHEbf9xl08/\ncS9hbtFtmaKZYOVjLm4eSLxXEZS3IsyMfUslGbBWcFlwHZ/otk9+AKw9Twr5GPIp\nYDwzpGRR+MW+KWeWuMEDYKTrhq9Pz1mKdksdbLPuX/g2chzFkIpdBT0cDwynXSco\n/u4d/wz6d/sdTXRxMLlCRCi/v7sGcPs3hepLX5dawi1UDSmo1szmzfm9GGOySRpd\ni3zgTWblm2lVP0GO+lWcOmgjAXeqVKfznW00d8jjGEtwpPBja+VLUaN2HEXah9zl\ndG5svviy/ScelYH2Zw4+0nkwHQx0H1q3JieJZhWWq6ufJIcj8AKhu/O1YLDCozUO\n/hw+I3vp6ei0xI+Evu//",
    };

    /// <summary>
    /// Primary allow-list; both the thumbprint and the subject simple name of one entry must match.
    /// The thumbprint may carry dashes or any case, because NormalizeThumbprint strips them before
    /// comparing.
    /// </summary>
    private static readonly IReadOnlyList<(string Sha256Thumbprint, string SubjectSimpleName)> CertificateIdentityList =
    [
        // Thumbprint and subject are public certificate identity details.
        ("52-E7-F6-35-42-18-F0-47-53-21-90-61-86-1B-98-43-8E-25-A6-ED-32-BD-D9-13-15-A9-2B-07-06-78-D1-F5", "Evsatix Cybersecurity, INC."),
    ];

    /// <summary>
    /// Returns true only if the file carries a certificate, its embedded signature verifies, and
    /// that certificate matches an allow-list entry; the logging has no effect on the result.
    /// </summary>
    public static bool VerifyCert(string path)
    {
        Log.Info($"Verifying certificate of '{path}'.");

        // A null result means no certificate was found, and verification fails at once.
        var fileCertificate = CertificateExtensions.GetAppCertificate(path);

        if (fileCertificate is null)
        {
            Log.Info("Couldn't find any certificate on file.");
            return false;
        }

        Log.Debug($"Certificate: {fileCertificate}");
        Log.Info($"Certificate Thumbprint: {fileCertificate.GetSha256Thumbprint()}");
        Log.Info($"Certificate SimpleName: {fileCertificate.GetSimpleName()}");

        // The && short-circuits, so the identity lookup runs only after the embedded-signature
        // check succeeds.
        return WinTrust.VerifyEmbeddedSignature(path, true) && IsCertValid(fileCertificate);
    }

    /// <summary>
    /// Checks the two allow-lists in order and returns true on the first match, or false if neither
    /// list has one.
    /// </summary>
    private static bool IsCertValid(X509Certificate2 cert)
    {
        // Normalized once, so every entry is compared against the same form of the file's
        // thumbprint.
        var certThumbprint = NormalizeThumbprint(cert.GetSha256Thumbprint());
        var certSimpleName = cert.GetSimpleName();

        foreach (var (thumbprintHex, subjectSimpleName) in CertificateIdentityList)
        {
            // Thumbprints are compared in normalized form, while subject names must match exactly,
            // including case.
            if (string.Equals(NormalizeThumbprint(thumbprintHex), certThumbprint, StringComparison.OrdinalIgnoreCase)
                && string.Equals(subjectSimpleName, certSimpleName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Keep compatibility with existing thumbprint list for already-shipped files.
        foreach (var certificateBase64 in CertificateList)
        {
            // Built from the UTF-8 bytes of the base64 text, anew each time this loop runs.
            var cfc = new X509Certificate2(Encoding.UTF8.GetBytes(certificateBase64));

            // This path uses the Thumbprint property, which is SHA-1 hex, and exact string
            // equality on both the hash and the simple name.
            if (cfc.Thumbprint == cert.Thumbprint && cfc.GetSimpleName() == certSimpleName)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches any character that is not a digit or a lowercase a to f. It runs after lowercasing,
    /// so hex letters survive, while dashes, spaces, colons and other letters are removed.
    /// </summary>
    [GeneratedRegex("[^0-9a-f]")]
    private static partial Regex ThumbprintNormalizationRegex();

    /// <summary>
    /// Example: " AB-cd " trims to "AB-cd", lowercases to "ab-cd" and loses the dash, giving
    /// "abcd".
    /// </summary>
    private static string NormalizeThumbprint(string? thumbprint)
    {
        // Null, empty or whitespace-only input normalizes to the empty string instead of throwing.
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            return string.Empty;
        }

        // Lowercasing has to come before the regex, because the pattern keeps only lowercase a to
        // f.
        var normalized = thumbprint.Trim().ToLowerInvariant();
        return ThumbprintNormalizationRegex().Replace(normalized, string.Empty);
    }
}
