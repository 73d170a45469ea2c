using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution; 

/// <summary> 
///  Utility Class to decode the credit data of the licenses 
/// </summary>       
static class CharByteDecoder       
{
    /// <summary>        
    /// Conversion table        
    /// </summary>
    private static readonly Dictionary<char, byte> decodeTable = "0123456789ABCDEFGHIJKLMNOPQRSTUV"
        .Select((c, i) => new
        {
            Char = c,
            Value = (byte)i
        }).ToDictionary(k => k.Char, k => k.Value);
    /// <summary>        
    /// Decode a string representation to to byte array        
    /// </summary>        
    /// <param name="text">String to be decoded</param>        
    /// <returns></returns>        
    public static byte[] DecodeToBytes(string text)
    {
        if (text == null)
            return null;
        byte[] bytes = new byte[text.Length];
        for (int i = 0; i < bytes.Length; i += 2)
            bytes[i] = decodeChar(text[i]);
        return bytes;
    }
    /// <summary>        
    /// Decode a single character to byte       
    /// </summary>        
    /// <param name="c"></param>        
    /// <returns></returns>        
    private static byte decodeChar(char c)
    {
        byte decodedValue;
        if (decodeTable.TryGetValue(char.ToUpper(c), out decodedValue))
            return decodedValue;
        throw new ArgumentException($"Unable to decode input text '{c}', not a valid Base32 string", nameof(c));
    }
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{     /// <summary> Exception raised when trying to perform certain encryption algorithms that rely on a CSP 
/// Implementing FIPS 140 -1 on a platform that does not support it 
/// </summary>   
 public class SHA1EncryptionNotSupportedException : Exception    
 {        /// <summary>        
 /// Basic Constructor        
 /// Sets extended info to appropriate values        
 /// </summary>        
 public SHA1EncryptionNotSupportedException() { }        /// <summary>        
 /// Allows the programmer to specify the message         
 /// </summary>        
 /// <param name="message"></param>        
 public SHA1EncryptionNotSupportedException(string message) : base(message) { }        /// <summary>        
 /// Allows the programmer to construct a self describing exception        
 /// Including the original cause        
 /// </summary>        
 /// <param name="message"></param>        
 /// <param name="inner"></param>        
 public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner) { }    
 }
}
