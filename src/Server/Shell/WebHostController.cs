/*
 * Starts and stops the server's web host. Initialize sets the working directory, prepares platform
 * helpers and the data and log folders, builds the service container, and initializes and
 * optionally starts the host. Stop disposes the host, stops the startup services and then the
 * profiler, in that order. Each shutdown step runs through ExecuteAndLogError, so a failure in one
 * step is logged and the later steps still run. A non-null service provider marks the instance as
 * initialized.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell
{
    public partial class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly FileLoggerWriter _fileLoggerWriter;
        /// <summary>
        /// Supplies the application's running time to the profiler when it stops.
        /// </summary>
        private readonly Func<TimeSpan> _getAppTime;
        /// <summary>
        /// Assigned by Initialize; once set, a second Initialize call throws.
        /// </summary>
        private System.IServiceProvider _serviceProvider;
        private IWebHost _webHost;
        private StartupServiceController _startupServiceController;

        public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime)
        {
            _appSettings = appSettings;
            _fileLoggerWriter = fileLoggerWriter;
            _getAppTime = getAppTime;
        }

        /// <summary>
        /// The reason is passed to the host's own stop, or logged directly when no host exists.
        /// </summary>
        public void Stop(string reason)
        {
            try
            {
                using (Profiler.NewTask("WebHostController.Stop", null))
                {
                    ExecuteAndLogError(() =>
                    {
                        if (_webHost == null)
                        {
                            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                        }
                        else
                        {
                            _webHost.Stop(reason);
                        }
                    });

                    ExecuteAndLogError(() =>
                    {
                        // Only a host that implements IDisposable is disposed, and the field is
                        // cleared only in that case.
                        if (_webHost is IDisposable disposable)
                        {
                            disposable.Dispose();
                            _webHost = null;
                        }
                    });

                    ExecuteAndLogError(() =>
                    {
                        // The stop call gets a 1-minute timeout argument, while the token bounds
                        // the whole wait to 3 minutes; a cancelled wait throws, and
                        // ExecuteAndLogError logs it.
                        var cts = new CancellationTokenSource();
                        cts.CancelAfter(TimeSpan.FromMinutes(3));
                        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cts.Token).Wait(cts.Token);
                    });
                }

                // Runs after the profiler task scope above has been disposed.
                ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
            }
            finally
            {
                // The stopped message is printed even if something outside ExecuteAndLogError,
                // such as opening the profiler scope, throws.
                ConsoleWriter.Info($"ManicTime Server {SystemInfo.Current.ApplicationVersionString} stopped.");
            }
        }

        /// <summary>
        /// Catches and logs any exception so the remaining shutdown steps continue.
        /// </summary>
        private void ExecuteAndLogError(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Returns the host URL only when start is true and Start reports success; otherwise it
        /// returns null. A call that throws before the provider is assigned leaves the instance
        /// able to try again.
        /// </summary>
        public string Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start) where TStartup : class
        {
            if (_serviceProvider != null)
            {
                throw new InvalidOperationException("Already initialized.");
            }

            // Makes relative paths resolve against the main assembly's folder, whatever directory
            // the process was launched from.
            System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(MainAssembly.Current.Location));

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsServiceHelper.Initialize(_appSettings);
            }

            FileServer.Initialize(_appSettings);

            // Taken once, so the directory paths and the minimum activity date logged below come
            // from the same settings values.
            var globalAppSettingsSnapshot = _appSettings.GetSnapshot();


            EnsureDirectoryExists(globalAppSettingsSnapshot.DataDir());
            EnsureDirectoryExists(globalAppSettingsSnapshot.LogsDir());

            try
            {
                Console.WriteLine("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");

                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

                _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments).Configure();
                _webHost = _serviceProvider.GetRequiredService<IWebHost>();
                _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);
                
                // Short-circuits: when start is false, the host is initialized but Start is never
                // called.
                return start && _webHost.Start() ? _webHost.Url : null;
            }
            finally
            {

                // These environment details are logged whether initialization succeeds or throws.
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

                var minActivityDate = globalAppSettingsSnapshot.MinActivityDate();
                if (minActivityDate != null)
                {
                    // The invariant culture keeps the logged date in year-month-day form
                    // regardless of machine locale.
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Only writes an application stop entry to the log; it does not stop the host.
        /// </summary>
        public void Shutdown()
        {
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        /// <summary>
        /// Creates the folder and any missing parents only when it is absent, and announces the
        /// creation on the console.
        /// </summary>
        private static void EnsureDirectoryExists(string path)
        {
            if (System.IO.Directory.Exists(path))
            {
                return;
            }

            Console.WriteLine("Creating directory: {0}", path);
            System.IO.Directory.CreateDirectory(path);
        }
    }
}
