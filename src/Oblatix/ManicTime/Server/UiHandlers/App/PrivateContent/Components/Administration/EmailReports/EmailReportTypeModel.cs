/*
 * Maps the mailing layer's report type onto the enum the UI receives, one value for each.
 */
using Oblatix.ManicTime.Server.Mailing;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

/// <summary>
/// The report type as the UI knows it.
/// </summary>
public enum EmailReportTypeModel
{
    WorkTime,
    Overtime
}

public static class EmailReportTypeModelExtensions
{
    /// <summary>
    /// Any value other than WorkTime or Overtime throws instead of reaching the UI.
    /// </summary>
    public static EmailReportTypeModel ToResponseEnum(this EmailReportType emailReportType) =>
        emailReportType switch
        {
            EmailReportType.WorkTime => EmailReportTypeModel.WorkTime,
            EmailReportType.Overtime => EmailReportTypeModel.Overtime,
            _ => throw new ArgumentOutOfRangeException(nameof(emailReportType), emailReportType, null)
        };
}
