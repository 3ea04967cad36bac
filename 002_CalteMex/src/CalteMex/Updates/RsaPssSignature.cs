using System.Numerics;
using System.Security.Cryptography;

namespace CalteMex.Updates;

/// <summary>
/// RSA-PSS (SHA-256, MGF1-SHA-256, salt as long as the hash, as .NET signs) verification. The
/// platform's RSA is asked first; where it has no PSS (Mono's RSACryptoServiceProvider refuses the
/// padding), the check is done here from the public key (RFC 8017, EMSA-PSS-VERIFY).
/// </summary>
internal static class RsaPssSignature
{
    public static bool Verify(RSA rsa, byte[] data, byte[] signature)
    {
        try
        {
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (CryptographicException)
        {
            return VerifyFromPublicKey(rsa.ExportParameters(false), data, signature);
        }
    }

    private static bool VerifyFromPublicKey(RSAParameters key, byte[] data, byte[] signature)
    {
        const int hashLength = 32;
        const int saltLength = hashLength;
        BigInteger n = ToUnsigned(key.Modulus!);
        BigInteger s = ToUnsigned(signature);
        if (signature.Length != key.Modulus!.Length || s >= n)
            return false;

        int modBits = key.Modulus.Length * 8;
        for (int top = key.Modulus[0]; top < 0x80 && modBits > 0; top <<= 1) modBits--;
        int emBits = modBits - 1;
        int emLength = (emBits + 7) / 8;

        byte[] m = BigInteger.ModPow(s, ToUnsigned(key.Exponent!), n).ToByteArray();
        Array.Reverse(m);
        // ToByteArray is little-endian and signed: strip the sign byte, then left-pad to emLength.
        int skip = 0;
        while (skip < m.Length - 1 && m[skip] == 0 && m.Length - skip > emLength) skip++;
        if (m.Length - skip > emLength)
            return false;
        byte[] em = new byte[emLength];
        Array.Copy(m, skip, em, emLength - (m.Length - skip), m.Length - skip);

        if (emLength < hashLength + saltLength + 2 || em[emLength - 1] != 0xBC)
            return false;

        int dbLength = emLength - hashLength - 1;
        byte[] h = new byte[hashLength];
        Array.Copy(em, dbLength, h, 0, hashLength);
        int zeroBits = 8 * emLength - emBits;
        byte topMask = (byte)(0xFF >> zeroBits);
        if ((em[0] & ~topMask) != 0)
            return false;

        byte[] db = Mgf1(h, dbLength);
        for (int i = 0; i < dbLength; i++)
            db[i] ^= em[i];
        db[0] &= topMask;

        int separator = dbLength - saltLength - 1;
        for (int i = 0; i < separator; i++)
            if (db[i] != 0)
                return false;
        if (db[separator] != 0x01)
            return false;

        using SHA256 sha = SHA256.Create();
        byte[] messageHash = sha.ComputeHash(data);
        byte[] mPrime = new byte[8 + hashLength + saltLength];
        Array.Copy(messageHash, 0, mPrime, 8, hashLength);
        Array.Copy(db, dbLength - saltLength, mPrime, 8 + hashLength, saltLength);
        byte[] expected = sha.ComputeHash(mPrime);
        return CryptographicOperations.FixedTimeEquals(expected, h);
    }

    private static byte[] Mgf1(byte[] seed, int length)
    {
        using SHA256 sha = SHA256.Create();
        byte[] mask = new byte[length];
        byte[] block = new byte[seed.Length + 4];
        Array.Copy(seed, block, seed.Length);
        for (int counter = 0, offset = 0; offset < length; counter++)
        {
            block[seed.Length] = (byte)(counter >> 24);
            block[seed.Length + 1] = (byte)(counter >> 16);
            block[seed.Length + 2] = (byte)(counter >> 8);
            block[seed.Length + 3] = (byte)counter;
            byte[] digest = sha.ComputeHash(block);
            int count = Math.Min(digest.Length, length - offset);
            Array.Copy(digest, 0, mask, offset, count);
            offset += count;
        }
        return mask;
    }

    private static BigInteger ToUnsigned(byte[] bigEndian)
    {
        byte[] little = new byte[bigEndian.Length + 1];
        for (int i = 0; i < bigEndian.Length; i++)
            little[i] = bigEndian[bigEndian.Length - 1 - i];
        return new BigInteger(little);
    }
}
