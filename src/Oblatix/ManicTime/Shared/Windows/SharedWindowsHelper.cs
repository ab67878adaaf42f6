using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    private const int NetSetupDomainName = 3;

    /// <summary>
    /// The NetBIOS name of the domain the machine is joined to; on a machine in no domain, the
    /// machine's name (the domain of its local accounts).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string GetMachineNetBiosDomain()
    {
        var result = NetGetJoinInformation(null, out var buffer, out var status);
        if (result != 0)
            throw new Win32Exception(result);

        try
        {
            return status == NetSetupDomainName ? Marshal.PtrToStringUni(buffer)! : Environment.MachineName;
        }
        finally
        {
            NetApiBufferFree(buffer);
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out IntPtr domainName, out int status);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
}
