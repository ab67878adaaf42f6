using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Encrypts the user secrets kept in the store with the Triple DES key of the "security"
/// settings. Each text gets its own random IV, written before the cipher text (Base64).
/// </summary>
public static class TripleDesCipher
{
    private static byte[]? _key;

    internal static void SetKey(byte[] key) => _key = key;

    public static string EncryptText(string text)
    {
        using var tripleDes = Create();
        tripleDes.GenerateIV();
        var cipherText = tripleDes.EncryptCbc(Encoding.UTF8.GetBytes(text), tripleDes.IV);
        return Convert.ToBase64String([.. tripleDes.IV, .. cipherText]);
    }

    public static string DecryptText(string text)
    {
        using var tripleDes = Create();
        var data = Convert.FromBase64String(text);
        var ivSize = tripleDes.BlockSize / 8;
        return Encoding.UTF8.GetString(tripleDes.DecryptCbc(data.AsSpan(ivSize), data.AsSpan(0, ivSize)));
    }

    private static TripleDES Create()
    {
        var tripleDes = TripleDES.Create();
        tripleDes.Key = _key ?? throw new InvalidOperationException("Triple DES key is not set; security settings are applied at start.");
        return tripleDes;
    }
}
