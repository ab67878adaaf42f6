/// <summary>
/// The code's hidden number table. Its values are not part of this code, so every read fails.
/// </summary>
internal static class IntConstants
{
    public static int yew(int index) =>
        throw new NotSupportedException($"Number {index} of the hidden number table is not part of this code.");
}
