/*
 * Builds the DER public-key structure of an RSA key by hand. Modulus and exponent become INTEGERs
 * in a SEQUENCE, that SEQUENCE goes into a BIT STRING, and the BIT STRING follows the fixed
 * RsaEncryptionAlgorithm bytes inside an outer SEQUENCE.
 */
using System.Security.Cryptography;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>net48 has no RSA.ExportSubjectPublicKeyInfo: the DER SubjectPublicKeyInfo (RFC 5280) of an RSA public key.</summary>
internal static class RsaPublicKeyPolyfill
{
    private static readonly byte[] RsaEncryptionAlgorithm = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };

    public static byte[] ExportSubjectPublicKeyInfo(this RSA rsa)
    {
        var key = rsa.ExportParameters(false);
        var publicKey = Der(0x30, Integer(key.Modulus!).Concat(Integer(key.Exponent!)).ToArray());
        // The 0 byte opening the BIT STRING states that no bits are unused.
        return Der(0x30, RsaEncryptionAlgorithm.Concat(Der(0x03, new byte[] { 0 }.Concat(publicKey).ToArray())).ToArray());
    }

    private static byte[] Integer(byte[] value)
    {
        // Leading zeros are dropped, keeping one for an all-zero value. A 0x00 is prefixed when
        // the top bit is set, so the INTEGER stays positive.
        var unsigned = value.SkipWhile(b => b == 0).DefaultIfEmpty((byte)0).ToArray();
        return Der(0x02, unsigned[0] >= 0x80 ? new byte[] { 0 }.Concat(unsigned).ToArray() : unsigned);
    }

    private static byte[] Der(byte tag, byte[] content)
    {
        // Lengths under 128 take one byte. Longer ones take 0x80 ORed with the count of length
        // bytes, then those bytes: for example, 270 becomes 82 01 0E.
        var length = content.Length < 0x80
            ? new[] { (byte)content.Length }
            : BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray() is var bytes
                ? new[] { (byte)(0x80 | bytes.Length) }.Concat(bytes).ToArray() : Array.Empty<byte>();
        return new[] { tag }.Concat(length).Concat(content).ToArray();
    }
}
