namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A user's timeline from one device, of one schema.
/// </summary>
public record Timeline(string TimelineKey, int OwnerUserId, TimelineSchema Schema, string? DeviceName)
{
    /// <summary>
    /// The device name, or the given fallback when the timeline has none.
    /// </summary>
    public string GetDeviceDisplayName(string? fallback) => string.IsNullOrEmpty(DeviceName) ? fallback ?? "" : DeviceName;
}

public record TimelineSchema(string Name, TimelineType Type);

public record TimelineType(string Name);
