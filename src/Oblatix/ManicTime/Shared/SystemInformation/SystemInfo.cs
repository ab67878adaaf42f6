/*
 * Gives the program version: the main assembly's informational version without any "+..." suffix,
 * or else its assembly version. It also tells whether the program runs as a Windows service or
 * from a console.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static SystemInfo Current { get; } = new();

    public string ApplicationVersionString { get; } =
        MainAssembly.Current.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? MainAssembly.Current.GetName().Version!.ToString();
}

public static class HostEnvironment
{
    public static string Type => OperatingSystem.IsWindows() && !Environment.UserInteractive ? "WindowsService" : "Console";
}
