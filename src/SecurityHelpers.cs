#define TRACE

#region Using Directives

using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

#endregion

/// <summary>
/// Static helpers used by license handling: checksums, hex and base32
/// conversions, RSA key import / export to XML, RSA signing and
/// symmetric encryption of keys, strings and license property lists.
/// </summary>
internal static class SecurityHelpers
{
    static bool _traceFileErrors;
    static bool _skipDefaultProvider;

    #region Properties

    /// <summary>
    /// When set, errors while deleting files are written to the trace
    /// instead of being rethrown.
    /// </summary>
    public static bool TraceFileErrors
    {
        get
        {
            return SecurityHelpers._traceFileErrors;
        }
        set
        {
            SecurityHelpers._traceFileErrors = value;
        }
    }

    /// <summary>
    /// When set, the default RSA provider is not tried and the
    /// machine key store provider is used instead.
    /// </summary>
    public static bool SkipDefaultProvider
    {
        get
        {
            return SecurityHelpers._skipDefaultProvider;
        }
        set
        {
            SecurityHelpers._skipDefaultProvider = value;
        }
    }

    #endregion

    #region Checksums and character filtering

    /// <summary>
    /// Generates a short, non-negative checksum for a string input.
    /// </summary>
    /// <param name="input">Input string to use with checksum</param>
    /// <returns>[String] Calculated checksum as a string</returns>
    public static string HashBucket(string input)
    {
        int checksum;
        if (input == null)
        {
            checksum = 0;
        }
        else
        {
            checksum = ComputeStringChecksum(input);
        }

        checksum = Math.Abs(checksum % IntConstants.ywt(25));
        return checksum.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the input without any of the characters contained in
    /// <paramref name="charsToRemove"/>.
    /// </summary>
    /// <param name="input">Input String</param>
    /// <param name="charsToRemove">Characters to remove from the input</param>
    /// <returns>Filtered string, or null when the input is null</returns>
    public static string RemoveChars(string input, string charsToRemove)
    {
        if (input == null)
        {
            return null;
        }
        StringBuilder finalOutput = new StringBuilder();
        string output = input;
        int count = 0;
        
        while (count < output.Length)
        {
            char character = output[count];
            if (charsToRemove.IndexOf(character, 0) < 0)
            {
                finalOutput.Append(character);
            }
            count++;
        }
        return finalOutput.ToString();
    }


    #endregion

    #region Byte Array & Hex String conversions

    public static byte[] ReadBase64Element(XmlReader reader)
    {
        string elementString = reader.ReadElementString();

        return Convert.FromBase64String(RemoveChars(elementString, StringTable.ywn(35959)));
    }

    public static byte[] ReadNamedBase64Element(XmlReader reader, string elementName)
    {
        string elementString = reader.ReadElementString(elementName);

        return Convert.FromBase64String(RemoveChars(elementString, StringTable.ywn(35980)));
    }


    public static void WriteBase64Element(XmlWriter writer, string elementName, byte[] binaryData)
    {
        writer.WriteElementString(elementName, Convert.ToBase64String(binaryData));
    }

    /// <summary>
    /// Export RSA keys to XML.
    /// </summary>
    /// <param name="rsaCsp">RSA Crypto Service Provider</param>
    /// <param name="xmlWriter">Xml Writer</param>
    /// <param name="outPutElementName">Name of Element</param>
    /// <param name="includePrivateParameters">Include Private Parameters</param>
    public static void WriteRsaXmlKey(RSACryptoServiceProvider rsaCsp, XmlWriter xmlWriter, string outPutElementName, bool includePrivateParameters)
    {
        RSAParameters rsaParameters = rsaCsp.ExportParameters(includePrivateParameters);

        xmlWriter.WriteStartElement(outPutElementName);

        WriteBase64Element(xmlWriter, "Modulus", rsaParameters.Modulus);

        WriteBase64Element(xmlWriter, "Exponent", rsaParameters.Exponent);

        if (includePrivateParameters == true)
        {
            WriteBase64Element(xmlWriter, "P", rsaParameters.P);
            WriteBase64Element(xmlWriter, "Q", rsaParameters.Q);
            WriteBase64Element(xmlWriter, "DP", rsaParameters.DP);
            WriteBase64Element(xmlWriter, "DQ", rsaParameters.DQ);
            WriteBase64Element(xmlWriter, "InverseQ", rsaParameters.InverseQ);
            WriteBase64Element(xmlWriter, "D", rsaParameters.D);
        }
        xmlWriter.WriteEndElement();
    }

    // RSA import from XML
    public static void ReadRsaXmlKey(RSACryptoServiceProvider rsaCsp, XmlReader xmlReader, String elementName)
    {
        RSAParameters rsaParameters = new RSAParameters();

        // Read main element  
        xmlReader.ReadStartElement(elementName);

        while (xmlReader.IsStartElement())
        {
            string name = xmlReader.Name;
            switch (name)
            {
                case "Modulus":
                    rsaParameters.Modulus = ReadBase64Element(xmlReader);
                    break;
                case "Exponent":
                    rsaParameters.Exponent = ReadBase64Element(xmlReader);
                    break;
                case "P":
                    rsaParameters.P = ReadBase64Element(xmlReader);
                    break;
                case "Q":
                    rsaParameters.Q = ReadBase64Element(xmlReader);
                    break;
                case "DP":
                    rsaParameters.DP = ReadBase64Element(xmlReader);
                    break;
                case "DQ":
                    rsaParameters.DQ = ReadBase64Element(xmlReader);
                    break;
                case "InverseQ":
                    rsaParameters.InverseQ = ReadBase64Element(xmlReader);
                    break;
                case "D":
                    rsaParameters.D = ReadBase64Element(xmlReader);
                    break;
                default:
                    throw new InvalidOperationException(string.Format(StringTable.ywn(36039), xmlReader.Name));
            }
        }
        xmlReader.ReadEndElement();
        rsaCsp.ImportParameters(rsaParameters);
    }

    public static string ToHexString(byte[] byteArray)
    {
        StringBuilder sb = new StringBuilder();

        // Convert from byte array to Hex digits
        for (int count = 0;
             count < byteArray.Length;
             count = count + 1)
        {
            if (count > 0)
            {
                if (count % 2 == 0)
                {
                    sb.Append(StringTable.ywn(36075));
                }
            }
            sb.Append(byteArray[count].ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    public static byte[] FromHexString(string hexString)
    {
        // Remove separators from the string first
        string hashed = RemoveChars(hexString, StringTable.ywn(36064));
        // If hex string length is odd, or
        // if hex string is null,
        // Throw FormatException
        if ((hashed == null) || (hashed.Length % 2 != 0))
        {
            throw new FormatException(StringTable.ywn(36094));
        }

        // Define output byte array size
        byte[] output = new byte[PassThrough(hashed.Length / 2)];

        // Pick out hex string in pairs of two from the
        // input string
        for (int x = 0, i = 0; x < hashed.Length; x += 2, i += 1)
        {
            string hex = hashed.Substring(x, 2);

            // Convert the hex string back to byte
            output[i] = byte.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        return output;
    }

    public static string ToBase32String(byte[] byteArray)
    {
        StringBuilder numberSet = new StringBuilder();
        int bitPosition = 5;
        int index = 0;

        while (index < byteArray.Length)
        {
            byte digit;

            if (bitPosition > 8)
            {
                // Take the remaining bits of the current byte and
                // the leading bits of the next one
                digit = (byte)(byteArray[index++] >> (bitPosition - 5));
                if (index != byteArray.Length)
                {
                    digit = (byte)(((byte)(byteArray[index] << (16 - bitPosition)) >> 3) | digit);
                }
                bitPosition -= 3;
            }
            else if (bitPosition == 8)
            {
                digit = (byte)(byteArray[index++] >> 3);
                bitPosition -= 3;
            }
            else
            {
                digit = (byte)((byte)(byteArray[index] << (8 - bitPosition)) >> 3);
                bitPosition += 5;
            }

            numberSet.Append(StringTable.ywn(36097)[digit]);

            // Insert a group separator at regular intervals
            int length = numberSet.Length + 1;
            if (length > 0 && length % 5 == 0)
            {
                numberSet.Append((char)IntConstants.ywt(33));
            }
        }

        // Drop a trailing separator
        if (numberSet.Length > 0 && numberSet[numberSet.Length - 1] == IntConstants.ywt(33))
        {
            numberSet.Remove(numberSet.Length - 1, 1);
        }
        return numberSet.ToString();
    }

    public static byte[] FromBase32String(string byteString)
    {
        string alphabet = StringTable.ywn(36152);
        byte[] returnArray;

        // Remove any separator characters
        byteString = RemoveChars(byteString, StringTable.ywn(36130));
        byteString = byteString.ToUpper();

        // Setup a return array size based on 
        // the filtered input
        returnArray = new byte[byteString.Length * 5 / 8];

        if (byteString.Length < 3)
        {
            returnArray[0] = (byte)(alphabet.IndexOf(byteString[0]) | alphabet.IndexOf(byteString[1]) << 5);
            return returnArray;
        }

        int buffer = alphabet.IndexOf(byteString[0]) | alphabet.IndexOf(byteString[1]) << 5;
        int bitsInBuffer = 10;
        int charIndex = 2;

        for (int i = 0; i < returnArray.Length; i++)
        {
            returnArray[i] = (byte)buffer;
            buffer = buffer >> 8;
            bitsInBuffer -= 8;

            // Refill the buffer with 5 bits per character
            for (; bitsInBuffer < 8 && charIndex < byteString.Length; bitsInBuffer += 5)
            {
                buffer = buffer | alphabet.IndexOf(byteString[charIndex++]) << bitsInBuffer;
            }
        }
        return returnArray;
    }

    /// <summary>
    /// Returns string result of byte array.  
    /// </summary>
    /// <param name="byteArray">Provided byte array</param>
    /// <param name="stringType">Type of string used to return on</param>
    /// <returns></returns>
    public static string EncodeBytes(byte[] byteArray, CryptoSettings stringType)
    {
        if (stringType == CryptoSettings.Base32)
        {
            return ToBase32String(byteArray);
        }
        else
        {
            return ToHexString(byteArray);
        }
    }

    /// <summary>
    /// Returns byte result of a string.  
    /// </summary>
    /// <param name="baseString">Provided String</param>
    /// <param name="stringType">Type of string used to return on</param>
    /// <returns></returns>

    public static byte[] DecodeBytes(string baseString, CryptoSettings stringType)
    {
        if (stringType == CryptoSettings.Base32)
        {
            return FromBase32String(baseString);
        }
        else
        {
            return FromHexString(baseString);
        }
    }

    #endregion

    #region RSA Helper Methods

    ///<summary> 
    /// Returns a RSA Cryptographic Service Provider object
    /// </summary>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider rsaCSP = null;
        if (SecurityHelpers._skipDefaultProvider == false)
        {
            try
            {
                rsaCSP = new RSACryptoServiceProvider(IntConstants.ywt(34));
            }
            catch { }
        }

        if (rsaCSP == null)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) == false)
            {
                throw new InvalidOperationException(StringTable.ywn(36185));
            }
            CspParameters cspParams = new CspParameters();
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            rsaCSP = new RSACryptoServiceProvider(IntConstants.ywt(34), cspParams);
        }

        // Return RSA Crypto Service Provider
        return rsaCSP;
    }

    /// <summary>
    /// Returns a RSA signature
    /// </summary>
    /// <param name="rsaCSP">RSA Crypto Service Provider</param>
    /// <param name="data">Data to be signed</param>
    /// <returns></returns>
    public static byte[] SignData(RSACryptoServiceProvider rsaCSP, byte[] data)
    {
        SHA1 sha = SHA1.Create();
        byte[] hash = sha.ComputeHash(data);

        return rsaCSP.SignHash(hash, null);
    }

    /// <summary>
    /// Verifies a RSA signature
    /// </summary>
    /// <param name="rsaCSP">RSA Crypto Service Provider</param>
    /// <param name="originalData">Original (signed) data to verify</param>
    /// <param name="signedData">SignatureData to be verified</param>
    /// <returns></returns>
    public static bool VerifySignature(RSACryptoServiceProvider rsaCSP, byte[] originalData, byte[] signedData)
    {
        SHA1 sha = SHA1.Create();
        byte[] hash = sha.ComputeHash(originalData);

        return rsaCSP.VerifyHash(hash, null, signedData);
    }

    #endregion

    #region Symmetric Cryptography Handling Code

    // Encrypts the symmetric key and IV with RSA
    public static string ExportEncryptedKey(RSACryptoServiceProvider rsaCSP, SymmetricAlgorithm symmetricAlgorithm)
    {
        MemoryStream memoryStream = new MemoryStream();

        // Encrypt key and IV with RSA protocol
        byte[] EncryptedSymmetricKey = rsaCSP.Encrypt(symmetricAlgorithm.Key, false);
        byte[] EncryptedSymmetricIV = rsaCSP.Encrypt(symmetricAlgorithm.IV, false);

        memoryStream.Write(BitConverter.GetBytes(EncryptedSymmetricKey.Length), 0, 4);
        memoryStream.Write(EncryptedSymmetricKey, 0, EncryptedSymmetricKey.Length);
        memoryStream.Write(BitConverter.GetBytes(EncryptedSymmetricIV.Length), 0, 4);
        memoryStream.Write(EncryptedSymmetricIV, 0, EncryptedSymmetricIV.Length);
        memoryStream.Flush();

        return Convert.ToBase64String(memoryStream.ToArray());
    }

    public static void ImportEncryptedKey(RSACryptoServiceProvider rsaCSP, SymmetricAlgorithm symmetricAlgorithm, string encryptedSymmetric)
    {
        int encryptedSymmetricKeyLength, encryptedSymmetricIVLength;
        byte[] encryptedSymmetricKey, encryptedSymmetricIV;

        byte[] symmetricIntLength = new byte[4];

        MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(encryptedSymmetric));

        memoryStream.Read(symmetricIntLength, 0, 4);
        encryptedSymmetricKeyLength = BitConverter.ToInt32(symmetricIntLength, 0);
        encryptedSymmetricKey = new byte[encryptedSymmetricKeyLength];
        memoryStream.Read(encryptedSymmetricKey, 0, encryptedSymmetricKeyLength);

        memoryStream.Read(symmetricIntLength, 0, 4);
        encryptedSymmetricIVLength = BitConverter.ToInt32(symmetricIntLength, 0);
        encryptedSymmetricIV = new byte[encryptedSymmetricIVLength];
        memoryStream.Read(encryptedSymmetricIV, 0, encryptedSymmetricIV.Length);

        symmetricAlgorithm.Key = rsaCSP.Decrypt(encryptedSymmetricKey, false);
        symmetricAlgorithm.IV = rsaCSP.Decrypt(encryptedSymmetricIV, false);
    }

    // Creates an encrypted Xml list of key value pairs (Hash Table)
    public static byte[] SerializeEncrypted(SymmetricAlgorithm symmetricAlgorithm, Hashtable customizedXmlKeyValueList)
    {
        MemoryStream memoryStream = new MemoryStream();
        CryptoStream cryptoStream = new CryptoStream(memoryStream, symmetricAlgorithm.CreateEncryptor(), CryptoStreamMode.Write);
        XmlTextWriter xmlTextWriter = new XmlTextWriter(cryptoStream, System.Text.Encoding.UTF8);

        xmlTextWriter.WriteStartElement("LicenseProperties");

        foreach (DictionaryEntry myDE in customizedXmlKeyValueList)
        {
            xmlTextWriter.WriteElementString(myDE.Key.ToString(), myDE.Value.ToString());
        }

        xmlTextWriter.WriteEndElement();

        // Close
        xmlTextWriter.Close();
        cryptoStream.Close();
        memoryStream.Flush();

        return memoryStream.ToArray();
    }

    /// <summary>
    /// Decrypts an Xml list of key value pairs
    /// </summary>
    /// <param name="symmetricAlgorithm">Symmetric Algorithm</param>
    /// <param name="inputBlock">Block for Input (Data)</param>
    /// <returns>Decrypted key value pairs</returns>
    public static Hashtable DeserializeEncrypted(SymmetricAlgorithm symmetricAlgorithm, byte[] inputBlock)
    {
        Hashtable returnValue = new Hashtable();
        using (MemoryStream memoryStream = new MemoryStream(inputBlock))
        {
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, symmetricAlgorithm.CreateDecryptor(), CryptoStreamMode.Read))
            {
                using (XmlTextReader xmlTextReader = new XmlTextReader(cryptoStream, XmlNodeType.Element, null))
                {
                    xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
                    xmlTextReader.ReadStartElement("LicenseProperties");
                    while (xmlTextReader.IsStartElement())
                    {
                        returnValue[xmlTextReader.Name] = xmlTextReader.ReadElementString();
                    }
                    xmlTextReader.ReadEndElement();
                }
            }
        }
        return returnValue;
    }

    // Encrypts clear text with the symmetric algorithm
    public static byte[] EncryptString(SymmetricAlgorithm symmetricAlgorithm, string cleartext)
    {
        // Convert clear string to byte array first, then encrypt
        byte[] cleartextAsByteArray = Encoding.UTF8.GetBytes(cleartext);

        return symmetricAlgorithm.CreateEncryptor().TransformFinalBlock(cleartextAsByteArray, 0, cleartextAsByteArray.Length);
    }

    // Decrypts data with the symmetric algorithm into a string
    public static string DecryptString(SymmetricAlgorithm symmetricAlgorithm, byte[] encryptedSymmetricInput)
    {
        byte[] outputStream = symmetricAlgorithm.CreateDecryptor().TransformFinalBlock(encryptedSymmetricInput, 0, encryptedSymmetricInput.Length);
        return Encoding.UTF8.GetString(outputStream);
    }
    #endregion

    #region Miscellaneous helpers

    // Looks up the license entry for a type in the assembly's embedded license resource
    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string FindResourceValue(Assembly assembly, Type type)
    {
        string fullName, resourceName;
        Stream stream;
        string returnValue = null;

        // Get assembly name and resource name
        fullName = assembly.GetName().Name;
        resourceName = fullName + ".Resources.LicenseFiles";

        // Read the resource into a stream where we can work with it
        stream = assembly.GetManifestResourceStream(resourceName);

        // If the resource was not found, try the alternative name
        if (stream == null)
        {
            resourceName = fullName + ".Resources.LicenseFiles.dll";
            stream = assembly.GetManifestResourceStream(resourceName);
        }

        // Only proceed, when we could actually obtain a resource stream
        if (stream != null)
        {
            IFormatter formatter = new BinaryFormatter();

            object[] deserializedObjectArray = formatter.Deserialize(stream) as object[];

            if (deserializedObjectArray != null)
            {
                Hashtable licenseTable = deserializedObjectArray[1] as Hashtable;

                if (licenseTable != null)
                {
                    foreach (DictionaryEntry entry in licenseTable)
                    {
                        if (entry.Key is string fullNameEntry)
                        {
                            fullNameEntry = fullNameEntry.Trim();

                            if (fullNameEntry.IndexOf(type.FullName) == 0)
                            {
                                returnValue = entry.Value as string;
                                break;
                            }
                        }
                    }
                }

            }
            stream.Close();
        }
        return returnValue;
    }

    // Deletes a file; errors are either rethrown or traced
    internal static void DeleteFileSafely(string fileName)
    {
        try
        {
            if (File.Exists(fileName) != false)
            {
                File.Delete(fileName);
            }
        }
        catch (Exception e)
        {
            if (SecurityHelpers._traceFileErrors == false)
            {
                throw;
            }
            string dumpString = string.Format(LicenseMessages.FallbackMessage, e.Message, fileName);
            WriteTrace(LicenseMessages.EmptyLabel, dumpString);
        }
    }

    // Writes a message to the trace when not running interactively
    internal static void WriteTrace(string cause, string description)
    {
        if (Environment.UserInteractive == false)
        {
            System.Diagnostics.Trace.WriteLine(cause + StringTable.ywn(36263) + description);
        }
    }

    // Tries to discover the directory of the assembly containing the given type
    internal static string GetAssemblyDirectory(LicenseContext context, Type itype)
    {
        string returnPath = null;

        // Try to resolve through the license context
        if (context != null)
        {
            if (itype != null)
            {
                ITypeResolutionService typeResolution = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
                if (typeResolution != null)
                {
                    returnPath = typeResolution.GetPathOfAssembly(itype.Assembly.GetName());
                    returnPath = Path.GetDirectoryName(returnPath);
                }
            }
        }

        // Otherwise use the application base directory, or the
        // directory of the type's assembly
        if (returnPath == null)
        {
            if (itype == null)
            {
                returnPath = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                returnPath = Path.GetDirectoryName(itype.Assembly.Location);
            }
        }
        return returnPath;
    }

    internal static int PassThrough(int lengthOf)
    {
        return lengthOf;
    }

    // Compares two byte arrays for equal length and content
    internal static bool ArraysEqual(byte[] first, byte[] second)
    {
        if (first == second)
        {
            return true;
        }
        else if ((first == null) || (second == null))
        {
            return false;
        }
        if (first.Length != second.Length)
        {
            return false;
        }

        for (int c = 0; c < first.Length; c = c + 1)
        {
            if (first[c] != second[c])
            {
                return false;
            }
        }
        return true;
    }

    internal static ushort ComputeChecksum(byte[] input)
    {
        int checksum = IntConstants.ywt(35);
        for (int count = 0; count < input.Length; count = count + 1)
        {
            int inputValue;
            inputValue = input[count];
            checksum = ((checksum << 5) + checksum) ^ inputValue;
        }
        checksum = checksum % IntConstants.ywt(10);
        return (ushort)(checksum);
    }

    /// <summary>
    /// Internal function to generate a checksum for a string
    /// </summary>
    /// <param name="input">Input String</param>
    /// <returns>Checksum as an int value</returns>
    static int ComputeStringChecksum(string input)
    {
        int checksum = IntConstants.ywt(35);

        for (int count = 0; count < input.Length; count = count + 1)
        {
            int inputValue;
            inputValue = input[count];

            checksum = ((checksum << 5) + checksum) ^ inputValue;
        }
        return checksum;
    }

    #endregion

    static SecurityHelpers()
    {
        SecurityHelpers._traceFileErrors = true;
        SecurityHelpers._skipDefaultProvider = false;
    }
}
