/*
 * Encrypts and decrypts strings with TripleDES, using a key and IV that SetKey and SetIv must
 * store first, or ValidateKeys throws. Encrypt turns UTF-8 text into Base64 ciphertext, and
 * Decrypt reverses that path.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class CipherEngine
{
    private static Func<byte[]>? _key;
    private static Func<byte[]>? _iv;

    internal static void SetKey(byte[] key)
    {
        // The lambda captures the caller's array reference, so later edits to that array change
        // later results.
        _key = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _iv = () => iv;
    }

    internal static string Encrypt(string plainText)
    {
        ValidateKeys();

        using var des = TripleDES.Create();
        using var transform = des.CreateEncryptor(_key!(), _iv!());
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        // One final call encrypts the whole input, including padding.
        var cipherBytes = transform.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        return Convert.ToBase64String(cipherBytes);
    }

    internal static string Decrypt(string cipherText)
    {
        ValidateKeys();

        using var des = TripleDES.Create();
        using var transform = des.CreateDecryptor(_key!(), _iv!());
        // Malformed Base64 throws a FormatException here.
        var cipherBytes = Convert.FromBase64String(cipherText);
        // A wrong key, a wrong IV or corrupted ciphertext usually fails here on invalid padding.
        var plainBytes = transform.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);

        return Encoding.UTF8.GetString(plainBytes);
    }

    private static void ValidateKeys()
    {
        if (_key == null || _iv == null)
            throw new InvalidOperationException("Encryption key or IV not set.");
    }
}
