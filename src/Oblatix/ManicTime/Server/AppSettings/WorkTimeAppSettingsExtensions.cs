using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings;

/// <summary>
/// A work time that applies to some users instead of the default one. Only the users are read here;
/// the rest of the entry is kept as it is.
/// </summary>
public class CustomWorkTime
{
    public int[] UserIds { get; set; } = [];

    [JsonExtensionData]
    public IDictionary<string, JToken> Other { get; set; } = new Dictionary<string, JToken>();
}

public static class WorkTimeAppSettingsExtensions
{
    private const string CustomWorkTimeKey = "workTime.customWorkTime";

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater) =>
        updater.Get<List<CustomWorkTime>>(CustomWorkTimeKey) ?? [];

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, IEnumerable<CustomWorkTime> customWorkTimes) =>
        updater.Set(CustomWorkTimeKey, customWorkTimes.ToArray());
}
