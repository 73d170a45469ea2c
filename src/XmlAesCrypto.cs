/*
 * Encrypts and decrypts XML elements with AES, using one process-wide key and IV held in static
 * delegates. SetEncryptionKey and SetEncryptionIv must both run first; otherwise EncryptXml and
 * DecryptXml throw InvalidOperationException. Every call reuses the same key and IV, so data is
 * readable only with the values it was written with.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlAesCrypto {
    private static Func<byte[]>? _getKey;

    private static Func<byte[]>? _getIv;

    internal static void SetEncryptionKey(byte[] key) {
        _getKey = () => key;
    }

    internal static void SetEncryptionIv(byte[] iv) {
        _getIv  = () => iv;
    }


    public static byte[] EncryptXml(XElement xml) {
        if (_getKey == null || _getIv == null) {
            throw new InvalidOperationException("No key and iv provided, cannot encrypt.");
        }

        using var aes        = Aes.Create();
        // Aes.Create defaults to CBC with PKCS7 padding; the key must be 16, 24 or 32 bytes and
        // the IV 16 bytes, or creating the transform throws.
        using var encryptor  = aes.CreateEncryptor(_getKey(), _getIv());
        using var ms         = new MemoryStream();
        using var cs         = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
        xml.Save(cs);
        // Writes the padded final block; without it the last bytes of the XML would be missing
        // from ms.
        cs.FlushFinalBlock();
        return ms.ToArray();
    }

    public static XElement DecryptXml(byte[] encrypted) {
        if (_getKey == null || _getIv == null) {
            throw new InvalidOperationException("No key and iv provided, cannot decrypt.");
        }

        using var aes       = Aes.Create();
        using var decryptor = aes.CreateDecryptor(_getKey(), _getIv());
        using var ms        = new MemoryStream();
        using var cs        = new CryptoStream(ms, decryptor, CryptoStreamMode.Write);
        // Decrypts by pushing the ciphertext through a write-mode stream into ms. A wrong key or
        // damaged data usually throws at FlushFinalBlock because the padding does not check out.
        cs.Write(encrypted);
        cs.FlushFinalBlock();
        // Rewinds so XElement.Load reads the plaintext from the start.
        ms.Position = 0;
        return XElement.Load(ms);
    }
}
