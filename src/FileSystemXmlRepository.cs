/*
 * Stores and loads data protection key XML as AES-encrypted files in the manic-time-auth folder
 * under the app data directory. StoreElement checks the name and writes one encrypted file per
 * key. GetAllElements decrypts every top-level .key file through XElementCipher, whose key and IV
 * must already be set. A file that fails to decrypt is deleted and skipped.
 */
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.Authentication.ManicTime;

internal class FileSystemXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _appSettings;
    private readonly ILogger _logger;

    public FileSystemXmlRepository(
        IGlobalAppSettingsSnapshot appSettings,
        ILoggerFactory loggerFactory)
    {
        _appSettings = appSettings;
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var directory = GetAuthDataDir();

        // A missing directory means no keys have been stored yet, so an empty collection is
        // returned rather than an error.
        if (!directory.Exists)
            return [];

        return directory
            .EnumerateFileSystemInfos("*.key", SearchOption.TopDirectoryOnly)
            .Select(GetFileXml)
            .Where(x => x != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null) throw new ArgumentNullException(nameof(element));
        // Only letters, digits, '-' and '_' pass, so "key-01" becomes key-01.key while "../x" is
        // rejected and can't point outside the folder.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(x => char.IsLetterOrDigit(x) || x == '-' || x == '_'))
            throw new InvalidOperationException("Key file name may only contain letters, digits, underscore character '_' and minus sign '-'. But is: " + friendlyName);

        var directory = GetAuthDataDir();
        
        // Creates the folder when absent and does nothing when it already exists.
        directory.Create();

        var tfileName = Path.Combine(directory.FullName, friendlyName + ".key");

        _logger.LogInformation($"Element {friendlyName} written to {tfileName}");

        // A file with the same name is overwritten.
        File.WriteAllBytes(tfileName, XElementCipher.EncryptElement(element));
    }

    private XElement GetFileXml(FileSystemInfo fileSystemInfo)
    {
        var tdata = fileSystemInfo.FullName;

        try
        {
            return XElementCipher.DecryptElement(File.ReadAllBytes(tdata));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cannot open key file {0}.", tdata);

            // NOTE: If we cannot read the the keyfile, we delete the file.
            // This can happen when the file is encrypted with another AES key
            // than the one stored in config.

            File.Delete(tdata);
            return null;
        }
    }

    private DirectoryInfo GetAuthDataDir()
    {
        return new DirectoryInfo(Path.Combine(_appSettings.DataDir(), "manic-time-auth"));
    }
}
