/*
 * Builds the host that every integration test starts. StartAsync first launches StubServer on a
 * port the OS picks. The constructor then builds the library's web app through AddFhirServices,
 * swaps its database for in-memory SQLite on one open connection, creates the schema, and adds one
 * active sandbox settings row whose endpoints all point at that server. Tests open scopes with
 * Scope and build requests with Request, and DisposeAsync tears everything down.
 */
using DhamaniStub;
using FHIRPackage.DbContexts;
using FHIRPackage.Dtos;
using FHIRPackage.Enums;
using Hl7.Fhir.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FHIRPackage.Tests;

/// <summary>
/// The library as a web app joins it (AddFhirServices, SQLite in place of SQL Server, one active sandbox
/// DhamaniSetting), against its own stand-in started in-process on a free loopback port.
/// </summary>
public sealed class JobHost : IAsyncDisposable
{
    private readonly WebApplication _stub;
    /// <summary>
    /// An in-memory SQLite database exists only while a connection to it is open. This connection
    /// is opened once, shared by every context the app creates, and closed last.
    /// </summary>
    private readonly SqliteConnection _connection;

    public WebApplication App { get; }
    public string StubUrl { get; }

    private JobHost(WebApplication stub, string stubUrl)
    {
        _stub = stub;
        StubUrl = stubUrl;
        _connection = new SqliteConnection("Data Source=:memory:");
        _connection.Open();
        var builder = WebApplication.CreateBuilder();
        // Raises the Serilog minimum level so test runs log warnings and above only.
        builder.Configuration["Serilog:MinimumLevel:Default"] = "Warning";
        builder.Services.AddFhirServices(builder.Configuration, builder.Host);
        // Removes both options registrations AddFhirServices made for the context. Otherwise the
        // earlier database configuration would still be applied alongside the SQLite one added
        // next.
        builder.Services.RemoveAll<DbContextOptions<FHIRDbContext>>();
        builder.Services.RemoveAll<IDbContextOptionsConfiguration<FHIRDbContext>>();
        builder.Services.AddDbContext<FHIRDbContext>(options => options.UseSqlite(_connection));
        App = builder.Build();
        using var scope = App.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
        // EnsureCreated builds the schema straight from the model on the open connection, without
        // migrations.
        context.Database.EnsureCreated();
        // The only settings row. The FHIR server, message API and insurer endpoint are all paths
        // on the started server.
        context.DhamaniSettings.Add(new DhamaniSetting
        {
            IsActive = true,
            IsSandbox = true,
            FhirServer = stubUrl + "/fhir",
            ApiAddress = stubUrl + "/$process-message",
            InsurerEndpoint = stubUrl + "/integrator/$process-message",
            ClientCertSubjectCN = "prv-prov0002.test.om",
            AccessKey = "test-access-key"
        });
        context.SaveChanges();
    }

    public static async Task<JobHost> StartAsync()
    {
        // Port 0 lets the OS choose a free port. stub.Urls reports the real one after StartAsync.
        var stub = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await stub.StartAsync();
        // TrimEnd removes any trailing slash, so appended paths such as "/fhir" do not get a
        // double slash.
        return new JobHost(stub, stub.Urls.First().TrimEnd('/'));
    }

    /// <summary>
    /// Each call opens a new scope with its own FHIRDbContext. The caller must dispose it.
    /// </summary>
    public IServiceScope Scope() => App.Services.CreateScope();

    /// <summary>An eligibility request for a civil id, insurer AXA, with one item of 2 x 25 OMR (5 OMR patient share).</summary>
    public static CoverageEligibilityRequestDto Request(IServiceProvider services, string nationalId = "12345678")
    {
        // The DTO constructor reads the active settings row from this context. LicenceAndCodeTests
        // shows it throws InvalidOperationException when no row is active.
        var request = new CoverageEligibilityRequestDto(services.GetRequiredService<FHIRDbContext>(), services.GetRequiredService<Serilog.ILogger>());
        request.UpdateInsurer(Insurer.AXA);
        request.PatientDetails = new PatientDetailsDto
        {
            NationalId = nationalId, FamilyName = "Al Balushi", GivenName = "Salim", Prefix = "Mr", Suffix = "Jr",
            MobileNumber = "+96891234567", BirthDate = "1985-04-12", Gender = AdministrativeGender.Male
        };
        // One item: unit price 25 times quantity 2 gives 50, with a patient share of 5. The
        // pre-authorization tests expect the poll to adjudicate it as 45 benefit and 5 copay,
        // which add up to 50.
        request.ClaimItems.Items.Add(new ClaimItemDto
        {
            Sequence = 1, OslSystem = "http://dhamani.om/terminology/CodeSystem/osl", OslCode = "99213", OslDisplay = "Office visit",
            InternalCodeSystem = "http://prv-prov0002.dhamani.om/services", InternalCode = "CONS-01", InternalDisplay = "Consultation",
            PayerCodeSystem = "http://axa.dhamani.om/services", PayerCode = "AXA-99213", PayerDisplay = "Consultation",
            UnitPriceValue = 25m, NetValue = 25m, PatientShareValue = 5m, PayerShareValue = 20m, QuantityValue = 2
        });
        return request;
    }

    /// <summary>
    /// Disposes in reverse order of dependence: the app that uses the server and the connection
    /// first, then the server, then the connection.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        await _stub.StopAsync();
        await _stub.DisposeAsync();
        _connection.Dispose();
    }
}
