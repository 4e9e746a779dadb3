/*
 * This JSON contract holds a certificate's metadata as strings. Validity dates are not parsed.
 * ToString logs version, serial, issuer, validity, subject and public key, but leaves out the
 * CertificatePem and Certificate bodies.
 */
using System.Text.Json.Serialization;
using System;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class CertificateContract
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("serial")]
    public string Serial { get; set; } = "";

    [JsonPropertyName("issuer")]
    public string Issuer { get; set; } = "";

    [JsonPropertyName("validFrom")]
    public string ValidFrom { get; set; } = "";

    [JsonPropertyName("validTo")]
    public string ValidTo { get; set; } = "";

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = "";

    [JsonPropertyName("subjectPublicKey")]
    public string SubjectPublicKey { get; set; } = "";

    /// <summary>
    /// CertificatePem has no initializer, so it stays null when absent, while Certificate defaults
    /// to "".
    /// </summary>
    [JsonPropertyName("certificatePem")]
    public string CertificatePem { get; set; }

    [JsonPropertyName("certificate")]
    public string Certificate { get; set; } = "";

    public override string ToString() =>
        $"Version: {Version}, Serial: {Serial}, Issuer: {Issuer}, ValidFrom: {ValidFrom}, ValidTo: {ValidTo}, Subject: {Subject}, SubjectPublicKey: {SubjectPublicKey}";
}
