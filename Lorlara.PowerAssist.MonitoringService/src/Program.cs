/*
 * Starts the monitoring service as an HTTPS web API. Main first reads the listening port and
 * culture from a short-lived configuration client. It then decides between running as a Windows
 * service and running as a console app, and sets up logging to match. After that it builds the
 * app, creates the SQLite database if it is missing, wires up middleware and lifetime logging, and
 * blocks in Run. CreateHostBuilder registers Kestrel, localization, controllers, Swagger, the
 * shared singletons and the two background tasks.
 */
using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Lorlara.PowerAssist.DataManagement.Database;
using Lorlara.PowerAssist.Configuration;
using Lorlara.PowerAssist.Configuration.Validators;
using Lorlara.PowerAssist.EmailService;
using Lorlara.PowerAssist.UpsLogging;
using Lorlara.PowerAssist.MonitoringService.ErrorHandling;
using Lorlara.PowerAssist.MonitoringService.EventServer;
using Lorlara.PowerAssist.MonitoringService.Monitoring;
using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerUI;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using ILogger = Serilog.ILogger;
using LoggerFactory = Lorlara.PowerAssist.UpsLogging.LoggerFactory;
using Lorlara.PowerAssist.MonitoringService.Certificates;

namespace Lorlara.PowerAssist.MonitoringService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            int monitoringServiceRestEpaPort;
            // The client is disposed straight after reading the port, so the configuration has to
            // be read here, before the host exists.
            using (var configurationClient = new ConfigurationClient(true))
            {
                configurationClient.OverrideCultureIfSpecified();
                monitoringServiceRestEpaPort = configurationClient.Configuration.ServerConnection.MonitoringServiceRestEpaPort;
            }
            // Runs as a service only when all of these hold: no debugger is attached, "--console"
            // was not passed, and the OS is neither macOS nor Linux. On Windows from a command
            // line without "--console", it still takes the service path.
            var runAsService = !Debugger.IsAttached && !args.Contains("--console") && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && !RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            if (runAsService)
            {
                // Relative paths then resolve against the executable's folder instead of the
                // working directory the service host hands out.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName));
            }
            LoggerFactory.LogToConsole = !runAsService;
            LoggerFactory.CreateUpsLogger(false, true);
            // "--console" is dropped so the host's command-line configuration never sees it. The
            // third argument is true only in console mode.
            var builder = CreateHostBuilder(args.Where(arg => arg != "--console").ToArray(), monitoringServiceRestEpaPort, !runAsService);

            // Requests with no API version are treated as version 1.1, and responses report the
            // versions that are supported.
            builder.Services.AddApiVersioning(config =>
            {
                config.DefaultApiVersion = new ApiVersion(1, 1);
                config.AssumeDefaultVersionWhenUnspecified = true;
                config.ReportApiVersions = true;
            }).AddDbContext<PowerAssistDbContext>(opt => opt.UseSqlite($"data source={ConfigurationClient.GetDatabaseFilePath()}"))
                .AddValidatorsFromAssemblyContaining(typeof(ShutdownConfigValidator));
            var app = builder.Build();
            // AddDbContext registers the context as scoped, so it has to be resolved from a scope.
            // The scope lives until Main returns.
            using var serviceScope = app.Services.CreateScope();
            var dbContext = serviceScope.ServiceProvider.GetService<PowerAssistDbContext>();
            // ReSharper disable once PossibleNullReferenceException
            dbContext.Database.EnsureCreated();
            // The exception middleware is added first, so it wraps every later middleware and the
            // controllers.
            app.UseMiddleware<ExceptionMiddleware>();
            app.UseHsts();
            app.UseHttpsRedirection();
            app.UseRouting();
            app.UseAuthorization();
            app.UseSwagger();
            app.UseSwaggerUI(c => { c.SwaggerEndpoint("/swagger/v1/swagger.json", "Power Assist UPS Data V1"); });
            app.UseEndpoints(endpoints => endpoints.MapControllers());
            var appLifetime = app.Lifetime;
            appLifetime.ApplicationStarted.Register(() =>
            {
                Serilog.Log.Logger.Information("Ups.MonitoringService has started");
            });
            appLifetime.ApplicationStopping.Register(() =>
            {
                Serilog.Log.Logger.Information("Ups.MonitoringService is stopping");
            });
            appLifetime.ApplicationStopped.Register(() =>
            {
                Serilog.Log.Logger.Information("Ups.MonitoringService has stopped");
            });
            // Blocks until the host shuts down. The lifetime callbacks above log each stage of
            // startup and shutdown.
            app.Run();
        }

        /// <summary>
        /// Builds but does not run the host. When runAsConsole is false, it also registers the
        /// Windows service integration under the fixed name "Ups.MonitoringService".
        /// </summary>
        public static WebApplicationBuilder CreateHostBuilder(string[] args, int monitoringServiceRestEpaPort, bool runAsConsole = false)
        {
            // On macOS the application name is fixed. Elsewhere it is the process name. Console
            // runs use the Development environment.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ApplicationName = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "Ups.MonitoringService" : Process.GetCurrentProcess().ProcessName,
                ContentRootPath = AppContext.BaseDirectory,
                EnvironmentName = runAsConsole ? Environments.Development : string.Empty
        });
            // The default logging providers are cleared, so the Serilog setup in Main stays the
            // only output.
            builder.WebHost.ConfigureLogging(c => { c.ClearProviders(); }).ConfigureKestrel(options =>
            {
                var powerAssistCertificate = CertificateHelper.GetPowerAssistCertificateAsPfx();
                // Listens on every network interface on the configured port, over HTTPS only,
                // using the certificate loaded when Kestrel options are applied.
                options.Listen(IPAddress.Any, monitoringServiceRestEpaPort, listenOptions =>
                {
                    listenOptions.UseHttps(powerAssistCertificate);
                });
            });
            if (!runAsConsole)
            {
                builder.Services.AddWindowsService(conf => { conf.ServiceName = "Ups.MonitoringService"; });
            }
            // This callback runs when the localization options are first resolved. It opens its
            // own configuration client and turns each supported culture name into a CultureInfo
            // for both formatting and UI text.
            builder.Services.Configure<RequestLocalizationOptions>(options =>
            {
                using var configurationClient = new ConfigurationClient(true);
                var supportedCultures = configurationClient.Configuration.Cultures.SupportedCultures.Select(culture => new System.Globalization.CultureInfo(culture)).ToList();
                options.SupportedCultures = supportedCultures;
                options.SupportedUICultures = supportedCultures;
            });
            builder.Services.AddHsts(options =>
            {
                options.Preload = true;
                options.IncludeSubDomains = true;
                // TimeSpan.MaxValue makes the HSTS max-age as long as possible.
                options.MaxAge = TimeSpan.MaxValue;
            });
            builder.Services.AddControllers();
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen();

            // These singletons are shared by the controllers and the two background tasks
            // registered below.
            builder.Services.AddSingleton<ConfigurationClient>();
            builder.Services.AddSingleton<UpsDataCollection>();
            builder.Services.AddSingleton<IUpsEmailService, UpsEmailService>();
            builder.Services.AddHostedService<UpsMonitoringBackgroundTask>();
            builder.Services.AddHostedService<EventServerBackgroundTask>();


            if (Debugger.IsAttached)
            {
                builder.WebHost.UseUrls("https://+:8210"); // Debug mode
            }
            return builder;
        }
    }
}
