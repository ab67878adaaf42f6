/// <summary>
/// The code's hidden string table. Its values are not part of this code, so every read fails.
/// </summary>
internal static class StringConstants
{
    public static string yeq(int index) =>
        throw new NotSupportedException($"String {index} of the hidden string table is not part of this code.");
}
