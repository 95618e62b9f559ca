// Stand-in for Windows DPAPI (ProtectedData), compiled only into the tests on Linux: seals with AES-GCM under a key
// derived from the user name and the entropy, so a wrong entropy or altered bytes throw CryptographicException.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(optionalEntropy), TagSize);
        aes.Encrypt(sealedData.AsSpan(0, NonceSize), userData, sealedData.AsSpan(NonceSize + TagSize),
            sealedData.AsSpan(NonceSize, TagSize));
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is too short to be sealed.");
        var data = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), data);
        return data;
    }

    private static byte[] Key(byte[] entropy) =>
        HMACSHA256.HashData(Text.Encoding.UTF8.GetBytes(Environment.UserName), entropy);
}
