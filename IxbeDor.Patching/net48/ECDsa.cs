// net48 only: an adapter, not the system type. Mono has no ECDSA (ECDsa.Create() throws
// NotImplementedException) and .NET Framework 4.8 lacks ImportFromPem and DSASignatureFormat, so
// this class hands on to BouncyCastle. Inside IxbeDor.Patching it takes the place of
// System.Security.Cryptography.ECDsa, so ManifestSecurity's lines stay as written; on net10.0 the
// system's ECDsa runs.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace IxbeDor.Patching;

internal enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
    Rfc3279DerSequence
}

internal sealed class ECDsa : IDisposable
{
    private ECKeyParameters? _key;

    public static ECDsa Create() => new();

    public int KeySize => _key?.Parameters.Curve.FieldSize ?? 0;

    /// <summary>
    /// Takes a PUBLIC KEY, a PKCS#8 PRIVATE KEY or an EC PRIVATE KEY.
    /// </summary>
    public void ImportFromPem(string pem)
    {
        using var reader = new StringReader(pem);
        _key = new PemReader(reader).ReadObject() switch
        {
            AsymmetricCipherKeyPair pair => (ECKeyParameters)pair.Private,
            ECKeyParameters key => key,
            _ => throw new CryptographicException("Ключ ECDSA в формате PEM не распознан.")
        };
    }

    public bool VerifyData(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
    {
        var signer = CreateSigner(forSigning: false, data, hashAlgorithm, signatureFormat);
        return signer.VerifySignature(signature.ToArray());
    }

    public byte[] SignData(ReadOnlySpan<byte> data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat) =>
        CreateSigner(forSigning: true, data, hashAlgorithm, signatureFormat).GenerateSignature();

    /// <summary>
    /// Only SHA-256 with DER signatures, the one form that ManifestSecurity uses.
    /// </summary>
    private ISigner CreateSigner(bool forSigning, ReadOnlySpan<byte> data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256 || signatureFormat != DSASignatureFormat.Rfc3279DerSequence)
            throw new CryptographicException("Поддерживается только ECDSA с SHA-256 и подписью DER.");
        var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
        signer.Init(forSigning, _key ?? throw new CryptographicException("Ключ ECDSA не загружен."));
        var bytes = data.ToArray();
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return signer;
    }

    public void Dispose() => _key = null;
}
