/*
 * Two System.Text.Json option sets with web defaults (camelCase names, case-insensitive reading)
 * that differ only in indentation. Each is built once and shared.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// camelCase JSON for UI requests and responses.
/// </summary>
public static class UiRequestJsonOptions
{
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    public static JsonSerializerOptions DefaultNotIndented { get; } = new(JsonSerializerDefaults.Web)
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };
}
