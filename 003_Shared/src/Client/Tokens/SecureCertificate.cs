/*
 * Describes a client certificate and forwards signing, DER export and PIN storage to an
 * ISignableSecureCertificate owner. Without an owner, those calls return null or do nothing.
 * OfferConfigured builds the entry for a locally configured X509 certificate. The extension class
 * orders certificates by configured priorities and filters them by a chosen subject alternative
 * name type, setting HasPriority and SubjectAlternativeName on the objects it handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Cryptography;

namespace Shared.Client.Tokens;

public class SecureCertificate
{
    private readonly ISignableSecureCertificate _signableSecureCertificate;
    /// <summary>
    /// Backing field for RequiresPin, kept as a field so SignData can pass it as an out argument
    /// for the signer to update.
    /// </summary>
    private bool _requiresPin;
    
    #region Properties

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; }
    
    public string Issuer { get; set; }
    
    public string SubjectAlternativeName { get; set; }
    
    public SecureCertificatePurpose Purpose { get; set; }
    
    public bool HardwarePin { get; set; }
    
    public DateTime ValidFrom { get; set; }
    
    public DateTime ValidTo { get; set; }
    
    public string Template { get; set; }
    
    public bool HasPriority { get; set; }

    [JsonPropertyName("requiresPin")]
    public bool RequiresPin
    {
        get => _requiresPin;
        set => _requiresPin = value;
    }

    /// <summary>
    /// Excluded from JSON. OfferConfigured fills it, and FilterBySubjectAlternativeName treats an
    /// empty map as "SANs unknown".
    /// </summary>
    [JsonIgnore]
    public Dictionary<SubjectAlternativeNameSelection, string> SubjectAlternativeNames { get; set; } = new();

    #endregion
    
    public SecureCertificate() { }

    public SecureCertificate(ISignableSecureCertificate signableSecureCertificate)
    {
        _signableSecureCertificate = signableSecureCertificate;
    }

    /// <summary>
    /// Returns an empty list for a null certificate, or for a non-connector certificate with no
    /// readable SANs. Connectors get an empty SAN map, which FilterBySubjectAlternativeName later
    /// keeps rather than drops.
    /// </summary>
    public static List<SecureCertificate> OfferConfigured(ISignableSecureCertificate owner, X509Certificate2 certificate, bool isConnector = false)
    {
        if (certificate == null)
        {
            return [];
        }

        var subjectAlternativeNames = isConnector ? new Dictionary<SubjectAlternativeNameSelection, string>() : CertificateManager.GetSubjectAlternativeNames(certificate);
        if (!isConnector && subjectAlternativeNames.Count == 0)
        {
            Debug.Log.Warn($"Configured certificate '{certificate.GetCertHashString()}' has no readable subject alternative name.");
            return [];
        }

        return
        [
            new SecureCertificate(owner)
            {
                // Name is the certificate's simple name, and Id is its hash as a hex string. The
                // PIN methods use Id as their key, and SortCertificates uses it to tell
                // certificates apart.
                Name = certificate.GetNameInfo(X509NameType.SimpleName, false),
                Id = certificate.GetCertHashString(),
                SubjectAlternativeNames = subjectAlternativeNames
            }
        ];
    }

    public SmartCardProperties? GetSmartCardProperties() =>
        _signableSecureCertificate?.GetSmartCardProperties(this);

    /// <summary>
    /// Without a PIN, the signer can report through the out argument that a PIN is needed, and
    /// RequiresPin changes to match. Signing with a PIN leaves RequiresPin as it was.
    /// </summary>
    public byte[] SignData(byte[] data, SecureString pin = null)
    {
        return pin == null
            ? _signableSecureCertificate?.SignSecureCertificateData(this, data, out _requiresPin)
            : _signableSecureCertificate?.SignSecureCertificateDataUsingPin(this, data, pin);
    }

    public byte[] FetchDer() =>
        _signableSecureCertificate?.FetchSecureCertificateDer(this);

    /// <summary>
    /// Encodes the current UTC time as UTF-8 bytes in the round-trip "o" format, which for a UTC
    /// value has seven fractional-second digits and ends in Z.
    /// </summary>
    public static byte[] GetUtcTime()
    {
        var utcNow = DateTime.UtcNow;
        return Encoding.UTF8.GetBytes(utcNow.ToString("o"));
    }

    public override string ToString()
        => $"{nameof(Name)}: {Name}, Thumbprint: {Id}";

    /// <summary>
    /// Each PIN method logs and throws InvalidOperationException when Id is null, because Id is the
    /// key the owner stores PINs under.
    /// </summary>
    public SecureString FetchCertificatePin()
    {
        if (Id == null)
        {
            Debug.Log.Error($"Unable to fetch certificate PIN: ID is null.");
            throw new InvalidOperationException("Unable to fetch certificate PIN: ID is null.");
        }

        return _signableSecureCertificate?.FetchCertificatePin(Id);
    }

    public void StoreCertificatePin(SecureString pin)
    {
        if (Id == null)
        {
            Debug.Log.Error($"Unable to store certificate PIN: ID is null.");
            throw new InvalidOperationException("Unable to store certificate PIN: ID is null.");
        }
        
        _signableSecureCertificate?.StoreCertificatePin(Id, pin);
    }

    public void RemoveCertificatePin()
    {
        if (Id == null)
        {
            Debug.Log.Error($"Unable to remove certificate PIN: ID is null.");
            throw new InvalidOperationException("Unable to remove certificate PIN: ID is null.");
        }
        
        _signableSecureCertificate?.RemoveCertificatePin(Id);
    }
}

public static class SecureCertificatePriorityExtensions
{
    /// <summary>
    /// Builds the priority block one priority at a time, in the order of certificateTemplates, with
    /// each priority's matches sorted by ValidTo, earliest first. A certificate that matches
    /// several priorities is added once per match. Every prioritized object gets HasPriority set,
    /// and the flag is never cleared on the others. The remaining certificates follow in input
    /// order, excluded by Id. Example: priorities [Template A, Issuer X] with c1 (Template A, later
    /// expiry), c2 (Template A, earlier expiry) and c3 (Issuer Y) give [c2, c1, c3].
    /// </summary>
    public static List<SecureCertificate> SortCertificates(this List<SecureCertificate> certificates, List<CertificatePrioritiesContract> certificateTemplates)
    {
        List<SecureCertificate> priorityList = [];
        List<SecureCertificate> sortedCertificates = [];

        certificateTemplates.ForEach(certificatePriority => priorityList.AddRange(
            certificates.FindAll(certificate => certificate.IsPrioritized(certificatePriority))
                .OrderBy(certificate => certificate.ValidTo)));

        priorityList.ForEach(priorityCertificate => priorityCertificate.HasPriority = true);

        sortedCertificates.AddRange(priorityList);
        sortedCertificates.AddRange(certificates.FindAll(certificate => !priorityList.Exists(priorityCertificate => priorityCertificate.Id == certificate.Id)));
        return sortedCertificates.ToList();
    }

    /// <summary>
    /// Priority order wins over list order: it returns the first certificate in list order that
    /// matches the first priority with any match, or null if none match. Unlike SortCertificates,
    /// it ignores ValidTo and sets no flags.
    /// </summary>
    public static SecureCertificate GetFirstPrioritizedCertificate(this List<SecureCertificate> certificates, IEnumerable<CertificatePrioritiesContract> certificatePriorities)
    {
        foreach (var certificatePriority in certificatePriorities)
        {
            var priorityCertificate = certificates.Find(certificate => certificate.IsPrioritized(certificatePriority));
            if (priorityCertificate != null)
            {
                return priorityCertificate;
            }
        }

        return null;
    }

    /// <summary>
    /// Type is matched case-sensitively against "Template" and "Issuer"; any other type never
    /// matches.
    /// </summary>
    private static bool IsPrioritized(this SecureCertificate secureCertificate, CertificatePrioritiesContract certificatePriority) =>
        certificatePriority.Type switch
        {
            "Template" => certificatePriority.Value == secureCertificate.Template,
            "Issuer" => certificatePriority.Value == secureCertificate.Issuer,
            _ => false
        };

    /// <summary>
    /// Returns a new list and leaves the input list unchanged, but sets SubjectAlternativeName on
    /// each kept certificate that has the selected SAN type. Certificates that lack that type are
    /// dropped with an info log.
    /// </summary>
    public static List<SecureCertificate> FilterBySubjectAlternativeName(this List<SecureCertificate> certificates, SubjectAlternativeNameSelection selection)
    {
        var matched = new List<SecureCertificate>();
        foreach (var certificate in certificates)
        {
            if (certificate.SubjectAlternativeNames.Count == 0)
            {
                // Unable to retrieve SANs, do not filter it out.
                matched.Add(certificate);
                continue;
            }

            if (certificate.SubjectAlternativeNames.TryGetValue(selection, out var value))
            {
                certificate.SubjectAlternativeName = value;
                matched.Add(certificate);
            }
            else
            {
                Debug.Log.Info($"Certificate '{certificate.Id}' has no subject alternative name of the configured type " +
                               $"'{CertificateManager.ToCertificateSanType(selection)}'.");
            }
        }

        return matched;
    }
}
