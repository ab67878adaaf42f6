namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The response of a request that answers nothing.
/// </summary>
public readonly record struct Unit
{
    public static Unit Value { get; } = new();
}
