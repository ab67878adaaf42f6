/*
 * Hashes a license key string by UTF-8 encoding it, computing an MD5 digest and returning it as
 * Base64.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

    public static string GenerateHash(string licenseKey)
    {
        // An MD5 digest is 16 bytes, so the Base64 string is always 24 characters long, with
        // padding.
        return Convert.ToBase64String(HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));
    }
}
