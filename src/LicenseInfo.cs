internal record LicenseInfo(LicenseKey Key, LicenseDetails Details)
{
    /// <summary>
    /// The internal licence: no trial, no expiry, no user limit.
    /// </summary>
    public static LicenseInfo Internal { get; } = new(LicenseKey.Empty, new LicenseDetails(false, null, null, string.Empty));
}
