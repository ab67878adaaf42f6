namespace Oblatix.ManicTime.Server;

/// <summary>
/// The command line the server was started with.
/// </summary>
public class ServerStartupArguments(string[] args)
{
    public string[] Args { get; } = args;
}
