/*
 * Typed readers for two settings. The "clientSettings" object is wrapped raw and deserialized only
 * when DeserializeGlobal is called, while "deployment" is deserialized as soon as it is read.
 */
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static class ClientSettingsAppSettingsExtensions
{
    public static ClientSettingsSource GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        new(snapshot.Get<JObject?>("clientSettings"));

    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DeploymentFileDto?>("deployment");
}
