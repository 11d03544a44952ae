/*
 * Decrypts RSA-OAEP ciphertext with SHA-256 as both hash and mask function, doing the private-key
 * exponentiation itself with BigInteger. DecryptOaepSha256 rebuilds the fixed-length encoded
 * block, uses Mask to unmask first the seed and then the data block, checks the block's layout,
 * and returns what follows the separator.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Mono's RSA (RSACryptoServiceProvider) refuses RSAEncryptionPadding.OaepSHA256: RSA-OAEP decryption with
/// SHA-256 and MGF1-SHA-256 (RFC 8017 §7.1.2) over the raw private-key operation.</summary>
internal static class RsaOaepPolyfill
{
    /// <summary>
    /// SHA-256 output size, used as the seed length and as the width of each mask chunk.
    /// </summary>
    private const int HashLength = 32;

    public static byte[] DecryptOaepSha256(this RSA rsa, byte[] data)
    {
        var key = rsa.ExportParameters(true);
        var length = key.Modulus!.Length;
        if (data.Length != length) throw new CryptographicException("O criptograma não corresponde ao tamanho da chave.");
        var raw = BigInteger.ModPow(Number(data), Number(key.D!), Number(key.Modulus)).ToByteArray();
        // ToByteArray is little-endian and may carry an extra sign byte or lack leading zeros, so
        // it is cut or zero-padded to modulus length and then reversed. For example, a 255-byte
        // result under a 256-byte modulus gains a leading 0x00.
        var encoded = raw.Take(length).Concat(new byte[Math.Max(0, length - raw.Length)]).Reverse().ToArray();
        var maskedSeed = encoded.Skip(1).Take(HashLength).ToArray();
        var maskedBlock = encoded.Skip(1 + HashLength).ToArray();
        var seed = Xor(maskedSeed, Mask(maskedBlock, HashLength));
        var block = Xor(maskedBlock, Mask(seed, maskedBlock.Length));
        using var sha = SHA256.Create();
        var separator = Array.IndexOf(block, (byte)1, HashLength);
        // Fails if the first byte is not zero, the first 32 bytes differ from the hash of an empty
        // label, no 0x01 follows them, or a non-zero byte sits before that 0x01.
        if (encoded[0] != 0 || !block.Take(HashLength).SequenceEqual(sha.ComputeHash(Array.Empty<byte>()))
            || separator < 0 || block.Skip(HashLength).Take(separator - HashLength).Any(b => b != 0))
            throw new CryptographicException("Erro ao decifrar (RSA-OAEP-256).");
        return block.Skip(separator + 1).ToArray();
    }

    /// <summary>
    /// The trailing zero added after reversing keeps a top byte of 0x80 or more from being read as
    /// a negative number.
    /// </summary>
    private static BigInteger Number(byte[] bigEndian) => new(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());

    private static byte[] Xor(byte[] left, byte[] right) => left.Select((b, i) => (byte)(b ^ right[i])).ToArray();

    private static byte[] Mask(byte[] seed, int length)
    {
        using var sha = SHA256.Create();
        // Each 32-byte hash uses a big-endian 4-byte counter. For example, 223 bytes need 7 hashes
        // (224 bytes), trimmed to 223.
        return Enumerable.Range(0, (length + HashLength - 1) / HashLength)
            .SelectMany(counter => sha.ComputeHash(seed.Concat(new[] { (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter }).ToArray()))
            .Take(length).ToArray();
    }
}
