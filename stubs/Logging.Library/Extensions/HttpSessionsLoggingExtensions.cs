// Stand-in for the maker's Logging.Library (no registry serves it): middleware that logs each
// HTTP request and response through Serilog, the parts chosen by HttpSessionInfoToLog.
using Logging.Library.Enums;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Logging.Library.Extensions;

public static class HttpSessionsLoggingExtensions
{
    public static IApplicationBuilder UseSerilogHttpSessionsLogging(this IApplicationBuilder app, HttpSessionInfoToLog infoToLog, bool logBodies)
    {
        return app.Use(async (context, next) =>
        {
            var logger = context.RequestServices.GetService<ILogger>() ?? Log.Logger;
            var request = context.Request;
            if (infoToLog.HasFlag(HttpSessionInfoToLog.Request))
            {
                var body = logBodies ? await ReadRequestBodyAsync(request) : null;
                logger.Information("HTTP request {Method} {Path}{QueryString} {RequestBody}", request.Method, request.Path, request.QueryString, body);
            }

            await next(context);

            if (infoToLog.HasFlag(HttpSessionInfoToLog.Response))
            {
                logger.Information("HTTP response {Method} {Path} answered {StatusCode} {ContentType}", request.Method, request.Path, context.Response.StatusCode, context.Response.ContentType);
            }
        });
    }

    private static async Task<string> ReadRequestBodyAsync(HttpRequest request)
    {
        request.EnableBuffering();
        using var reader = new StreamReader(request.Body, leaveOpen: true);
        var body = await reader.ReadToEndAsync();
        request.Body.Position = 0;
        return body;
    }
}
