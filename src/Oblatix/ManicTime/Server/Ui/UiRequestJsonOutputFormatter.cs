using Microsoft.AspNetCore.Mvc.Formatters;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiRequestJsonOutputFormatter
{
    /// <summary>
    /// One shared formatter instance built from UiRequestJsonOptions.Default.
    /// </summary>
    public static readonly SystemTextJsonOutputFormatter Default = new(UiRequestJsonOptions.Default);
}
