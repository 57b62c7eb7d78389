// DhamaniStub: stand-in for the FHIR server and the Dhamani exchange (see Program.cs). Routes and JSON I/O.
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace DhamaniStub;

public static class StubServer
{
    private static readonly FhirJsonParser Parser = new(new ParserSettings { PermissiveParsing = true });
    private static readonly FhirXmlParser XmlParser = new(new ParserSettings { PermissiveParsing = true });
    private static readonly BaseFhirJsonSerializer Serializer = new(ModelInfo.ModelInspector);

    /// <summary>Builds the stand-in; tests start it with --urls http://127.0.0.1:0 and read app.Urls.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = new FhirStore();
        var exchange = new Exchange();

        app.MapGet("/fhir/metadata", () => Fhir(store.Metadata()));
        // A create answers 201 without the Location header that a FHIR server sends with the new
        // id.
        app.MapPost("/fhir/{type}", async (string type, HttpRequest request) =>
            Fhir(store.Create(type, await ReadAsync<Resource>(request)), StatusCodes.Status201Created));
        app.MapGet("/fhir/{type}/{id}", (string type, string id) =>
            store.Read(type, id) is { } resource ? Fhir(resource) : Fhir(Outcome($"{type}/{id} is not known."), StatusCodes.Status404NotFound));
        app.MapPut("/fhir/{type}/{id}", async (string type, string id, HttpRequest request) =>
            Fhir(store.Update(type, id, await ReadAsync<Resource>(request))));
        app.MapDelete("/fhir/{type}/{id}", (string type, string id) =>
        {
            store.Delete(type, id);
            return Results.NoContent();
        });
        app.MapGet("/fhir/{type}", (string type, string? identifier) => Fhir(store.Search(type, identifier)));
        app.MapPost("/fhir/ValueSet/$validate-code", async (HttpRequest request) =>
            Fhir(store.ValidateCode(await ReadAsync<Parameters>(request))));

        app.MapPost("/$process-message", async (HttpRequest request) =>
            // The Dhamani API takes messages only from a known client: both headers must be there.
            string.IsNullOrEmpty(request.Headers["Clientcertsubjectcn"]) || string.IsNullOrEmpty(request.Headers["Accesskey"])
                ? Fhir(Outcome("The Clientcertsubjectcn and Accesskey headers are required."), StatusCodes.Status401Unauthorized)
                : Answer(exchange, await ReadAsync<Bundle>(request), false));
        app.MapPost("/integrator/$process-message", async (HttpRequest request) => Answer(exchange, await ReadAsync<Bundle>(request), true));
        return app;
    }

    private static IResult Answer(Exchange exchange, Bundle message, bool insurerEndpoint)
    {
        try
        {
            return Fhir(exchange.Process(message, insurerEndpoint));
        }
        catch (ArgumentException ex)
        {
            return Fhir(Outcome(ex.Message), StatusCodes.Status400BadRequest);
        }
    }

    private static async Task<T> ReadAsync<T>(HttpRequest request) where T : Base
    {
        using var reader = new StreamReader(request.Body);
        var body = await reader.ReadToEndAsync();
        // Firely's FhirClient sends XML unless told otherwise; everything else here is JSON.
        return request.ContentType?.Contains("xml") == true ? XmlParser.Parse<T>(body) : Parser.Parse<T>(body);
    }

    /// <summary>
    /// Answers are always JSON, whatever the Accept header or _format asks; a FHIR server gives XML
    /// when asked.
    /// </summary>
    private static IResult Fhir(Resource resource, int status = StatusCodes.Status200OK) =>
        Results.Text(Serializer.SerializeToString(resource, true), "application/fhir+json", statusCode: status);

    public static OperationOutcome Outcome(string text) => new()
    {
        Issue = [new OperationOutcome.IssueComponent
        {
            Severity = OperationOutcome.IssueSeverity.Error,
            Code = OperationOutcome.IssueType.Invalid,
            Details = new CodeableConcept { Text = text }
        }]
    };
}
