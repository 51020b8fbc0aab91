// Stand-ins for AesGcm, HKDF and P-256 ECDiffieHellman, which net48 lacks or Mono leaves
// unimplemented. Each does the real work through BouncyCastle, with only the members Bellalia calls.
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

/// <summary>
/// Unlike .NET's AesGcm, this constructor checks neither the key size nor the tag size, so a bad
/// size fails only at the first Encrypt or Decrypt.
/// </summary>
internal sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
{
    private readonly byte[] key = (byte[])key.Clone();

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag,
        ReadOnlySpan<byte> associatedData = default)
    {
        byte[] output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default)
    {
        byte[] input = [.. ciphertext, .. tag];
        byte[] output;
        try { output = Run(false, nonce, input, associatedData); }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException error)
        {
            plaintext.Clear();
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", error);
        }
        output.CopyTo(plaintext);
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        GcmBlockCipher cipher = new(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce.ToArray(), associatedData.ToArray()));
        byte[] output = new byte[cipher.GetOutputSize(input.Length)];
        int written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, written);
        return output;
    }

    public void Dispose() => Array.Clear(key, 0, key.Length);
}

internal static class HKDF
{
    public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength, byte[] salt, byte[] info)
    {
        // Unlike .NET's HKDF, which also accepts SHA-1, SHA-384 and SHA-512, this stub throws for
        // anything but SHA-256.
        if (hashAlgorithmName != HashAlgorithmName.SHA256) throw new CryptographicException("Only SHA-256 is supported.");
        HkdfBytesGenerator generator = new(new Sha256Digest());
        generator.Init(new HkdfParameters(ikm, salt, info));
        byte[] output = new byte[outputLength];
        generator.GenerateBytes(output, 0, outputLength);
        return output;
    }
}

internal sealed class ECDiffieHellman : IDisposable
{
    private static readonly ECDomainParameters P256 = new(NistNamedCurves.GetByName("P-256"));
    private readonly ECPrivateKeyParameters? privateKey;

    private ECDiffieHellman(ECPublicKeyParameters publicKey, ECPrivateKeyParameters? privateKey) =>
        (PublicKey, this.privateKey) = (publicKey, privateKey);

    public ECPublicKeyParameters PublicKey { get; }

    /// <summary>
    /// Only P-256 is accepted, whereas .NET's ECDiffieHellman.Create also supports other named
    /// curves.
    /// </summary>
    public static ECDiffieHellman Create(ECCurve curve)
    {
        CheckCurve(curve);
        ECKeyPairGenerator generator = new();
        generator.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return new((ECPublicKeyParameters)pair.Public, (ECPrivateKeyParameters)pair.Private);
    }

    public static ECDiffieHellman Create(ECParameters parameters)
    {
        CheckCurve(parameters.Curve);
        try
        {
            var point = P256.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y));
            return new(new ECPublicKeyParameters(P256.ValidatePublicPoint(point), P256), null);
        }
        catch (ArgumentException error) { throw new CryptographicException("The public key is not on the curve.", error); }
    }

    /// <summary>
    /// includePrivateParameters is ignored, so the private value D is never exported, whereas .NET
    /// fills in D when the flag is true.
    /// </summary>
    public ECParameters ExportParameters(bool includePrivateParameters) => new()
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint
        {
            X = PublicKey.Q.Normalize().AffineXCoord.GetEncoded(),
            Y = PublicKey.Q.Normalize().AffineYCoord.GetEncoded(),
        },
    };

    public byte[] DeriveRawSecretAgreement(ECPublicKeyParameters otherPartyPublicKey)
    {
        ECDHBasicAgreement agreement = new();
        agreement.Init(privateKey ?? throw new CryptographicException("No private key."));
        return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, agreement.CalculateAgreement(otherPartyPublicKey));
    }

    private static void CheckCurve(ECCurve curve)
    {
        if (curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            throw new PlatformNotSupportedException("Only the P-256 curve is supported.");
    }

    public void Dispose() { }
}
