/*
 * Supplies the WebCat API key from the license: no license or a trial license yields null, a
 * license whose key type is set yields the base64 MD5 of the formatted key, and any other license
 * falls back to the daily signature.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

internal class Md5ApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseProvider _licenseProvider;
    private readonly DailySignatureProvider _dailySignatureProvider;
    private readonly HashAlgorithm _md5 = MD5.Create();

    public Md5ApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseProvider = serviceProvider.GetRequiredService<LicenseProvider>();
        _dailySignatureProvider = serviceProvider.GetRequiredService<DailySignatureProvider>();
    }

    public async Task<string?> GetHashedApiKeyAsync()
    {
        var license = _licenseProvider.GetLicense();
        if (license == null || license.Details.IsTrial)
            return null;

        // default is the enum's zero value, so only a nonzero license type takes the MD5 path.
        if (license.Key.LicenseType != default)
            return Convert.ToBase64String(_md5.ComputeHash(Encoding.UTF8.GetBytes(license.Key.Format())));

        return await _dailySignatureProvider.GetSignatureAsync();
    }
}
