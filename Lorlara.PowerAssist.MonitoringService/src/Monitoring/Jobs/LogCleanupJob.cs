/*
 * Deletes database rows older than the configured retention periods, as a Quartz job whose data
 * map must hold a ConfigurationClient and an IServiceProvider. Readings and UPS records share the
 * data-log cutoff, and events use the event-log cutoff. Each delete runs as one bulk statement in
 * the database without loading entities.
 */
using Microsoft.EntityFrameworkCore;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Data;
using Lorlara.PowerAssist.Contracts.Data;
using Lorlara.PowerAssist.DataManagement.Database;
using Lorlara.PowerAssist.DataManagement.Database.Entities;
using Lorlara.PowerAssist.DataManagement.Database.Enums;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Quartz;
using Serilog;

namespace Lorlara.PowerAssist.MonitoringService.Monitoring.Jobs
{
    internal class LogCleanupJob : IJob
    {
        protected static string JobName = nameof(LogCleanupJob);
        /// <summary>
        /// Static, so every instance Quartz creates for this job shares it; it is a separate flag
        /// from the one in ShutdownJobBase.
        /// </summary>
        protected static bool JobIsRunning;

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                if (JobIsRunning)
                {
                    return;
                }

                JobIsRunning = true;

                if (context.JobDetail.JobDataMap["ConfigurationClient"] is not ConfigurationClient configurationClient)
                {
                    throw new Exception($"The {JobName} does not contain the ConfigurationClient in the job map.");
                }

                if (context.JobDetail.JobDataMap["IServiceProvider"] is not IServiceProvider serviceProvider)
                {
                    throw new Exception($"The {JobName} does not contain the IServiceProvider in the job map.");
                }

                // The scope owns the DbContext and disposes it when Execute leaves, whether the
                // run succeeds or fails.
                using var scope = serviceProvider.CreateScope();
                var dbContext = scope.ServiceProvider.GetRequiredService<PowerAssistDbContext>();

                // With 30 days to retain, the cutoff is local time 30 days ago and only rows
                // strictly older are deleted; 0 days makes the cutoff the current moment.
                var dateTimeDeleteReadingsBefore = DateTime.Now.AddDays(configurationClient.Configuration.Logs.DataLogFile.NumberOfDaysToRetain * -1);

                await dbContext.Reading.
                    Where(r => r.LatestReadingTimestamp < dateTimeDeleteReadingsBefore).
                    ExecuteDeleteAsync();

                // UPS records are pruned by when they last connected, against the same cutoff as
                // readings.
                await dbContext.Ups.
                    Where(u => u.LastConnectedTimestamp < dateTimeDeleteReadingsBefore).
                    ExecuteDeleteAsync();

                var dateTimeDeleteLogsBefore = DateTime.Now.AddDays(configurationClient.Configuration.Logs.EventLogFile.NumberOfDaysToRetain * -1);
                await dbContext.Event.
                    Where(e => e.Timestamp < dateTimeDeleteLogsBefore).
                    ExecuteDeleteAsync();

                JobIsRunning = false;
            }
            catch (Exception ex)
            {
                // Cleared here too, so a failed run does not make every later trigger return
                // early.
                JobIsRunning = false;
                Log.ForContext<LogCleanupJob>().Error(ex, "Error during " + JobName + " execution");
            }
        }
    }
}
