/// <summary>
/// Fills the data blocks of <see cref="ReportSettings"/>. How the maker derives them is not part of
/// this code, so filling fails.
/// </summary>
internal static class SettingsLoader
{
    public static void LoadDataBlocks(ReportSettings settings) =>
        throw new NotSupportedException("How the report data blocks are made is not part of this code.");
}
