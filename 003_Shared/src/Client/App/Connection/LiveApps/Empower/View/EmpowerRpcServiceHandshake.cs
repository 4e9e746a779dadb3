/*
 * Runs a two-step key exchange over JSON-RPC so the client can deliver a symmetric key.
 * startKeyExchange takes the client's uncompressed P-256 point, creates a server key pair, derives
 * a SHA-256 wrapping key from the shared secret and returns the server's point in the same 65-byte
 * form. finalizeKeyExchange must follow it: it decrypts the client's AES-GCM payload with the
 * wrapping key and stores the plaintext, base64-encoded, as AppSettings.CryptoKey. On success it
 * clears the key state, so another start is needed before the next finalize. Failures reach the
 * caller as RemoteInvocationException.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using Shared.Client.App.Connection.LiveApps.Empower.View.Data;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

public class EmpowerRpcServiceHandshake
{
    private readonly StatusProvider _statusProvider;

    protected StatusProvider StatusProvider => _statusProvider;

    /// <summary>
    /// Shared between the two calls: set by startKeyExchange and cleared by a successful
    /// finalizeKeyExchange.
    /// </summary>
    private ECDiffieHellman? _ecdh;

    private byte[]? _dhWrappingKey;

    public EmpowerRpcServiceHandshake(StatusProvider statusProvider)
    {
        _statusProvider = statusProvider;
    }

    public string startKeyExchange(string publicKey)
    {
        // Must be 65 bytes starting with 0x04, followed by a 32-byte X and a 32-byte Y; the reply
        // below uses the same layout.
        byte[] client65 = Convert.FromBase64String(publicKey);
        if (client65.Length != 65 || client65[0] != 0x04)
        {
            Debug.Log.Error("Invalid client ECDH public key");
            throw new StreamJsonRpc.RemoteInvocationException("Invalid client ECDH public key", -10, (object?)null);
        }

        // Each call creates a new server key pair and replaces any pair from an earlier start.
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        using ECDiffieHellman peer = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = client65[1..33],
                Y = client65[33..65],
            },
        });

        // Hashes the raw shared secret with SHA-256, which gives the 32-byte AES key used in
        // finalizeKeyExchange.
        _dhWrappingKey = _ecdh.DeriveKeyFromHash(peer.PublicKey, HashAlgorithmName.SHA256);

        ECParameters serverParams = _ecdh.ExportParameters(false);

        /*
 The C# and Python APIs for ExportParameters(false) usually return raw coordinates without the leading 0x04 byte. 
 To strictly match the "SEC 1" uncompressed format, we must manually prepend the 0x04 tag and concatenate the 
 32-byte X and Y arrays together.
        */
        byte[]? serverSpki = new byte[65];
        serverSpki[0] = 0x04;

        var x = serverParams.Q.X;
        var y = serverParams.Q.Y;
        if (x != null) Buffer.BlockCopy(x, 0, serverSpki, 1, 32);
        if (y != null) Buffer.BlockCopy(y, 0, serverSpki, 33, 32);

        return Convert.ToBase64String(serverSpki);
    }

    public void finalizeKeyExchange(string encrypted)
    {
        if (_dhWrappingKey == null || _ecdh == null)
        {
            throw new StreamJsonRpc.RemoteInvocationException("DH not initiated", -10, (object?)null);
        }

        byte[]? payload = Convert.FromBase64String(encrypted);
        // The payload is laid out as a 12-byte nonce, then the ciphertext, then a 16-byte tag.
        // Anything shorter than 28 bytes cannot hold both. Exactly 28 bytes gives an empty key.
        if (payload.Length < 12 + 16)
        {
            throw new StreamJsonRpc.RemoteInvocationException("Invalid payload", -10, (object?)null);
        }

        byte[]? nonce = payload[..12];
        byte[]? rest = payload[12..];

        byte[]? tag = rest[^16..];
        byte[]? ct = rest[..^16];

        byte[]? pt = new byte[ct.Length];
        // A wrong key or tag mismatch throws CryptographicException, which is reported as "DH
        // finalize failed". In that case the wrapping key and key pair are kept, so finalize can
        // be called again.
        try
        {
            using AesGcm? aes = new AesGcm(_dhWrappingKey, AesGcm.TagByteSizes.MaxSize);
            aes.Decrypt(nonce, ct, tag, pt);
        }
        catch (CryptographicException)
        {
            throw new StreamJsonRpc.RemoteInvocationException("DH finalize failed", -10, (object?)null);
        }

        _statusProvider.AppSettings.CryptoKey = Convert.ToBase64String(pt);

        // Zeroes the wrapping key bytes before dropping the reference, so the key does not stay in
        // this array after use.
        Array.Clear(_dhWrappingKey, 0, _dhWrappingKey.Length);
        _dhWrappingKey = null;
        _ecdh.Dispose();
        _ecdh = null;
    }
}
