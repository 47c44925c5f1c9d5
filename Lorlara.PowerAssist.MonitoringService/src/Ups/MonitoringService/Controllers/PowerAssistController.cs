/*
 * Serves read-only HTTP GET endpoints over the shared monitoring data and configuration. They
 * return the current device information for each monitored UPS, whether maintenance mode is
 * active, and a ping that returns true while the service responds.
 */
namespace Ups.MonitoringService.Controllers
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.AspNetCore.Mvc;
    using Lorlara.PowerAssist.Configuration;
    using Lorlara.PowerAssist.Contracts.Data;
    using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;


    [ApiController]
    public class PowerAssistController : ControllerBase
    {
        private  UpsDataCollection UpsData { get; set; }
        private ConfigurationClient ConfigClient { get; set; }

        public PowerAssistController(UpsDataCollection upsData, ConfigurationClient configClient)
        {
            UpsData = upsData;
            ConfigClient = configClient;
        }

        [HttpGet]
        [Route("api/[controller]")]
        public List<UpsDeviceInformation> PowerAssist()
        {
           // Returns one entry per monitoring context, in collection order; an empty collection
           // gives an empty list.
           return UpsData.UpsMonitoringContexts.Select(c => c.CurrentDeviceInformation).ToList();
        }
        
        [HttpGet]
        [Route("api/[controller]/InMaintenanceMode")]
        public bool InMaintenanceMode()
        {
            return ConfigClient.Configuration.Shutdown.MaintenanceModeActive;
        }

        [HttpGet]
        [Route("api/[controller]/Ping")]
        public bool Ping()
        {
            // Always returns true; reaching the endpoint is the whole check.
            return true;
        }
    }
}
