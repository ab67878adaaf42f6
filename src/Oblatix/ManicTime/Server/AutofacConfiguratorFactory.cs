/*
 * Only constructs the configurator; its Configure call builds the container.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    public static Configuration.AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments) =>
        new(appSettings, startupArguments);
}
