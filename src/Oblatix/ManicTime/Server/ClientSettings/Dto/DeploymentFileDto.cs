namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The deployment file handed to trackers (the "deployment" setting).
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    public string _override { get; set; }
}
