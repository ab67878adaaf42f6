/*
 * Typed accessors over a snapshot, with built-in defaults. Folder settings resolve against the
 * binary's folder, so an absent DataDir becomes the Data folder beside the binary.
 */
using System.Globalization;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class GlobalAppSettingsSnapshotExtensions
{
    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => GetFolder(snapshot, "DataDir", "Data");

    public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) => GetFolder(snapshot, "LogsDir", "Logs");

    /// <summary>
    /// Falls back to loopback port 8080 when no scope and no base setting give a Url.
    /// </summary>
    public static string Url(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("Url") ?? "http://127.0.0.1:8080";

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string>("MinActivityDate") is { Length: > 0 } value
            ? DateTime.Parse(value, CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Relative folders resolve against the binary's folder.
    /// </summary>
    private static string GetFolder(IGlobalAppSettingsSnapshot snapshot, string key, string defaultValue) =>
        Path.GetFullPath(snapshot.Get<string>(key) ?? defaultValue, AppContext.BaseDirectory);
}
