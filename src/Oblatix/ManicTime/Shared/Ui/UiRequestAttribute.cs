namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Marks a request the UI sends by name, with the access it needs.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}
