/*
 * Encrypts and decrypts XML elements with AES, using one process-wide key and IV that
 * SetKeyMaterial and SetIvMaterial must supply before either operation is called. Both directions
 * use the same key and IV, so data written with different material can't be read back.
 */
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XElementCipher
{
    static Func<byte[]> getKey;
    static Func<byte[]> getIV;

    /// <summary>
    /// The array is captured, not copied, so later changes to it change the key that is used.
    /// </summary>
    internal static void SetKeyMaterial(byte[] key)
    {
        getKey = () => key;
    }

    internal static void SetIvMaterial(byte[] iv)
    {
        getIV = () => iv;
    }

    public static byte[] EncryptElement(XElement element)
    {
        if (getKey == null || getIV == null)
        {
            throw new InvalidOperationException("Xml Encryption was not initialized. Please call SetKeyAndIV");
        }

        byte[] encryptedBytes;

        using (var cryptoProvider = Aes.Create())
        using (var encryptor = cryptoProvider.CreateEncryptor(getKey(), getIV()))
        using (var memoryStream = new MemoryStream())
        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
        {
            element.Save(cryptoStream);
            // Writes the final padded block; without it the output would be cut short.
            cryptoStream.FlushFinalBlock();
            memoryStream.Position = 0;

            encryptedBytes = memoryStream.ToArray();
        }

        return encryptedBytes;
    }

    public static XElement DecryptElement(byte[] data)
    {
        if (getKey == null || getIV == null)
        {
            throw new InvalidOperationException("Xml Encryption was not initialized. Please call SetKeyAndIV");
        }

        XElement element;

        using (var cryptoProvider = Aes.Create())
        using (var encryptor = cryptoProvider.CreateDecryptor(getKey(), getIV()))
        using (var memoryStream = new MemoryStream())
        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
        {
            cryptoStream.Write(data);
            // A wrong key or corrupted data usually surfaces here as a CryptographicException.
            cryptoStream.FlushFinalBlock();
            // Rewinds so XElement.Load reads the decrypted bytes from the start.
            memoryStream.Position = 0;

            element = XElement.Load(memoryStream);
        }

        return element;
    }
}
