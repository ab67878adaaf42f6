namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

/// <summary>
/// Data-transfer record naming one screenshot by user, environment, time and sequence when moving
/// user data.
/// </summary>
public class ScreenshotDocumentsResource
{
    public string? OpenIdConnectUserId { get; set; }

    public string? EnvironmentId { get; set; }

    public DateTimeOffset ScreenshotTime { get; set; }

    public long Sequence { get; set; }

    public static ScreenshotDocumentsResource Create(
        string? OpenIdConnectUserId,
        string? environmentId,
        DateTimeOffset screenshotTime,
        long sequence)
    {
        return new ScreenshotDocumentsResource
        {
            OpenIdConnectUserId = OpenIdConnectUserId,
            EnvironmentId = environmentId,
            ScreenshotTime = screenshotTime,
            Sequence = sequence
        };
    }
}
