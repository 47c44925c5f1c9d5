/*
 * Wraps an already built web host so it can run both as a Windows service and as a generic hosted
 * service. StartAsync and StopAsync hand the start and stop requests to the host. The service
 * start and stop callbacks only log a line before doing the base-class handling.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Lorlara.PowerAssist.MonitoringService
{
    public class MyUpsMonitoringWindowsService : ServiceBase, IHostedService
    {
        private readonly IWebHost host;

        private readonly ILogger<MyUpsMonitoringWindowsService> logger;

        public MyUpsMonitoringWindowsService(IWebHost webHost)
        {
            host = webHost;
            // The logger comes from the host's own service container, so the host must already be
            // built with logging registered before this constructor runs.
            logger = host.Services.GetRequiredService<ILogger<MyUpsMonitoringWindowsService>>();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            return host.StartAsync(cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return host.StopAsync(cancellationToken);
        }

        protected override void OnStart(string[] args)
        {
            logger.LogInformation("Ups Monitor Service Starting");
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            logger.LogInformation("Ups Monitor Service Stopping");
            base.OnStop();
        }
    }
}
