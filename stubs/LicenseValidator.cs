// Stand-in for the maker's licence verification. The real check and its key material are not part
// of this code, so this one refuses every licence: the server runs as unlicensed.

internal class LicenseValidator
{
    /// <summary>
    /// Returns the details of a valid licence, or null; here always null.
    /// </summary>
    public LicenseDetails? Validate(string product, string edition)
    {
        return null;
    }
}
