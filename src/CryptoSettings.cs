/// <summary>How licence key text is encoded: hex by default, or base 32.</summary>
internal enum CryptoSettings
{
    None = 0,
    Base32 = 1
}
