using System.Security.Cryptography;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The "security" global settings: the AES key and IV of the key files and the Triple DES key of
/// the stored user secrets. They are made at random on the first start and kept after that.
/// </summary>
public class SecuritySettings(GlobalAppSettings globalAppSettings)
{
    private const string Key = "security";

    /// <summary>
    /// Reads the keys, making them first when there are none, and gives them to the ciphers.
    /// Called before anything encrypts.
    /// </summary>
    public void Apply()
    {
        using var updater = globalAppSettings.GetUpdaterForGlobalScopeAsync().GetAwaiter().GetResult();
        var keys = updater.Get<SecurityKeys>(Key);
        if (keys?.AesKey == null || keys.AesIv == null || keys.TripleDesKey == null)
        {
            keys = new SecurityKeys(
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)));
            updater.Set(Key, keys);
            updater.CommitAsync().GetAwaiter().GetResult();
        }

        XElementCipher.SetKeyMaterial(Convert.FromBase64String(keys.AesKey));
        XElementCipher.SetIvMaterial(Convert.FromBase64String(keys.AesIv));
        TripleDesCipher.SetKey(Convert.FromBase64String(keys.TripleDesKey));
    }

    private record SecurityKeys(string AesKey, string AesIv, string TripleDesKey);
}
