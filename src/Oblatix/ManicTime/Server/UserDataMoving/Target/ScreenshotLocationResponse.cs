namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

/// <summary>
/// Data-transfer response carrying a screenshot location, which may be null.
/// </summary>
public class ScreenshotLocationResponse
{
    public string? Location { get; set; }
}
