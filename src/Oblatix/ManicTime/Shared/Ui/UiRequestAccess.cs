namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    /// <summary>
    /// Anyone may send the request.
    /// </summary>
    None,

    /// <summary>
    /// Only a signed-in user may send the request.
    /// </summary>
    Private
}
