/// <summary>
/// The texts of the licence code, by id: one table read by both Get and ywn. Ids that must round-trip map to the same text:
/// ProductKey.Format/Parse (34706 = 34730, 34708 = 34732), EncryptedConfig.WriteXml/ReadXml (each written element name = the read one)
/// and SecurityHelpers' base 32 (36097 = 36152; its separator '-' is stripped by 36130) and hex (36075 stripped by 36064).
/// </summary>
internal static class StringTable
{
    private const string Base32Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUV";

    private static readonly Dictionary<int, string> Values = new()
    {
        // EncryptedConfig
        [33865] = "value",
        [33885] = "The version is out of range.",
        [33910] = "Title", [34138] = "Title",
        [33938] = "Payload", [34158] = "Payload",
        [33930] = "RSAKey", [34174] = "RSAKey",
        [33954] = "Key", [34182] = "Key",
        [33970] = "IV", [34198] = "IV",
        [33950] = "Version", [34162] = "Version",
        [33987] = "Enabled", [34215] = "Enabled",
        [34031] = "Protection", [34227] = "Protection",
        [34044] = "Locked", [34256] = "Locked",
        [34034] = "Unknown element {0} in the licence parameters.",
        [34087] = "LicenseParameters",
        // ProductKey and the licence text
        [34706] = "|", [34730] = "|",
        [34708] = "Trial", [34732] = "Trial",
        [34815] = "ManicTime Server runs on the trial until a licence name and key are entered.",
        // SecurityHelpers
        [35959] = " \t\r\n", [35980] = " \t\r\n",
        [36039] = "Unknown RSA key element {0}.",
        [36075] = "-",
        [36064] = "- \t\r\n",
        [36094] = "The hex string is not valid.",
        [36097] = Base32Alphabet, [36152] = Base32Alphabet,
        [36130] = "- \t\r\n",
        [36185] = "No RSA provider is available on this platform.",
        [36263] = ": "
    };

    public static string Get(int id) => Values[id];

    public static string ywn(int id) => Get(id);
}
