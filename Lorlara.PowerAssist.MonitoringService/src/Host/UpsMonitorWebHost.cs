/*
 * Runs the ASP.NET Core web host as a Windows service. RunAsCustomService wraps the host in
 * UpsMonitorWebHost and hands it to ServiceBase.Run, and the service control manager then drives
 * the start and stop callbacks. Each overridden callback writes an information log line and then
 * defers to WebHostService, which starts or stops the wrapped host.
 */
namespace Lorlara.PowerAssist.MonitoringService.Host
{
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;

    internal class UpsMonitorWebHost : Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService
    {
        private ILogger _logger;
        /// <param name="host"></param>
        public UpsMonitorWebHost(IWebHost host) : base(host)
        {
            // The logger comes from the wrapped host's own service container, so logging must be
            // registered there; GetRequiredService throws if it is missing.
            this._logger = host.Services.GetRequiredService<ILogger<UpsMonitorWebHost>>();
        }

        /// <param name="args"></param>
        protected override void OnStarting(string[] args)
        {
            _logger.LogInformation("Ups Monitor Service On Start");
            base.OnStarting(args);
        }

        protected override void OnStarted()
        {
            _logger.LogInformation("Ups Monitor Service On Started");
            base.OnStarted();
        }

        protected override void OnStopping()
        {
            _logger.LogInformation("Ups Monitor Service On Stopping");
            base.OnStopping();
        }
    }

    public static class WebHostServiceExtensions
    {
        /// <param name="host"></param>
        public static void RunAsCustomService(this IWebHost host)
        {
            var webHostService = new UpsMonitorWebHost(host);
            // ServiceBase.Run blocks the calling thread until the service stops.
            System.ServiceProcess.ServiceBase.Run(webHostService);
        }
    }
}
