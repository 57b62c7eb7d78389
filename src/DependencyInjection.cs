/*
 * Registers the FHIR package's services with the dependency injection container and sets up
 * Serilog on the host builder, so it must run while the host is still being built. The services
 * all share one scope-level chain: the SQL Server DbContext feeds the factory that loads the
 * active DhamaniSetting row, and that setting's FhirServer is handed to the FHIR client and data
 * services. Because these factories run only when a service is first resolved in a scope, a
 * missing settings row surfaces then and not at startup.
 */
using FHIRPackage.DbContexts;
using FHIRPackage.Interfaces;
using FHIRPackage.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using System;
using System.Linq;
using static Logging.Library.Extensions.SeriLogger;

namespace FHIRPackage
{
    public static class DependencyInjection
    {
        public static IServiceCollection AddFhirServices(this IServiceCollection services, IConfiguration configuration, IHostBuilder builder)
        {
            // The connection string is read from the "DefaultConnection" entry, and the context is
            // scoped, so the settings factory and the services in one scope share a single context
            // instance.
            services.AddDbContext<FHIRDbContext>(options =>
           options.UseSqlServer(configuration.GetConnectionString("DefaultConnection")), ServiceLifetime.Scoped);

            // Register DhamaniSetting as a scoped service
            services.AddScoped<DhamaniSetting>(provider =>
            {
                var dbContext = provider.GetRequiredService<FHIRDbContext>();

                // Find the active DhamaniSetting
                var dhamaniSetting = dbContext.DhamaniSettings.FirstOrDefault(ds => ds.IsActive);

                // Throwing here fails the resolution of DhamaniSetting and of anything built from
                // it, such as IFhirClient or IFhirDataService, in that scope.
                if (dhamaniSetting == null)
                {
                    throw new Exception("Dhamani settings not found. Please make sure the settings are available in the database.");
                }

                return dhamaniSetting;
            });

            // Register IFhirClient 
            services.AddScoped<IFhirClient>(provider =>
            {
                // Retrieve the active DhamaniSetting via DI
                var dhamaniSetting = provider.GetRequiredService<DhamaniSetting>();
                // Each scope builds its own client from the FhirServer value of the setting
                // resolved in that same scope.
                return new FhirClientService(dhamaniSetting.FhirServer);
            });

            services.AddScoped<IFhirDataService>(provider =>
            {
                // Retrieve the active DhamaniSetting via DI
                var dhamaniSetting = provider.GetRequiredService<DhamaniSetting>();
                return new FhirDataService(dhamaniSetting.FhirServer);
            });

            // Register other services
            services.AddScoped<FhirValidation>();
            services.AddScoped<IFhirBundleService, FhirBundleService>();
            services.AddScoped<IFhirErrorHandler, FhirErrorHandler>();
            services.AddScoped<ICoverageEligibilityService, CoverageEligibilityService>();
            services.AddScoped<IPreAuthorization, PreAuthorizationService>();
            services.AddScoped<IClaimRequestService, ClaimRequestService>();
            services.AddScoped<IClaimItemService, ClaimItemService>();
            services.AddScoped<ICancelRequestService, CancelRequestService>();

            // Register HttpClient
            services.AddHttpClient<FhirBundleService>();

            services.AddLogging();

            // With writeToProviders false, Serilog events are not forwarded to other registered
            // logging providers, and preserveStaticLogger false lets Serilog replace the static
            // Log.Logger.
            builder.UseSerilog((context, loggerConfiguration) => Configure(context, loggerConfiguration), writeToProviders: false, preserveStaticLogger: false);

            return services;
        }
    }
}
