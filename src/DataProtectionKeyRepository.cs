/*
 * Keeps ASP.NET Core data protection keys as AES-encrypted XML files in a "_keys" folder under the
 * app data directory. StoreElement writes each element as "<friendlyName>.xml" through
 * XmlAesCrypto, and GetAllElements decrypts every "key-*.xml" file back through LoadXml.
 * XmlAesCrypto must have its key and IV set before either call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

internal class DataProtectionKeyRepository : IXmlRepository {
    private readonly IGlobalAppSettingsSnapshot _global;
    private readonly ILogger _log;

    public DataProtectionKeyRepository(IGlobalAppSettingsSnapshot global, ILoggerFactory loggerFactory) {
        _global   = global;
        _log = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements() {
        var dir = DirKeys();
        if (!dir.Exists) {
            return Array.Empty<XElement>();
        }

        // Only names matching "key-*.xml" are read back, so an element stored with friendly name
        // "key-1a2b" (file "key-1a2b.xml") returns, while one named "abc" is written but never
        // loaded. Files that fail to load become null and are dropped.
        return (from fileSystemInfo in dir.EnumerateFileSystemInfos("key-*.xml")
                select LoadXml(fileSystemInfo.FullName)
                into element
                where element != null
                select element).ToArray();
    }

    public void StoreElement(XElement element, string friendlyName) {
        if (element == null) {
            throw new ArgumentNullException(nameof(element));
        }

        // Allowing only letters, digits and hyphens keeps separators and dots out of the name, so
        // the file stays inside the keys folder. "key-1a2b" passes; "../x", null or "" fall
        // through to the InvalidOperationException below.
        if (!string.IsNullOrEmpty(friendlyName) && friendlyName.All(c => char.IsLetterOrDigit(c) || c == '-')) {
            var dir = DirKeys();
            if (!dir.Exists) {
                dir.Create();
            }

            var file = Path.Combine(dir.FullName, friendlyName + ".xml");
            _log.LogInformation($"Storing key '{friendlyName}' to {file}");
            // An existing file with the same name is overwritten.
            File.WriteAllBytes(file, XmlAesCrypto.EncryptXml(element));

            return;
        }

        throw new InvalidOperationException($"Friendly name '{friendlyName}' is not valid.");
    }

    private XElement LoadXml(string file) {
        XElement xml = null;
        try {
            xml = XmlAesCrypto.DecryptXml(File.ReadAllBytes(file));
        }
        catch (Exception ex) {
            _log.LogError(ex, "Error: Cannot read XML from '{File}'", file);

            File.Delete(file);
        }

        return xml;
    }

    private DirectoryInfo DirKeys() {
        return new DirectoryInfo(Path.Combine(_global.DataDir(), "_keys"));
    }
}
