using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The "clientSettings" setting as stored; deserialized on demand.
/// </summary>
public class ClientSettingsSource(JObject? global)
{
    public ClientSettingsDto? DeserializeGlobal() => global?.ToObject<ClientSettingsDto>();
}
