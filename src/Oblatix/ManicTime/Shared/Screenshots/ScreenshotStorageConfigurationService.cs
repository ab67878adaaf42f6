namespace Oblatix.ManicTime.Shared.Screenshots;

/// <summary>
/// Screenshots are kept as files on the local disk ("LocalDisk"), the only provider there is.
/// </summary>
public class ScreenshotStorageConfigurationService
{
    public static string DefaultProviderName { get; set; }
}
