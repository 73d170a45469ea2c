/// <summary>The numbers of the licence helpers, by id.</summary>
internal static class IntConstants
{
    private static readonly Dictionary<int, int> Values = new()
    {
        [2] = 1,        // EncryptedConfig starts locked
        [7] = 1,        // lowest EncryptedConfig version
        [8] = 2,        // highest EncryptedConfig version
        [9] = 0,        // LockState when unlocked
        [10] = 65521,   // LockState when locked; modulus of SecurityHelpers.ComputeChecksum (fits a ushort)
        [25] = 1000,    // modulus of SecurityHelpers.HashBucket
        [33] = '-',     // base-32 group separator (stripped again by StringTable id 36130)
        [34] = 2048,    // RSA key size
        [35] = 5381     // checksum seed
    };

    public static int ywt(int id) => Values[id];
}
