/*
 * Before handing each item to the next processor in the chain, sets a sampling percentage of 100
 * on items that support sampling and that match a rule. One rule matches a category name prefix,
 * the other a trace at or above a minimum severity. Every item is passed on, matched or not. A
 * rule does nothing when its setting is null or empty.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[] _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(
        ITelemetryProcessor next,
        string[] excludedCategories,
        SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        if (telemetry is ISupportSampling samplingSupportingTelemetry)
        {
            // Either rule is enough; items that don't support sampling are forwarded without being
            // marked.
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                samplingSupportingTelemetry.SamplingPercentage = 100;
            }
        }

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel != null && telemetry is TraceTelemetry trace)
        {
            // With a minimum of Warning, an Error trace matches and an Information trace doesn't;
            // a trace with no severity compares false.
            return trace.SeverityLevel >= _excludedMinSeverityLevel;
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        if (_excludedCategories?.Any() == true && telemetry is ISupportProperties supportsProperties)
        {
            // Items without a non-blank CategoryName property are never treated as excluded.
            if (supportsProperties.Properties.TryGetValue("CategoryName", out var categoryName) &&
                !string.IsNullOrWhiteSpace(categoryName))
            {
                // Matching is by prefix and ignores case, so "Oblatix" also matches
                // "oblatix.ManicTime.Server".
                return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
            }
        }

        return false;
    }
}
