/// <summary>
/// Internal is the default value: a licence with no product and code of its own.
/// </summary>
internal enum LicenseType
{
    Internal,
    Standard
}
