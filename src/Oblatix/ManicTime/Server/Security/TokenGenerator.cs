using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

public class TokenGenerator
{
    /// <summary>
    /// A random 256-bit token as Base64.
    /// </summary>
    public string Generate() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
