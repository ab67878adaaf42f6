/*
 * Builds license information from the global client settings. The licensing section goes to
 * LicenseSettingsApplier, and then its stored key is parsed. An internal key yields fixed internal
 * info, and any other key goes to the validator. The result is null when the key is absent or
 * validation fails.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

class LicenseProvider(
    GlobalAppSettings globalAppSettings,
    LicenseValidator licenseValidator)
{
    public LicenseInfo? GetLicense()
    {
        var clientSettings = globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
        
        var licensing = clientSettings?.Licensing;

        // Runs before parsing, even when the licensing section is null.
        LicenseSettingsApplier.Apply(licensing);
        
        var licenseKey = LicenseKey.Parse(licensing?.License);

        if (licenseKey is null)
        {
            return null;
        }

        if (licenseKey.LicenseType == LicenseType.Internal)
        {
            return LicenseInfo.Internal;
        }
        
        // Keys that are not internal come from the split in Parse, so the null-forgiving operators
        // are used here.
        var licenseDetails = licenseValidator.Validate(licenseKey.Product!, licenseKey.Edition!);

        if (licenseDetails is null)
        {
            return null;
        }

        return new(licenseKey, licenseDetails);
    }
}
