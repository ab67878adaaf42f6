/*
 * The shared serializer for values written into settings documents.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings documents are camelCase JSON.
/// </summary>
internal static class JsonSettings
{
    /// <summary>
    /// Null properties are left out when an object is written, so they read back as absent.
    /// </summary>
    public static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore
    });
}
