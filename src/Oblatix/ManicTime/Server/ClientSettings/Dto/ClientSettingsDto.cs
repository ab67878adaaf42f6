/*
 * The JSON shape that ClientSettingsSource.DeserializeGlobal reads; missing parts stay null.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsDto
{
    public LicensingSettingsDto? Licensing { get; set; }
}

public class LicensingSettingsDto
{
    public string? License { get; set; }
}
