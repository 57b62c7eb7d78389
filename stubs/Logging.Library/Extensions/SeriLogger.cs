// Stand-in for the maker's Logging.Library (no registry serves it): configures Serilog from the
// application's configuration ("Serilog" section) and writes to the console.
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Logging.Library.Extensions;

public static class SeriLogger
{
    public static void Configure(HostBuilderContext context, LoggerConfiguration loggerConfiguration)
    {
        loggerConfiguration
            .ReadFrom.Configuration(context.Configuration)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("Application", context.HostingEnvironment.ApplicationName)
            .WriteTo.Console();
    }
}
