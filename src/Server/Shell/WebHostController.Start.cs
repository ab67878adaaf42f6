/*
 * Starts the server synchronously: it builds the web host from the startup arguments, then
 * resolves the startup service controller and waits for it to start the services.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.StartupServices;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell
{
    public partial class WebHostController
    {
        public ServerStartupArguments StartupArguments { get; init; } = new([]);

        /// <summary>
        /// Builds and starts the web host, then starts every registered startup service.
        /// </summary>
        public void Start(CancellationToken cancellationToken)
        {
            Initialize<Startup>(StartupArguments, [], true);
            _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
            // Blocks until the startup task ends; a failure is rethrown here as its original
            // exception, not wrapped.
            _startupServiceController.StartAllServicesAsync(cancellationToken).GetAwaiter().GetResult();
        }
    }
}
