/*
 * Tests two pipeline extensions inside a bare web app. UseCustomErrorHandling is expected to turn
 * exceptions into problem+json answers, and UseSeqLog to log each request and response. StartAsync
 * registers a Serilog logger that writes to Sink, lets the test add its middleware before the
 * /throw/{kind} endpoint is mapped, and starts on a free port. The tests call it over HttpClient
 * and read the rendered messages back from the sink.
 */
using System.Text.Json;
using FHIRPackage.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;
using static FHIRPackage.Extensions.ErrorHandlingMiddleware;

namespace FHIRPackage.Tests;

public class MiddlewareTests
{
    /// <summary>
    /// Keeps each event as rendered text, so assertions match the message as a reader would see it.
    /// </summary>
    private sealed class Sink : ILogEventSink
    {
        public List<string> Messages { get; } = [];
        public void Emit(LogEvent logEvent) => Messages.Add(logEvent.RenderMessage());
    }

    // A minimal web app on a free loopback port whose Serilog logger writes to the sink.
    private static async Task<WebApplication> StartAsync(Sink sink, Action<WebApplication> pipeline)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // The middleware is expected to take Serilog.ILogger from DI, so a logger writing to the
        // sink is registered as a singleton.
        builder.Services.AddSingleton<Serilog.ILogger>(new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger());
        var app = builder.Build();
        // The middleware is added before the endpoint is mapped, so it wraps the endpoint's
        // exceptions.
        pipeline(app);
        // Three kinds throw different exception types. Any other kind answers 200 with the kind as
        // body.
        app.MapGet("/throw/{kind}", (string kind) => kind switch
        {
            "missing" => throw new NotFoundException("Claim 7 not found."),
            "denied" => throw new UnauthorizedException("No access key."),
            "broken" => throw new InvalidOperationException("Broken."),
            _ => Results.Ok(kind)
        });
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Each exception type maps to its own status and title. The exception message becomes the
    /// detail.
    /// </summary>
    [Theory]
    [InlineData("missing", 404, "Resource not found", "Claim 7 not found.")]
    [InlineData("denied", 401, "Unauthorized access", "No access key.")]
    [InlineData("broken", 500, "An unexpected error occurred", "Broken.")]
    public async System.Threading.Tasks.Task UseCustomErrorHandling_AnswersProblemJson(string kind, int status, string title, string detail)
    {
        var sink = new Sink();
        await using var app = await StartAsync(sink, a => a.UseCustomErrorHandling());
        using var http = new HttpClient();

        var answer = await http.GetAsync(app.Urls.First() + "/throw/" + kind);

        Assert.Equal(status, (int)answer.StatusCode);
        Assert.Equal("application/problem+json", answer.Content.Headers.ContentType?.MediaType);
        var problem = JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;
        // The instance must be the request path only, without scheme or host.
        Assert.Equal((status, title, detail, "/throw/" + kind), (problem.GetProperty("status").GetInt32(), problem.GetProperty("title").GetString(), problem.GetProperty("detail").GetString(), problem.GetProperty("instance").GetString()));
        Assert.Contains(sink.Messages, m => m.StartsWith("An error occurred while processing request"));
    }

    [Fact]
    public async System.Threading.Tasks.Task UseSeqLog_LogsEachRequestAndResponse()
    {
        var sink = new Sink();
        await using var app = await StartAsync(sink, a => a.UseSeqLog());
        using var http = new HttpClient();

        await http.GetAsync(app.Urls.First() + "/throw/none?x=1");

        // Serilog renders string properties in quotes, hence the escaped quotes. The query string
        // "x=1" is not part of the logged path.
        Assert.Contains(sink.Messages, m => m.StartsWith("HTTP request \"GET\" \"/throw/none\""));
        Assert.Contains(sink.Messages, m => m.StartsWith("HTTP response \"GET\" \"/throw/none\" answered 200"));
    }
}
