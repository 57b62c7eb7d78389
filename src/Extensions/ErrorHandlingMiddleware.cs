/*
 * ASP.NET Core middleware that wraps the rest of the request pipeline. It turns any exception
 * thrown further down into a JSON problem-details response. Two nested exception types pick 404 or
 * 401; anything else becomes 500. Each failure is logged through Serilog together with the
 * request's TraceIdentifier, and the same identifier is echoed in the response body so log lines
 * and responses can be matched.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Serilog;
using ILogger = Serilog.ILogger;

namespace FHIRPackage.Extensions;

public class ErrorHandlingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger _logger;

    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message) { }
    }

    public class UnauthorizedException : Exception
    {
        public UnauthorizedException(string message) : base(message) { }
    }


    public ErrorHandlingMiddleware(RequestDelegate next, ILogger logger)
    {
        _next = next;
        _logger = logger;
    }

    /// <summary>
    /// Only exceptions thrown by later middleware or by the endpoint are caught here. The error is
    /// logged before the response is written, so the log entry exists even if writing the response
    /// fails.
    /// </summary>
    public async Task Invoke(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (Exception ex)
        {
            var correlationId = context.TraceIdentifier;
            _logger.Error(ex, "An error occurred while processing request {CorrelationId}.", correlationId);
            await HandleExceptionAsync(context, ex, correlationId);
        }
    }

    /// <summary>
    /// The status code and the title are chosen by the same pattern order. For example, a
    /// NotFoundException gives 404 with "Resource not found", and an InvalidOperationException
    /// gives 500 with "An unexpected error occurred".
    /// </summary>
    private static Task HandleExceptionAsync(HttpContext context, Exception exception, string correlationId)
    {
        var statusCode = exception switch
        {
            NotFoundException => HttpStatusCode.NotFound,
            UnauthorizedException => HttpStatusCode.Unauthorized,
            _ => HttpStatusCode.InternalServerError
        };

        var type = $"https://httpstatuses.com/{(int)statusCode}";
        var title = exception switch
        {
            NotFoundException => "Resource not found",
            UnauthorizedException => "Unauthorized access",
            _ => "An unexpected error occurred"
        };

        // The exception's own Message goes into detail unchanged, and instance holds the request
        // path, so callers see both.
        var problemDetails = new
        {
            type,
            title,
            status = (int)statusCode,
            detail = exception.Message,
            instance = context.Request.Path.Value,
            correlationId
        };

        var result = JsonSerializer.Serialize(problemDetails);
        context.Response.ContentType = "application/problem+json";
        // The status code and content type are set before the body is written, because headers go
        // out with the first body write.
        context.Response.StatusCode = (int)statusCode;

        return context.Response.WriteAsync(result);
    }
    
}
