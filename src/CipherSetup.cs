/*
 * Turns fixed strings and Base64 text into byte arrays and hands them to CipherEngine and
 * XmlAesCrypto. Both methods must run before CipherEngine is used.
 */
using System;
using System.Linq;

internal static class CipherSetup
{
    internal static void InitializeKey()
    {
        var key = "REPLACE_WITH_24_CHAR_KEY";
        // The cast keeps one byte per character.
        CipherEngine.SetKey(key.Select(c => (byte)c).ToArray());
        XmlAesCrypto.SetEncryptionKey(Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="));
    }

    internal static void InitializeIv()
    {
        var iv = "IV_VALUE";
        CipherEngine.SetIv(iv.Select(c => (byte)c).ToArray());
        XmlAesCrypto.SetEncryptionIv(Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA=="));
    }
}
