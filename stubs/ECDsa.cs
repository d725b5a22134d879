// Stand-in for System.Security.Cryptography.ECDsa, which Mono does not implement (ECDsa.Create()
// throws there). Compiled into the tray agent's net48 build only, in UpdateEngine's namespace so that
// its ECDsa resolves here; it holds just the members UpdateEngine calls, and BouncyCastle verifies.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace TorvoTia.Update;

internal sealed class ECDsa : IDisposable
{
    private ECPublicKeyParameters? _key;

    public static ECDsa Create() => new();

    /// <summary>Bit size of the imported key's curve, 256 for P-256.</summary>
    public int KeySize => _key?.Parameters.Curve.FieldSize ?? 0;

    /// <summary>Imports a "PUBLIC KEY" (SubjectPublicKeyInfo) PEM holding an EC key.</summary>
    public void ImportFromPem(string pem)
    {
        using var reader = new StringReader(pem);
        _key = new Org.BouncyCastle.OpenSsl.PemReader(reader).ReadObject() as ECPublicKeyParameters ?? throw new CryptographicException("PEM holds no EC public key");
    }

    /// <summary>Verifies an r||s signature, as .NET's SignData makes it, over the SHA-256 of the data.</summary>
    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
    {
        if (_key is null) throw new CryptographicException("No key imported");
        if (hashAlgorithm != HashAlgorithmName.SHA256) throw new CryptographicException("Only SHA-256 is supported");
        var signer = new DsaDigestSigner(new ECDsaSigner(), new Sha256Digest(), PlainDsaEncoding.Instance);
        signer.Init(false, _key);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }

    public void Dispose() => _key = null;
}
