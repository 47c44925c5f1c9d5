/*
 * Configures the ASP.NET Core host. It registers localization, HSTS, controllers, Swagger, SignalR
 * and the shared singletons, then builds the request pipeline that serves the REST controllers and
 * the UPS message hub. ConfigurationClient, UpsDataCollection and the email service are registered
 * as singletons, so everything that resolves them from the container shares one instance of each.
 */
namespace Lorlara.PowerAssist.MonitoringService
{
    using System;
    using System.Globalization;
    using System.Linq;

    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Localization;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Lorlara.PowerAssist.Configuration;
    using Lorlara.PowerAssist.EmailService;
    using Lorlara.PowerAssist.MonitoringService.Monitoring;
    using Lorlara.PowerAssist.MonitoringService.Monitoring.Data;
    using Lorlara.PowerAssist.MonitoringService.Monitoring.Processors;

    public class Startup
    {
        /// <param name="configuration"></param>
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        /// <param name="services"></param>
        public void ConfigureServices(IServiceCollection services)
        {

            services.Configure<RequestLocalizationOptions>(options =>
            {
                // This delegate runs when the localization options are first built, not at
                // registration, and reads the cultures through a short-lived client.
                using var configClient = new ConfigurationClient(true);
                // Each configured name must be a valid culture name, or the CultureInfo
                // constructor throws.
                var supportedCultures = configClient.Configuration.Cultures.SupportedCultures.Select(culture => new CultureInfo(culture)).ToList();
                options.SupportedCultures = supportedCultures;
                options.SupportedUICultures = supportedCultures;
            });
            services.AddHsts(options =>
            {
                options.Preload = true;
                options.IncludeSubDomains = true;
                options.MaxAge = TimeSpan.MaxValue;
            });

            services.AddControllers();
            services.AddSwaggerGen(c => { c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo { Title = "Power Assist UPS Data", Version = "v1" }); });
            services.AddSingleton(typeof(ConfigurationClient));
            services.AddSingleton(typeof(UpsDataCollection));
            services.AddSingleton<IUpsEmailService, UpsEmailService>();
            services.AddSignalR().AddJsonProtocol(options => { });
            // The background monitoring task starts and stops with the host.
            services.AddHostedService<UpsMonitoringBackgroundTask>();
        }

        /// <param name="app"></param>
        /// <param name="env"></param>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // HSTS and the HTTPS redirect come first, so later middleware sees only HTTPS
            // requests.
            app.UseHsts();
            
            app.UseHttpsRedirection();

            // Routing has to come before authorization and endpoints so that both can see the
            // selected endpoint.
            app.UseRouting();

            app.UseAuthorization();

            // Enable middleware to serve generated Swagger as a JSON endpoint.
            app.UseSwagger();

            // Enable middleware to serve swagger-ui (HTML, JS, CSS, etc.), specifying the Swagger JSON endpoint.
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "Power Assist UPS Data V1");
            });

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                // SignalR clients connect to the hub at /UpsMessageHub.
                endpoints.MapHub<MessageHub.UpsMonitorMessageHub>("/UpsMessageHub");
            });
        }
    }
}
