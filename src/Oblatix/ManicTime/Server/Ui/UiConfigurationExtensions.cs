using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
    public static IApplicationBuilder UseUi(this IApplicationBuilder app)
    {
        // Must come after routing, because the middleware reads route values.
        return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
    }
}
