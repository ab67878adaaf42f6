/// <summary>
/// The kind of a report setting; the code names no member, it only writes and parses them by name.
/// </summary>
internal enum SettingKind
{
}
