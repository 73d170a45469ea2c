/*
 * Unit tests, run in process, for the licensing pieces: the licence key text, the XML form of
 * EncryptedConfig, the encodings and signatures in SecurityHelpers, LicenseCatalog with its
 * embedded parameters, and LicenseLoader with LicenseSettingsUpdater over a temporary data folder.
 * The last test shows the loader reading back what the updater writes to ServerSettings.json. It
 * also shows that a stored key the catalog does not accept yields null rather than the trial.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ManicTimeServer.Tests;

/// <summary>The licence rules: key text, licence parameters, the SecurityHelpers encodings, the catalog and the current licence.</summary>
public class LicensingTests
{
    [Fact]
    public void ProductKey_FormatAndParseRoundTrip()
    {
        // Create trims the name (" ACME Ltd " becomes "ACME Ltd"). Parse gives null for null or
        // for text without the '|' separator, and a key with an empty key part formats as empty
        // text even when it has a name.
        var key = ProductKey.Create(" ACME Ltd ", "0123-ABCD-UV");
        Assert.Equal(key, ProductKey.Parse(key.Format()));
        Assert.Equal("ACME Ltd", key.Prefix);
        Assert.Equal(ProductKey.Empty, ProductKey.Parse(ProductKey.Empty.Format()));
        Assert.Null(ProductKey.Parse(null));
        Assert.Null(ProductKey.Parse("no separator"));
        Assert.Equal(string.Empty, ProductKey.Create("ACME", "").Format());
    }

    [Fact]
    public void EncryptedConfig_XmlRoundTripsAndPublicXmlHoldsNoSecret()
    {
        // ToXml(true) writes the secret parts, so LoadXml restores every field plus the key, the
        // IV and the RSA private exponent D. ToXml(false) leaves out both D and the payload.
        var config = new EncryptedConfig { Title = "T", Payload = "secret", Protection = CryptoSettings.Base32, IsEnabled = true, IsLocked = false, Version = 2 };

        var read = new EncryptedConfig();
        read.LoadXml(config.ToXml(true));
        Assert.Equal(("T", "secret", CryptoSettings.Base32, true, false, 2), (read.Title, read.Payload, read.Protection, read.IsEnabled, read.IsLocked, read.Version));
        Assert.Equal(config.KeyBytes, read.KeyBytes);
        Assert.Equal(config.IvBytes, read.IvBytes);
        Assert.Equal(config.Provider.ExportParameters(true).D, read.Provider.ExportParameters(true).D);

        var publicXml = config.ToXml(false);
        Assert.DoesNotContain("<D>", publicXml);
        Assert.DoesNotContain("secret", publicXml);
        // Version accepts 2 but not 3. LoadXml throws on any element it does not know.
        Assert.Throws<ArgumentOutOfRangeException>(() => config.Version = 3);
        Assert.Throws<InvalidOperationException>(() => read.LoadXml("<P><Unknown>1</Unknown></P>"));
    }

    [Fact]
    public void SecurityHelpers_Base32AndHexRoundTrip()
    {
        // Random byte counts from 1 to 40 must all round-trip through both the Base32 and the None
        // encodings.
        for (var length = 1; length <= 40; length++)
        {
            var bytes = RandomNumberGenerator.GetBytes(length);
            Assert.Equal(bytes, SecurityHelpers.DecodeBytes(SecurityHelpers.EncodeBytes(bytes, CryptoSettings.Base32), CryptoSettings.Base32));
            Assert.Equal(bytes, SecurityHelpers.DecodeBytes(SecurityHelpers.EncodeBytes(bytes, CryptoSettings.None), CryptoSettings.None));
        }
        // Hex text is grouped two bytes at a time with '-'. Base 32 text comes in groups of four
        // characters from 0–9 and A–V, the last group possibly shorter. An odd number of hex
        // digits throws FormatException.
        Assert.Equal("0102-0304", SecurityHelpers.ToHexString([1, 2, 3, 4]));
        Assert.Matches("^[0-9A-V]{4}(-[0-9A-V]{1,4})*$", SecurityHelpers.ToBase32String(RandomNumberGenerator.GetBytes(20)));
        Assert.Throws<FormatException>(() => SecurityHelpers.FromHexString("ABC"));
    }

    [Fact]
    public void SecurityHelpers_VerifiesOnlyTheSignedData()
    {
        // A key pair of this test's own, for SecurityHelpers alone (the catalog's parameters have no private key anywhere).
        using var rsa = SecurityHelpers.CreateRsaProvider();
        // Changing one data byte, or flipping one bit of the signature, must each make
        // verification fail.
        byte[] data = [1, 2, 3];
        var signature = SecurityHelpers.SignData(rsa, data);
        Assert.True(SecurityHelpers.VerifySignature(rsa, data, signature));
        Assert.False(SecurityHelpers.VerifySignature(rsa, [1, 2, 4], signature));
        signature[0] ^= 1;
        Assert.False(SecurityHelpers.VerifySignature(rsa, data, signature));
    }

    [Fact]
    public void LicenseCatalog_RefusesMadeUpAndMalformedKeys()
    {
        // Random bytes shaped like a real key, too-short payloads, invalid characters, a null name
        // and blank text all give null rather than throwing.
        var catalog = new LicenseCatalog();
        // Well formed: payload + a signature-sized block, base-32 encoded as the embedded parameters ask.
        var madeUp = SecurityHelpers.ToBase32String(RandomNumberGenerator.GetBytes(48 + 256));
        Assert.Null(catalog.LookupLicense("ACME", madeUp));
        Assert.Null(catalog.LookupLicense("ACME", SecurityHelpers.ToBase32String(RandomNumberGenerator.GetBytes(100))));
        Assert.Null(catalog.LookupLicense("ACME", "A"));
        Assert.Null(catalog.LookupLicense("ACME", "!!!!"));
        Assert.Null(catalog.LookupLicense(null, madeUp));
        Assert.Null(catalog.LookupLicense("ACME", " "));

        // The embedded parameters carry the public modulus but no private exponent.
        using var stream = typeof(LicenseCatalog).Assembly.GetManifestResourceStream("LicenseParameters.xml")!;
        var parameters = new StreamReader(stream).ReadToEnd();
        Assert.Contains("<Modulus>", parameters);
        Assert.DoesNotContain("<D>", parameters);
    }

    [Fact]
    public async Task LicenseLoader_GivesTheTrialOnAFreshServerAndTheStoredLicence()
    {
        // With no settings file, the loader returns the open-source trial with
        // LicenseInfo.TrialSeatCount users and both features enabled.
        var services = TestHost.CreateServices(out var dataDir);
        var loader = services.GetRequiredService<LicenseLoader>();
        var updater = services.GetRequiredService<LicenseSettingsUpdater>();

        var fresh = loader.GetLicense();
        Assert.Equal(KeyKind.OpenSource, fresh?.Key.KeyType);
        Assert.True(fresh!.Value.IsTrial);
        Assert.Equal(LicenseInfo.TrialSeatCount, fresh.Limits.MaxUsers);
        Assert.True(fresh.IsEnabledToAccessProductivityScores && fresh.IsManicTimeEnabled);

        // A made-up key is refused and nothing is stored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.UpdateLicenseAsync(ProductKey.Create("ACME", "0123-4567")));
        var settingsFile = Path.Combine(dataDir, "ServerSettings.json");
        Assert.False(File.Exists(settingsFile));

        // The trial is stored under "Licensing" beside the other client settings, and read back.
        File.WriteAllText(settingsFile, """{"ClientSettings":{"Global":"{\"Other\":1}"}}""");
        // Writing the trial keeps the existing Global setting and adds Licensing after it, which
        // the regex Other.*Licensing checks; Global is JSON held as a string inside the file's
        // JSON, hence the escaped quotes.
        await updater.UpdateLicenseAsync(ProductKey.Empty);
        Assert.Matches("Other.*Licensing", File.ReadAllText(settingsFile));
        Assert.Equal(KeyKind.OpenSource, loader.GetLicense()?.Key.KeyType);

        // A licensed key stored without the catalog's consent gives no licence at all.
        File.WriteAllText(settingsFile, """{"ClientSettings":{"Global":"{\"Licensing\":{\"License\":\"ACME|0123-4567\"}}"}}""");
        Assert.Null(loader.GetLicense());
    }
}
