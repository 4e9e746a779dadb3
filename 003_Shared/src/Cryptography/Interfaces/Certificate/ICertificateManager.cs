/*
 * Splits certificate handling into read, store and remove interfaces. ICertificateManager combines
 * all three and adds Wipe, so a consumer can depend on only the part it needs. Certificates and
 * PKCS#12 bundles are passed as raw bytes and keyed by alias.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interfaces.Certificate;

public interface ICertificateManager : IReadCertificate, IStoreCertificate, IRemoveCertificate
{
    void Wipe();
}

public interface IReadCertificate
{
    byte[] GetCertificate(string alias, bool useLocalComputer = false);
    byte[] GetP12(string alias);
    List<X509Certificate2> FindAuthenticationCertificates(bool useLocalComputer = false);
}

public interface IRemoveCertificate
{
    void RemoveCertificate(string alias);
}

public interface IStoreCertificate
{
    void StoreCertificate(string alias, byte[] certificate);
    void StoreP12(string alias, byte[] p12);
    /// <summary>
    /// Unlike StoreP12, this takes a password instead of an alias and returns a string.
    /// </summary>
    string StoreAuthenticationP12(byte[] p12, string password);
}
