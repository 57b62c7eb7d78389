/*
 * Registers error handling and HTTP session logging on an ASP.NET Core pipeline.
 */
using Logging.Library.Extensions;
using Logging.Library.Enums;
using Microsoft.AspNetCore.Builder;

namespace FHIRPackage.Extensions
{
    public static class MiddlewareExtensions
    {

        /// <summary>
        /// Returns the builder for chaining; pipeline order applies, so this middleware wraps only
        /// what is added after it.
        /// </summary>
        public static IApplicationBuilder UseCustomErrorHandling(this IApplicationBuilder app)
        {
            return app.UseMiddleware<ErrorHandlingMiddleware>();
        }

        public static void UseSeqLog(this IApplicationBuilder app)
        {
            app.UseSerilogHttpSessionsLogging(HttpSessionInfoToLog.All, false);

        }

    }

}
