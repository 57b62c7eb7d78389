/*
 * Tests the FHIR client, data service, bundle service, error handler and validator against a
 * JobHost, and checks text several of them write to the console. CaptureConsoleAsync swaps the
 * process-wide Console.Out. For that reason the class joins the "Console" collection, which xUnit
 * runs without parallelization, so no other test writes into the captured writer while it is
 * swapped in.
 */
using FHIRPackage.Enums;
using FHIRPackage.Interfaces;
using FHIRPackage.Services;
using Hl7.Fhir.Model;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FHIRPackage.Tests;

/// <summary>
/// DisableParallelization makes xUnit run this collection on its own, not alongside other
/// collections.
/// </summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection
{
}

[Collection("Console")]
public class FhirServerAndBundleTests
{
    /// <summary>
    /// Uses one empty FHIR server for the client's CRUD, search, sequence, capability and
    /// terminology calls. Each id and total asserted depends on the calls before it.
    /// </summary>
    [Fact]
    public async System.Threading.Tasks.Task FhirClient_And_DataService_WorkOnTheFhirServer()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var fhirClient = scope.ServiceProvider.GetRequiredService<IFhirClient>();
        var dataService = scope.ServiceProvider.GetRequiredService<IFhirDataService>();

        // With no Encounter on the server, the first sequential id is expected to be 1000.
        Assert.Equal("1000", await fhirClient.GetNextSequentialIdAsync<Encounter>("Encounter"));
        var created = await fhirClient.CreateAsync(new Practitioner { Identifier = [new Identifier("http://dhamani.om/license/practitioner-license", "PRV-1")] });
        await fhirClient.CreateAsync(new Encounter { Status = Encounter.EncounterStatus.Planned });
        created.Active = true;
        // Updating the created resource moves its version id from 1 to 2.
        Assert.Equal("2", (await fhirClient.UpdateAsync(created)).Meta.VersionId);
        Assert.True((await fhirClient.ReadAsync<Practitioner>("Practitioner", created.Id)).Active);
        Assert.Equal(created.Id, (await dataService.GetPractitionerByCustomId("PRV-1")).Id);
        // An unknown custom id gives null rather than an exception.
        Assert.Null(await dataService.GetPractitionerByCustomId("PRV-2"));
        Assert.Equal(1, (await fhirClient.GetAllAsync<Bundle>("Practitioner")).Total);
        Assert.Equal("1001", await fhirClient.GetNextSequentialIdAsync<Encounter>("Encounter"));
        // UpdateAsync with a new id creates Encounter 1005. The next id is expected to follow the
        // highest id, 1005 + 1 = 1006, not the count of Encounters.
        await fhirClient.UpdateAsync(new Encounter { Id = "1005", Status = Encounter.EncounterStatus.Planned });
        Assert.Equal("1006", await fhirClient.GetNextSequentialIdAsync<Encounter>("Encounter"));
        Assert.Contains("Practitioner", (await fhirClient.GetConformanceStatementAsync()).Rest[0].Resource.Select(r => r.Type));

        // The ValueSet includes code "op" only, so validating "op" must return true and "ip" must
        // return false in the "result" parameter.
        await fhirClient.CreateAsync(new ValueSet
        {
            Url = "http://example.om/ValueSet/subtype",
            Status = PublicationStatus.Active,
            Compose = new ValueSet.ComposeComponent { Include = [new ValueSet.ConceptSetComponent { System = "http://example.om/subtype", Concept = [new ValueSet.ConceptReferenceComponent { Code = "op" }] }] }
        });
        Assert.True((await fhirClient.ValidateCodeAsync("op", "http://example.om/subtype", "http://example.om/ValueSet/subtype")).GetSingleValue<FhirBoolean>("result").Value);
        Assert.False((await fhirClient.ValidateCodeAsync("ip", "http://example.om/subtype", "http://example.om/ValueSet/subtype")).GetSingleValue<FhirBoolean>("result").Value);

        await fhirClient.DeleteAsync<Practitioner>(created.Id);
        // Unlike GetPractitionerByCustomId, reading a deleted id by GetPractitioner surfaces the
        // server's error as FhirOperationException.
        await Assert.ThrowsAsync<Hl7.Fhir.Rest.FhirOperationException>(() => dataService.GetPractitioner(created.Id));
    }

    [Fact]
    public async System.Threading.Tasks.Task HandledhamaniResponse_ThrowsTheErrorsOfARefusal_AndHandleErrorsPrintsThem()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var bundleService = scope.ServiceProvider.GetRequiredService<IFhirBundleService>();
        var eligibility = scope.ServiceProvider.GetRequiredService<ICoverageEligibilityService>();
        // Builds, serializes and sends a civil-id bundle and returns the raw HttpResponseMessage,
        // so HandledhamaniResponse can be checked on its own for each answer.
        async Task<HttpResponseMessage> SendAsync(string nationalId)
        {
            var request = JobHost.Request(scope.ServiceProvider, nationalId);
            var (patient, provider, insurer, coverage, eligibilityRequest) = await EligibilityTests.CreateResourcesAsync(eligibility, request);
            var bundle = await bundleService.CreateEligibilityRequestCivilIdValidationsBundle(request.ClinicCodePreFix, request.ProviderDetails.License,
                request.InsurerDetails.License, eligibilityRequest.Id, coverage.Id, patient.Id, provider.Id, insurer.Id, nationalId, false, null);
            return await bundleService.SendBundleAsync(await bundleService.SerializeBundleToJsonAsync(bundle));
        }

        HttpResponseMessage covered = null;
        // SendBundleAsync is expected to print the response status. The lambda stores the response
        // in covered so it can be used after the capture ends.
        Assert.Contains("response: StatusCode: 200", await CaptureConsoleAsync(async () => covered = await SendAsync("12345678")));
        // A covered answer must not throw.
        await bundleService.HandledhamaniResponse(covered);
        var refused = await SendAsync("");
        // The body is read before HandledhamaniResponse so the same JSON can be passed to
        // HandleErrors later.
        var refusedJson = await refused.Content.ReadAsStringAsync();
        var error = await Assert.ThrowsAsync<Exception>(() => bundleService.HandledhamaniResponse(refused));
        Assert.Contains("Error Code: BV-00027, Display: Patient identifier is required", error.Message);
        // A bare message bundle gets HTTP 400. The thrown message is the fixed prefix followed by
        // the reason phrase "Bad Request".
        var badRequest = await bundleService.SendBundleAsync(await bundleService.SerializeBundleToJsonAsync(new Bundle { Type = Bundle.BundleType.Message }));
        Assert.Equal("Error sending eligibility request: Bad Request", (await Assert.ThrowsAsync<Exception>(() => bundleService.HandledhamaniResponse(badRequest))).Message);

        // HandleErrors is synchronous, so it is wrapped in a completed task to fit
        // CaptureConsoleAsync.
        var printed = await CaptureConsoleAsync(() =>
        {
            scope.ServiceProvider.GetRequiredService<IFhirErrorHandler>().HandleErrors(refusedJson);
            return System.Threading.Tasks.Task.CompletedTask;
        });
        Assert.Contains("Error Code: BV-00027", printed);
        Assert.Contains("Error Display: Patient identifier is required", printed);
    }

    /// <summary>
    /// The Claim is stored with no extensions. The bundle is expected to add the encounter,
    /// eligibility-response and prescriber extensions from the ids and values passed in.
    /// </summary>
    [Fact]
    public async System.Threading.Tasks.Task CreatePreAuthRequestBundle_GivesAClaimWithoutExtensionsItsReferences()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var fhirClient = scope.ServiceProvider.GetRequiredService<IFhirClient>();
        var request = JobHost.Request(scope.ServiceProvider);
        var (patient, provider, insurer, coverage, _) = await EligibilityTests.CreateResourcesAsync(scope.ServiceProvider.GetRequiredService<ICoverageEligibilityService>(), request);
        var encounter = await fhirClient.CreateAsync(new Encounter { Status = Encounter.EncounterStatus.Planned });
        var practitioner = await fhirClient.CreateAsync(new Practitioner());
        var claim = await fhirClient.CreateAsync(new Claim { Use = ClaimUseCode.Preauthorization, Total = new Money { Value = 50m, Currency = Money.Currencies.OMR } });

        var bundle = await scope.ServiceProvider.GetRequiredService<IFhirBundleService>().CreatePreAuthRequestBundle(patient, coverage, ClinicPreFix.SFH, "response-1",
            request.ProviderDetails.License, request.InsurerDetails.License, claim.Id, patient.Id, provider.Id, insurer.Id, encounter.Id, coverage.Id, practitioner.Id, "PRV-1", false, null);

        var sent = bundle.Entry.Select(e => e.Resource).OfType<Claim>().Single();
        // The encounter reference is expected to be an absolute URL under the provider license
        // host, ending with the created Encounter id.
        Assert.Equal($"http://PRV-PROV0002.dhamani.om/Encounter/{encounter.Id}", ((ResourceReference)sent.GetExtension("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-encounter").Value).Reference);
        Assert.Equal("response-1", ((Identifier)sent.GetExtension("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-eligibility-response").Value).Value);
        Assert.NotNull(sent.GetExtension("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-prescriber"));
    }

    /// <summary>
    /// Needs no host, because FhirValidation is created directly and only writes to the console.
    /// </summary>
    [Fact]
    public async System.Threading.Tasks.Task ValidateResource_PrintsValidOrTheIssues()
    {
        var validation = new FhirValidation();
        // Task.Run puts the synchronous ValidateResource on the thread pool. Capture still sees
        // its output because Console.Out is process-wide.
        var valid = await CaptureConsoleAsync(() => System.Threading.Tasks.Task.Run(() => validation.ValidateResource(new Patient { Gender = AdministrativeGender.Female })));
        var invalid = await CaptureConsoleAsync(() => System.Threading.Tasks.Task.Run(() => validation.ValidateResource(new Observation())));

        Assert.Contains("Resource is valid.", valid);
        Assert.Contains("Validation failed:", invalid);
        Assert.Contains("Severity: Error", invalid);
        // Guards that issue details print as text and not as the type name of a string array.
        Assert.DoesNotContain("System.String[]", invalid);
    }

    /// <summary>
    /// Returns everything written to Console.Out while the action runs. The finally block restores
    /// the original writer even when the action throws, and in that case the exception propagates
    /// and the captured text is lost.
    /// </summary>
    internal static async Task<string> CaptureConsoleAsync(Func<System.Threading.Tasks.Task> action)
    {
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            await action();
        }
        finally
        {
            Console.SetOut(original);
        }
        return output.ToString();
    }
}
