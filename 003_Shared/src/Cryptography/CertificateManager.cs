/*
 * Manages X.509 certificates kept in the platform certificate stores and inspects whether each one
 * fits client authentication. Instance methods work against the store named at construction: they
 * look a certificate up by alias, export it as DER or PFX, store it and delete it. Aliases live in
 * the friendly name, split on '|'. Static helpers check validity (private key, subject alternative
 * name, client-auth usage, date window) and pick a subject alternative name by decoding the
 * extension with AsnReader. They turn otherName values of any ASN.1 type into text. No state is
 * shared beyond the store name, and no call order is required.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Tokens;
using Shared.Cryptography.Interfaces.Certificate;
using Shared.Debug;
using static System.Text.Encoding;

namespace Shared.Cryptography
{
    /// <summary>
    /// Instance methods use the store name given here. The static StoreCertificate overload and the
    /// validity and SAN helpers take everything as arguments.
    /// </summary>
    public class CertificateManager(string certificateStoreName) : ICertificateManager
    {
        /// <summary>
        /// Opened under CurrentUser, except that FetchCertificate can switch to LocalMachine.
        /// </summary>
        private string _certificateStoreName = certificateStoreName;
        private const string UpnOid = "1.3.6.1.4.1.311.20.2.3";
        private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";
        private const string ClientSmartCardOid = "1.3.6.1.4.1.311.20.2.2";
        private const string CertificateTemplateOid = "1.3.6.1.4.1.311.20.2";
        /// <summary>
        /// Matches the otherName choice of a GeneralName. OtherNameValueTag has the same class,
        /// number and constructed form, but it is read one level deeper, as the explicit [0] that
        /// wraps the otherName value.
        /// </summary>
        private static readonly Asn1Tag OtherNameTag = new(TagClass.ContextSpecific, 0, true);
        private static readonly Asn1Tag Rfc822NameTag = new(TagClass.ContextSpecific, 1, false);
        private static readonly Asn1Tag DnsNameTag = new(TagClass.ContextSpecific, 2, false);
        private static readonly Asn1Tag UniformResourceIdentifierTag = new(TagClass.ContextSpecific, 6, false);
        private static readonly Asn1Tag OtherNameValueTag = new(TagClass.ContextSpecific, 0, true);

        /// <summary>
        /// Holds the nine context-specific GeneralName tags 0 to 8, with 3, 4 and 5 constructed and
        /// the rest primitive. A SAN entry with any other tag makes GetSubjectAlternativeName give
        /// up and return null.
        /// </summary>
        private static readonly HashSet<Asn1Tag> GeneralNameTags =
        [
            OtherNameTag,
            Rfc822NameTag,
            DnsNameTag,
            new Asn1Tag(TagClass.ContextSpecific, 3, true),
            new Asn1Tag(TagClass.ContextSpecific, 4, true),
            new Asn1Tag(TagClass.ContextSpecific, 5, true),
            UniformResourceIdentifierTag,
            new Asn1Tag(TagClass.ContextSpecific, 7, false),
            new Asn1Tag(TagClass.ContextSpecific, 8, false)
        ];

        /// <summary>
        /// Decoding replaces each non-ASCII byte with U+FFFD instead of throwing, so malformed name
        /// bytes still yield a string.
        /// </summary>
        private static readonly Encoding Ascii = GetEncoding(
            "us-ascii",
            EncoderFallback.ReplacementFallback,
            new DecoderReplacementFallback("\uFFFD"));

        /// <summary>
        /// BMPString and UniversalString contents are big-endian code units without a byte order
        /// mark, so these encodings use big-endian order and emit no BOM.
        /// </summary>
        private static readonly Encoding Utf16BigEndian = new UnicodeEncoding(true, false);
        private static readonly Encoding Utf32BigEndian = new UTF32Encoding(true, false);

        /// <summary>
        /// Returns null when no certificate in the store carries the alias.
        /// </summary>
        public byte[] GetCertificate(string alias, bool useLocalComputer = false)
        {
            var cert = FetchCertificate(alias, useLocalComputer);
            return cert?.RawData;
        }

        /// <summary>
        /// The PFX is exported with an empty password. If the export throws CryptographicException,
        /// for example because the key cannot be exported, the matching certificate is removed from
        /// the store and null is returned.
        /// </summary>
        public byte[] GetP12(string alias)
        {
            X509Certificate2 realCert = FetchCertificate(alias);
            try
            {
                return realCert?.Export(X509ContentType.Pfx, "");
            }
            catch (CryptographicException ex)
            {
                Log.Error($"Failed to export '{alias}' p12 certificate from the store. Deleting it. Reason: {ex.Message}");
                DeleteCert(alias);
                return null;
            }
        }

        /// <summary>
        /// Reads the personal (My) store, not the store named at construction. Each rejected
        /// certificate is logged through IsValid.
        /// </summary>
        public List<X509Certificate2>
            FindAuthenticationCertificates(bool useLocalComputer = false) // Findcert all cert that are authentication
        {
            var
                store = new X509Store(StoreName.My,
                    useLocalComputer ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            // Opened read-only; the certificates are only listed.
            store.Open(OpenFlags.ReadOnly);
            var certificates = store.Certificates
                .Where(IsValid)
                .ToList();
            store.Close();
            return certificates;
        }

        /// <summary>
        /// Wraps the private overload and logs the thumbprint with the reasons for rejection.
        /// </summary>
        public static bool IsValid(X509Certificate2 cert)
        {
            if ( IsValid(cert, out var errors) )
                return true;

            Log.Debug($"{cert.Thumbprint}: {errors}");
            return false;
        }

        /// <summary>
        /// All four checks run, so the message lists every failure. For example, a certificate with
        /// no private key that has already expired gives "Certificate is missing private key and
        /// validity." The string is built even on success but is only meaningful when false is
        /// returned.
        /// </summary>
        private static bool IsValid(X509Certificate2 cert, out string errors)
        {
            var errorsList = new List<string>();

            if ( !cert.HasPrivateKey )
                errorsList.Add("private key");


            if ( !HasSubjectAlternativeName(cert) )
                errorsList.Add("subject alternative name");

            if ( !HasClientAuthenticationPurpose(cert) )
                errorsList.Add("subject authentication purpose");

            // Compares local time with NotBefore and NotAfter, which X509Certificate2 reports in
            // local time.
            if ( DateTime.Now < cert.NotBefore || DateTime.Now > cert.NotAfter )
                errorsList.Add("validity");

            errors = "Certificate is missing " + string.Join(" and ", errorsList) + ".";
            return errorsList.Count == 0;
        }

        /// <summary>
        /// Parses the SAN extension once per selection value. It is true as soon as any selection
        /// yields a non-empty name.
        /// </summary>
        public static bool HasSubjectAlternativeName(X509Certificate2 certificate)
        {
            return GetSubjectAlternativeNames(certificate).Count > 0;
        }

        /// <summary>
        /// Extensions that are not enhanced key usage contribute an empty list. An exception while
        /// reading one extension is swallowed, so the next extension is still checked.
        /// </summary>
        public static bool HasClientAuthenticationPurpose(X509Certificate2 certificate)
        {
            foreach ( var extension in certificate.Extensions )
                try
                {
                    if ( ((extension as X509EnhancedKeyUsageExtension)?.EnhancedKeyUsages ?? [ ])
                        .Cast<Oid>().Any(ek => ek.Value == ClientAuthenticationOid) )
                        return true;
                }
                catch ( Exception _ )
                {
                }

            return false;
        }

        public static string GetSubjectAlternativeName(X509Certificate2 certificate,
            SubjectAlternativeNameSelection selection = SubjectAlternativeNameSelection.FirstSupported)
        {
            var extension = certificate.Extensions["2.5.29.17"];
            if ( extension == null )
                return null;

            string first = null;
            string preferred = null;

            try
            {
                // The extension value must be exactly one SEQUENCE of GeneralName. Trailing bytes
                // throw AsnContentException, which the catch below turns into null.
                var asnReader = new AsnReader(extension.RawData, AsnEncodingRules.BER);
                var sequence = asnReader.ReadSequence();
                asnReader.ThrowIfNotEmpty();

                while ( sequence.HasData )
                {
                    // The tag is peeked before the whole TLV is consumed, so it can be checked and
                    // the element parsed again on its own.
                    var tag = sequence.PeekTag();
                    var encoded = sequence.ReadEncodedValue();
                    // An unknown tag aborts the whole lookup rather than skipping that entry.
                    if ( !GeneralNameTags.Contains(tag) )
                    {
                        Log.Debug($"{certificate.Thumbprint}: Unexpected form for subject alternative name [{tag.TagValue}].");
                        return null;
                    }

                    // URI entries are checked whatever the selection. One malformed URI makes the
                    // lookup return null even when, say, DnsName was requested.
                    if ( tag == UniformResourceIdentifierTag &&
                        !IsAcceptableUriName(Ascii.GetString(new AsnReader(encoded, AsnEncodingRules.BER).PeekContentBytes().Span)) )
                    {
                        Log.Debug($"{certificate.Thumbprint}: Malformed uniformResourceIdentifier subject alternative name.");
                        return null;
                    }

                    // Null means the entry was not selected or its otherName value could not be
                    // rendered.
                    var candidate = ReadGeneralName(tag, encoded, selection, certificate.Thumbprint);
                    if ( candidate == null )
                        continue;

                    // A later '$' name overwrites an earlier one, while only the first plain name
                    // is kept. With entries "a", "b$", "c$" the result is "c$". With "a" and "b"
                    // it is "a".
                    if ( candidate.Contains('$') )
                        preferred = candidate;
                    else if ( first == null )
                        first = candidate;
                }
            }
            catch ( AsnContentException ex )
            {
                Log.Debug($"{certificate.Thumbprint}: Failed to read subject alternative names. {ex.Message}");
                return null;
            }

            // A '$' name always wins over a plain name; the plain name is returned only when no
            // '$' candidate was read.
            return preferred ?? first;
        }

        /// <summary>
        /// Each enum value triggers a full reparse of the extension. Selections that yield null or
        /// an empty string are dropped, so the dictionary may be empty.
        /// </summary>
        public static Dictionary<SubjectAlternativeNameSelection, string>
            GetSubjectAlternativeNames(X509Certificate2 certificate)
        {
            return Enum.GetValues<SubjectAlternativeNameSelection>()
                .Select(selection => (Selection: selection,
                    Value: GetSubjectAlternativeName(certificate, selection)))
                .Where(pair => !string.IsNullOrEmpty(pair.Value))
                .ToDictionary(pair => pair.Selection, pair => pair.Value);
        }

        /// <summary>
        /// Non-ASCII characters pass unchecked. ASCII characters must be letters, digits or one of
        /// the listed marks, and each '%' needs two hex digits after it. "a%2F" passes. "a%2"
        /// fails, because at i = 1, i + 2 = 3 is not below the length 3.
        /// </summary>
        public static bool IsAcceptableUriName(string value)
        {
            for ( var i = 0; i < value.Length; i++ )
            {
                var c = value[i];
                if ( char.IsAscii(c) && !char.IsAsciiLetterOrDigit(c) &&
                    !"-_.!~*'();/?:@&=+$,%[]#".Contains(c) )
                    return false;

                if ( c != '%' )
                    continue;

                if ( i + 2 >= value.Length || !IsHexDigit(value[i + 1]) || !IsHexDigit(value[i + 2]) )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts upper- and lower-case hex letters.
        /// </summary>
        private static bool IsHexDigit(char c)
        {
            return c is >= '0' and <= '9' or >= 'a' and <= 'f' || c >= 'A' && c <= 'F';
        }

        /// <summary>
        /// Matching is case-sensitive. Null, empty and "Any" all mean FirstSupported. Any other
        /// unknown text, such as "dnsname", logs a warning and also falls back to FirstSupported.
        /// </summary>
        public static SubjectAlternativeNameSelection ToSubjectAlternativeNameSelection(string controllerValue)
        {
            return controllerValue switch
            {
                null or "" or "Any" => SubjectAlternativeNameSelection.FirstSupported,
                "OtherName" => SubjectAlternativeNameSelection.OtherName,
                "UserPrincipalName" => SubjectAlternativeNameSelection.OtherNameUpn,
                "Rfc822Name" => SubjectAlternativeNameSelection.Rfc822Name,
                "DnsName" => SubjectAlternativeNameSelection.DnsName,
                "UniformResourceIdentifier" => SubjectAlternativeNameSelection.UniformResourceIdentifier,
                _ => FallBack()
            };

            SubjectAlternativeNameSelection FallBack()
            {
                Log.Warn($"Unrecognized subject alternative name selection '{controllerValue}'.");
                return SubjectAlternativeNameSelection.FirstSupported;
            }
        }

        /// <summary>
        /// Inverse of ToSubjectAlternativeNameSelection. FirstSupported and any unlisted value give
        /// "Any", which maps back to FirstSupported.
        /// </summary>
        public static string ToCertificateSanType(SubjectAlternativeNameSelection selection)
        {
            return selection switch
            {
                SubjectAlternativeNameSelection.OtherName => "OtherName",
                SubjectAlternativeNameSelection.OtherNameUpn => "UserPrincipalName",
                SubjectAlternativeNameSelection.Rfc822Name => "Rfc822Name",
                SubjectAlternativeNameSelection.DnsName => "DnsName",
                SubjectAlternativeNameSelection.UniformResourceIdentifier => "UniformResourceIdentifier",
                _ => "Any"
            };
        }

        /// <summary>
        /// Entries other than otherName are returned as their ASCII-decoded content bytes when
        /// selected. The constructed tags 3 to 5 are never selected and so yield null.
        /// </summary>
        private static string ReadGeneralName(Asn1Tag tag, ReadOnlyMemory<byte> encoded,
            SubjectAlternativeNameSelection selection, string thumbprint)
        {
            var reader = new AsnReader(encoded, AsnEncodingRules.BER);
            if ( tag != OtherNameTag )
                return IsSelected(tag, selection) ? Ascii.GetString(reader.PeekContentBytes().Span) : null;

            // The otherName structure (type OID, then [0]) is parsed before the selection check. A
            // malformed structure therefore throws into GetSubjectAlternativeName and aborts the
            // whole lookup, while a bad value below only skips this entry.
            var wrapper = reader.ReadSequence(OtherNameTag);
            var typeOid = wrapper.ReadObjectIdentifier();
            var value = wrapper.ReadSequence(OtherNameValueTag);
            // OtherNameUpn also requires the type OID to equal UpnOid. OtherName accepts any type
            // OID.
            if ( !IsSelected(tag, selection) ||
                selection == SubjectAlternativeNameSelection.OtherNameUpn && typeOid != UpnOid )
                return null;

            try
            {
                return ReadOtherNameValue(value);
            }
            catch ( AsnContentException ex )
            {
                Log.Debug($"{thumbprint}: Skipping unreadable subject alternative name value. {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// FirstSupported covers otherName, rfc822Name and dNSName but not URIs. Unlisted
        /// selections match nothing.
        /// </summary>
        private static bool IsSelected(Asn1Tag tag, SubjectAlternativeNameSelection selection)
        {
            return selection switch
            {
                SubjectAlternativeNameSelection.FirstSupported => tag == OtherNameTag || tag == Rfc822NameTag ||
                                                                  tag == DnsNameTag,
                SubjectAlternativeNameSelection.OtherName or SubjectAlternativeNameSelection.OtherNameUpn =>
                    tag == OtherNameTag,
                SubjectAlternativeNameSelection.Rfc822Name => tag == Rfc822NameTag,
                SubjectAlternativeNameSelection.DnsName => tag == DnsNameTag,
                SubjectAlternativeNameSelection.UniformResourceIdentifier => tag == UniformResourceIdentifierTag,
                _ => false
            };
        }

        /// <summary>
        /// The [0] wrapper must hold exactly one element. An extra element throws, and
        /// ReadGeneralName turns that into a skipped entry.
        /// </summary>
        private static string ReadOtherNameValue(AsnReader wrapper)
        {
            var reader = new AsnReader(wrapper.ReadEncodedValue(), AsnEncodingRules.BER);
            wrapper.ThrowIfNotEmpty();
            return RenderValue(reader);
        }

        /// <summary>
        /// Non-universal tags go to RenderTaggedValue. The listed universal types, and primitive
        /// SEQUENCE or SET, throw AsnContentException, which the caller treats as unreadable.
        /// Constructed SEQUENCE and SET fall through to hex.
        /// </summary>
        private static string RenderValue(AsnReader valueReader)
        {
            var tag = valueReader.PeekTag();
            if ( tag.TagClass != TagClass.Universal )
                return RenderTaggedValue(tag, valueReader);

            if ( tag.TagValue is (int) UniversalTagNumber.EndOfContents or
                    (int) UniversalTagNumber.External or
                    (int) UniversalTagNumber.Real or
                    (int) UniversalTagNumber.Embedded or
                    (int) UniversalTagNumber.Time or
                    15 or
                    (int) UniversalTagNumber.UnrestrictedCharacterString ||
                tag.TagValue is (int) UniversalTagNumber.Sequence or (int) UniversalTagNumber.Set &&
                !tag.IsConstructed )
                throw new AsnContentException($"No readable value for universal tag {tag.TagValue}.");

            // Content bytes are peeked without advancing. String types decode them directly, while
            // INTEGER, BOOLEAN, OID, NULL, OCTET STRING and BIT STRING go through the reader so
            // their encoding is validated. For example, INTEGER content 01 00 gives "256".
            var encoded = valueReader.PeekContentBytes();
            return (UniversalTagNumber) tag.TagValue switch
            {
                UniversalTagNumber.UTF8String => UTF8.GetString(encoded.Span),
                UniversalTagNumber.PrintableString or UniversalTagNumber.IA5String or UniversalTagNumber.GeneralString =>
                    Ascii.GetString(encoded.Span),
                UniversalTagNumber.NumericString or UniversalTagNumber.T61String or UniversalTagNumber.ISO646String =>
                    Latin1.GetString(encoded.Span),
                UniversalTagNumber.BMPString => Utf16BigEndian.GetString(encoded.Span),
                UniversalTagNumber.UniversalString => Utf32BigEndian.GetString(encoded.Span),
                UniversalTagNumber.Boolean => valueReader.ReadBoolean() ? "TRUE" : "FALSE",
                UniversalTagNumber.Integer => valueReader.ReadInteger().ToString(CultureInfo.InvariantCulture),
                UniversalTagNumber.ObjectIdentifier => valueReader.ReadObjectIdentifier(),
                UniversalTagNumber.RelativeObjectIdentifier => ReadRelativeObjectIdentifier(encoded.Span),
                UniversalTagNumber.Null => ReadNullAsText(valueReader),
                UniversalTagNumber.UtcTime => Ascii.GetString(encoded.Span),
                UniversalTagNumber.OctetString => ToHexString(valueReader.ReadOctetString()),
                UniversalTagNumber.BitString => ReadBitStringAsHex(valueReader),
                _ => ToHexString(encoded)
            };
        }

        /// <summary>
        /// The prefix is attached to the value with no space, e.g. "[CONTEXT 3]#0a0b" for a
        /// primitive value.
        /// </summary>
        private static string RenderTaggedValue(Asn1Tag tag, AsnReader reader)
        {
            var prefix =
                $"[{(tag.TagClass == TagClass.Application ? "APPLICATION" : tag.TagClass == TagClass.ContextSpecific ? "CONTEXT" : "PRIVATE")} {tag.TagValue}]";
            if ( !tag.IsConstructed )
                return prefix + ToHexString(reader.PeekContentBytes());

            // Content is captured before the reader advances so it can still be shown as hex. A
            // constructed value holding exactly one element is rendered recursively, e.g.
            // [APPLICATION 1] around UTF8String "ab" gives "[APPLICATION 1]ab". With more elements
            // the whole content appears as hex.
            var innerEncoded = reader.PeekContentBytes();
            var sequence = reader.ReadSequence(tag);
            var innerReader = new AsnReader(sequence.ReadEncodedValue(), AsnEncodingRules.BER);
            return prefix + (sequence.HasData ? ToHexString(innerEncoded) : RenderValue(innerReader));
        }

        /// <summary>
        /// Unlike ToHexString, this output covers the whole TLV, including tag, length and
        /// unused-bits byte, in upper case. BIT STRING 03 02 07 80 gives "#03020780". ReadBitString
        /// is called only to validate and advance.
        /// </summary>
        private static string ReadBitStringAsHex(AsnReader reader)
        {
            var encoded = reader.PeekEncodedValue();
            reader.ReadBitString(out _);
            return "#" + System.Convert.ToHexString(encoded.Span);
        }

        /// <summary>
        /// Arcs are base-128 with the high bit marking continuation. The last byte must end an arc,
        /// and an arc may not start with 0x80. Bytes 81 00 05 give 128 then 5, so "128.5".
        /// BigInteger keeps large arcs from overflowing.
        /// </summary>
        private static string ReadRelativeObjectIdentifier(ReadOnlySpan<byte> content)
        {
            if ( content.IsEmpty || (content[^1] & 0x80) != 0 )
                throw new AsnContentException("Malformed relative object identifier.");

            var oid = new StringBuilder();
            var current = BigInteger.Zero;
            var first = true;
            foreach ( var b in content )
            {
                if ( first && b == 0x80 )
                    throw new AsnContentException("Non-minimal relative object identifier arc.");

                current = (current << 7) | (BigInteger)(b & 0x7f);
                first = (b & 0x80) == 0;
                if ( !first )
                    continue;

                if ( oid.Length > 0 )
                    oid.Append('.');

                oid.Append(current.ToString(CultureInfo.InvariantCulture));
                current = BigInteger.Zero;
            }

            return oid.ToString();
        }

        /// <summary>
        /// ReadNull validates the encoding before the fixed text is returned.
        /// </summary>
        private static string ReadNullAsText(AsnReader reader)
        {
            reader.ReadNull();
            return "NULL";
        }

        /// <summary>
        /// Lower-case hex with a '#' marker. Bytes AB 01 give "#ab01".
        /// </summary>
        private static string ToHexString(ReadOnlyMemory<byte> value)
        {
            return "#" + System.Convert.ToHexString(value.Span).ToLowerInvariant();
        }

        /// <summary>
        /// Any extension listing the smart-card EKU gives SmartCardReader. Unlike
        /// HasClientAuthenticationPurpose, exceptions from reading an extension are not caught
        /// here.
        /// </summary>
        public static SecureCertificatePurpose GetPurpose(X509Certificate2 certificate)
        {
            foreach ( var extension in certificate.Extensions )
                if ( ((extension as X509EnhancedKeyUsageExtension)?.EnhancedKeyUsages ?? [ ])
                    .Cast<Oid>().Any(ek => ek.Value == ClientSmartCardOid) )
                    return SecureCertificatePurpose.SmartCardReader;

            return SecureCertificatePurpose.Certificate;
        }

        /// <summary>
        /// Returns the single-line formatted text of the first extension whose OID equals
        /// CertificateTemplateOid, or null when none matches. Exceptions from individual extensions
        /// are swallowed.
        /// </summary>
        public static string GetTemplate(X509Certificate2 certificate)
        {
            foreach ( var extension in certificate.Extensions )
                try
                {
                    if ( extension.Oid?.Value == CertificateTemplateOid )
                        return extension.Format(false);
                }
                catch ( Exception _ )
                {
                }

            return null;
        }

        public void StoreCertificate(string alias, byte[] certificate)
        {
            // Stores the certificate in the instance store under the alias.
            StoreCertificate(alias, new X509Certificate2(certificate));
        }

        public void StoreP12(string alias, byte[] p12)
        {
            // Exportable lets GetP12 export the certificate again later. PersistKeySet keeps the
            // private key after this object goes away.
            StoreCertificate(alias,
                new X509Certificate2(p12, "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet));
        }

        public string StoreAuthenticationP12(byte[] p12, string password)
        {
            // Loaded with PersistKeySet but not Exportable, so GetP12 may fail to export it later.
            var cert = new X509Certificate2(p12, password, X509KeyStorageFlags.PersistKeySet);
            if ( !IsValid(cert, out var errors) )
                throw new CryptographicException(errors);

            // Goes to the personal (My) store under the certificate's own friendly name, not the
            // instance store. The simple name is returned to the caller.
            StoreCertificate(StoreName.My.ToString(), cert.FriendlyName, cert);

            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }

        public void RemoveCertificate(string alias)
        {
            DeleteCert(alias);
        }

        public void Wipe()
        {
        }

        public void StoreCertificate(string alias, X509Certificate2 certificate)
        {
            StoreCertificate(_certificateStoreName, alias, certificate);
        }

        /// <summary>
        /// Always uses CurrentUser. An existing certificate under the alias is kept when hash codes
        /// match and removed otherwise, before the new one is added.
        /// </summary>
        private static void StoreCertificate(string storeName, string alias, X509Certificate2 certificate)
        {
            var store = new X509Store(storeName, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                var existingCert = FindCert(store.Certificates, alias);
                if ( existingCert != null )
                {
                    // No need to delete and save cert if already exists.
                    if ( existingCert.GetHashCode() == certificate.GetHashCode() )
                        return;
                    store.Remove(existingCert);
                }

                if ( System.OperatingSystem.IsWindows() )
                {
                    certificate.FriendlyName = alias;
                    // This search runs after any removal above, so it finds another store entry
                    // with the same thumbprint stored under a different alias. Existing "A" plus
                    // alias "B" gives "A|B", which FindCert can match by either part.
                    var sameCertStoreNames = store.Certificates.Cast<X509Certificate2>()
                        .FirstOrDefault(storeCert => storeCert.Thumbprint == certificate.Thumbprint);

                    //Win has some strange erroneous default behavior, where it does not respect the assigned friendly name as it should
                    //To combat this, we append all the other friendly names to the one we assign.
                    //This way, when Win gets it and uses the first one, it correctly selects the one we need to use
                    if ( sameCertStoreNames != null )
                        certificate.FriendlyName = sameCertStoreNames.FriendlyName + "|" + alias;
                }

                // On other platforms the friendly name is not set here, so the certificate keeps
                // whatever name it carried in.
                store.Add(certificate);
            }
            catch ( CryptographicException ex )
            {
                // Failures are only logged. The caller gets no exception or return value.
                Log.Error($"Failed to store '{alias}' p12 certificate in the store. Reason: {ex.Message}");
                return;
            }
            finally
            {
                // Runs on every path, including the early return when the certificate is
                // unchanged.
                store.Close();
            }
        }

        /// <summary>
        /// Opens the store read-only. The result is null when nothing matches the alias.
        /// </summary>
        private X509Certificate2 FetchCertificate(string alias, bool useLocalComputer = false)
        {
            var store = new X509Store(_certificateStoreName, useLocalComputer ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var resultCert = FindCert(store.Certificates, alias);
            store.Close();
            return resultCert;
        }

        /// <summary>
        /// Prefers the latest NotAfter, so with several matches the newest-expiring certificate
        /// wins. The alias must equal one '|'-separated part of the friendly name exactly, case
        /// included.
        /// </summary>
        private static X509Certificate2 FindCert(X509Certificate2Collection certificateCollection, string alias)
        {
            return certificateCollection
                .Cast<X509Certificate2>()
                .OrderByDescending(certificate => certificate.NotAfter)
                .FirstOrDefault(certificate => certificate.FriendlyName.Split("|").Contains(alias));
        }

        /// <summary>
        /// MaxAllowed opens the store with the highest access permitted. Only the single
        /// certificate FindCert picks is removed.
        /// </summary>
        private void DeleteCert(string alias)
        {
            var store = new X509Store(_certificateStoreName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.MaxAllowed);
            var cert = FindCert(store.Certificates, alias);
            if ( cert != null ) store.Remove(cert);
            store.Close();
        }

        public static byte[] ExtractDer(X509Certificate2 certificate)
        {
            // Gives the certificate alone in DER form, without a private key.
            return certificate.Export(X509ContentType.Cert);
        }

        /// <summary>
        /// requiresPin is always false here. Null is returned when the certificate has no RSA
        /// private key. Signing uses SHA-512 with PKCS#1 v1.5 padding, and the key is disposed
        /// afterwards.
        /// </summary>
        public static byte[] UnixSignDataSHA512RSA(X509Certificate2 certificate, byte[] data, out bool requiresPin)
        {
            using var key = certificate.GetRSAPrivateKey();
            requiresPin = false;
            return key == null ? null : key.SignData(data, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// A null path returns null after logging. Every load exception is logged according to its
        /// type and also yields null. The loaded key is Exportable.
        /// </summary>
        public static X509Certificate2 ReadCert(string path, string password)
        {
            if ( path == null )
            {
                Log.Error("ReadCert called with null certificate path, returning null.");
                return null;
            }

            try
            {
                return new X509Certificate2(path, password, X509KeyStorageFlags.Exportable);
            }
            catch ( Exception ex )
            {
                if ( ex is CryptographicException )
                    Log.Error($"Invalid certificate file '{path}' and message '{ex.Message}'");
                else if ( ex is FileNotFoundException )
                    Log.Error($"Couldn't find certificate file '{path}'");
                else
                    Log.Error($"Couldn't parse certificate file '{path}' unknown error '{ex.Message}'");
            }

            return null;
        }
    }
}
