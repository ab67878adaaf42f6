/*
 * On non-Windows hosts, points ASP.NET Core data protection's key ring at the file repository
 * resolved from Autofac, storing key XML without the framework's own encryptor.
 */
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;

internal static class DataProtectionAutofacExtensions
{
    public static void AddAutofacDataProtection(this IServiceCollection services, IContainer container)
    {
        if (OperatingSystem.IsWindows())
            return;
        
        services.AddDataProtection()
            .AddKeyManagementOptions(options =>
            {
                options.XmlEncryptor = new NullXmlEncryptor();
                // Resolved inside the options callback, so the container must already be built
                // when the key management options are first read.
                options.XmlRepository = container.Resolve<FileSystemXmlRepository>();
            });
    }
}
