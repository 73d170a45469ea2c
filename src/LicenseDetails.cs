/// <summary>
/// Positional record with value equality holding a trial flag, optional expiry date and seat count,
/// and an edition string.
/// </summary>
internal record LicenseDetails(bool IsTrial, DateOnly? ExpiryDate, int? SeatCount, string Edition);
