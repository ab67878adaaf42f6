/// <summary>
/// Holds a license's trial flag, optional expiry date, optional user limit and holder.
/// </summary>
record LicenseDetails(bool IsTrial, DateOnly? ExpiryDate, int? MaxUsers, string Holder);
