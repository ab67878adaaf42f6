/*
 * Names where settings apply: globally, or for one user identified by their id.
 */
namespace Oblatix.ManicTime.Shared.Settings;

public record SettingsScope(string Type, string Id);

public static class SettingsScopes
{
    public static SettingsScope Global { get; } = new("Global", "");

    public static SettingsScope User(int userId) => new("User", userId.ToString());
}
