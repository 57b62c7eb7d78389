// The caller's part: a provider's web app registers FHIRPackage with AddFhirServices, keeps its data in SQLite
// here instead of SQL Server, points the active DhamaniSetting at the stand-in (stubs/DhamaniStub) and runs
// every job of shared/JOBS.md in order, printing what each returns.
// Run: dotnet run --project example -- http://127.0.0.1:5080
using System.Text.Json;
using FHIRPackage;
using FHIRPackage.DbContexts;
using FHIRPackage.Dtos;
using FHIRPackage.Enums;
using FHIRPackage.Extensions;
using FHIRPackage.Interfaces;
using FHIRPackage.Services;
using Hl7.Fhir.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using static FHIRPackage.Extensions.ErrorHandlingMiddleware;

var stub = (args.FirstOrDefault() ?? "http://127.0.0.1:5080").TrimEnd('/');
Directory.SetCurrentDirectory(AppContext.BaseDirectory); // wwwroot/files/CMA.pdf is read from here

var builder = WebApplication.CreateBuilder(args);
// Registers the package's services; the two RemoveAll calls below drop any database options
// registered for FHIRDbContext, so only the SQLite configuration applies.
builder.Services.AddFhirServices(builder.Configuration, builder.Host);
// An in-memory SQLite database lives only while its connection stays open. It is opened once here
// and this same connection is handed to every FHIRDbContext, so each scope sees the tables and
// rows made at startup rather than an empty database of its own.
var connection = new SqliteConnection("Data Source=:memory:");
connection.Open();
builder.Services.RemoveAll<DbContextOptions<FHIRDbContext>>();
// EF Core applies every registered IDbContextOptionsConfiguration when it builds options, so
// keeping the earlier one would configure a second database provider beside SQLite.
builder.Services.RemoveAll<IDbContextOptionsConfiguration<FHIRDbContext>>();
builder.Services.AddDbContext<FHIRDbContext>(options => options.UseSqlite(connection));
// Port 0 lets the operating system pick a free port; the real address is only known once the
// server has started, so job 16 reads app.Urls after StartAsync.
builder.WebHost.UseUrls("http://127.0.0.1:0");
var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
    // Builds the schema straight from the model, without migrations, on the shared connection.
    context.Database.EnsureCreated();
    // The run's only setting row, active and in sandbox mode, with the FHIR server and both
    // $process-message endpoints on the exchange; job 18 reads it back with Single and flips its
    // flags.
    context.DhamaniSettings.Add(new DhamaniSetting
    {
        IsActive = true,
        IsSandbox = true,
        FhirServer = stub + "/fhir",
        ApiAddress = stub + "/$process-message",
        InsurerEndpoint = stub + "/integrator/$process-message",
        ClientCertSubjectCN = "prv-prov0002.example.om",
        AccessKey = "example-access-key"
    });
    context.SaveChanges();
}

void Print(string job, object result) =>
    Console.WriteLine($"== {job}\n{JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })}");

// Shows four fields only, so the response's FHIR bundle and eligibility resources stay out of the
// output.
void PrintResponse(string job, BundleResponseDto response) =>
    Print(job, new { response.IsSuccess, response.Message, response.Errors, response.SimplifiedResponse });

// Builds a fresh request on the scope's context and logger for each call, with one patient and one
// claim item; passing an empty nationalId gives the patient no civil id, which the error cases
// rely on.
CoverageEligibilityRequestDto Request(IServiceProvider services, string nationalId = "12345678")
{
    var request = new CoverageEligibilityRequestDto(services.GetRequiredService<FHIRDbContext>(), services.GetRequiredService<Serilog.ILogger>());
    // Job 18 expects UpdateInsurer to throw InvalidOperationException when no setting is active,
    // so Request only works while the startup row is active.
    request.UpdateInsurer(Insurer.AXA);
    request.PatientDetails = new PatientDetailsDto
    {
        NationalId = nationalId, FamilyName = "Al Balushi", GivenName = "Salim", Prefix = "Mr", Suffix = "Jr",
        MobileNumber = "+96891234567", BirthDate = "1985-04-12", Gender = AdministrativeGender.Male
    };
    request.ClaimItems.Items.Add(new ClaimItemDto
    {
        Sequence = 1, OslSystem = "http://dhamani.om/terminology/CodeSystem/osl", OslCode = "99213", OslDisplay = "Office visit",
        InternalCodeSystem = "http://prv-prov0002.dhamani.om/services", InternalCode = "CONS-01", InternalDisplay = "Consultation",
        PayerCodeSystem = "http://axa.dhamani.om/services", PayerCode = "AXA-99213", PayerDisplay = "Consultation",
        UnitPriceValue = 25m, NetValue = 25m, PatientShareValue = 5m, PayerShareValue = 20m, QuantityValue = 2
    });
    return request;
}

// Job 1: every service resolves from a scope
using (var scope = app.Services.CreateScope())
{
    var services = new[] { typeof(Serilog.ILogger), typeof(DhamaniSetting), typeof(IFhirClient), typeof(IFhirDataService), typeof(FhirValidation),
        typeof(IFhirBundleService), typeof(FhirBundleService), typeof(IFhirErrorHandler), typeof(ICoverageEligibilityService), typeof(IPreAuthorization),
        typeof(IClaimRequestService), typeof(IClaimItemService), typeof(ICancelRequestService) };
    // GetRequiredService throws on the first type that is not registered, so job 1 either lists
    // all thirteen or stops; each type's name maps to the name of the class actually resolved.
    Print("1 AddFhirServices", services.ToDictionary(s => s.Name, s => scope.ServiceProvider.GetRequiredService(s).GetType().Name));
}

// Declared outside the scope so job 12 can look up this patient after the scope is disposed.
string patientId;
using (var scope = app.Services.CreateScope())
{
    // Job 2: eligibility
    var eligibility = scope.ServiceProvider.GetRequiredService<ICoverageEligibilityService>();
    var civilId = await eligibility.HandleEligibilityRequestAsync(EligibilityRequestType.CivilIdBenefitsAndValidations, Request(scope.ServiceProvider));
    PrintResponse("2 eligibility, civil id validation and benefits", civilId);
    // The ?. leaves patientId null when the response carries no eligibility resource.
    patientId = civilId.CoverageElegibility?.PatientResource.Id;
    // One passport request is reused; the second call differs only by its cleared country code and
    // its request type.
    var passport = Request(scope.ServiceProvider);
    passport.PatientDetails.PassportNumber = "P1234567";
    passport.PatientDetails.CountryCode = "OM";
    PrintResponse("2 eligibility, passport", await eligibility.HandleEligibilityRequestAsync(EligibilityRequestType.PassportValidationAndBenefits, passport));
    passport.PatientDetails.CountryCode = null;
    PrintResponse("2 eligibility, passport without country code", await eligibility.HandleEligibilityRequestAsync(EligibilityRequestType.PassportValidation, passport));
    PrintResponse("2 eligibility, MR without policy number", await eligibility.HandleEligibilityRequestAsync(EligibilityRequestType.MRValidation, Request(scope.ServiceProvider)));
    // If the patient reaches the exchange with no identifier value, Exchange.Eligibility answers
    // with outcome error and code BV-00027.
    PrintResponse("2 eligibility, empty civil id", await eligibility.HandleEligibilityRequestAsync(EligibilityRequestType.CivilIdValidations, Request(scope.ServiceProvider, "")));
}

// Carried across scopes: authId for jobs 4 and 10, secondAuthId for jobs 10 and 11, and
// claimResponseId for jobs 7 to 9.
string authId, secondAuthId, claimResponseId;
using (var scope = app.Services.CreateScope())
{
    // Job 3: pre-authorization through the Dhamani API, then again on the eligibility answer of its encounter
    var preAuthorization = scope.ServiceProvider.GetRequiredService<IPreAuthorization>();
    var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
    // Serializes the runtime type of whatever SimplifiedResponse holds and reads its
    // PreAuthResponse as a string; GetProperty throws KeyNotFoundException when the property is
    // absent.
    string AuthIdOf(BundleResponseDto response) => JsonSerializer.SerializeToElement(response.SimplifiedResponse).GetProperty("PreAuthResponse").GetString();
    var preAuth = await preAuthorization.PreAuthRequest(Request(scope.ServiceProvider), "CivilIdBenefitsAndValidations");
    PrintResponse("3 pre-authorization", preAuth);
    authId = AuthIdOf(preAuth);
    // Single throws unless exactly one saved row carries this auth id; that row supplies the
    // encounter and insurer licence used next.
    var saved = context.PreAuthReponses.Single(p => p.AuthIdBuilder == authId);
    var again = Request(scope.ServiceProvider);
    // Only the encounter id differs from the first request.
    again.CurrentEncounterId = saved.EncounterId;
    var secondPreAuth = await preAuthorization.PreAuthRequest(again, "CivilIdBenefitsAndValidations");
    PrintResponse($"3 pre-authorization on the eligibility of encounter {saved.EncounterId}", secondPreAuth);
    secondAuthId = AuthIdOf(secondPreAuth);

    // Job 4: its poll
    var poll = await preAuthorization.PreAuthorizationPoll(saved.InsurerLicense, authId);
    PrintResponse("4 pre-authorization poll", poll);
    // The cast throws InvalidCastException unless the poll stored a string here; jobs 7 to 9 build
    // on that claim response id.
    claimResponseId = (string)poll.SimplifiedResponse;
    PrintResponse("4 pre-authorization poll, nothing queued", await preAuthorization.PreAuthorizationPoll(saved.InsurerLicense, authId));
    PrintResponse("4 pre-authorization poll, unknown auth id", await preAuthorization.PreAuthorizationPoll(saved.InsurerLicense, "unknown"));

    // Job 5: eligibility and pre-authorization in one call, sent to the insurer endpoint
    var request = Request(scope.ServiceProvider);
    request.ClaimItems.CareTeams.Add(new CareTeamDto
    {
        Sequence = 1, ProviderReference = "http://PRV-PROV0002.dhamani.om/Practitioner/PRV-21391023",
        RoleSystem = "http://dhamani.om/terminology/CodeSystem/practitioner-role", RoleCode = "T13",
        QualificationSystem = "http://dhamani.om/terminology/CodeSystem/practice-codes", QualificationCode = "GS01"
    });
    request.ClaimDto.SupportingInfos.Add(new SupportingInfoDto
    {
        Sequence = 1, CategorySystem = "http://dhamani.om/terminology/CodeSystem/claim-information-category",
        CategoryCode = ClaimInformationCategory.chiefComplaint.ToFriendlyString(), ValueString = "Fever for three days"
    });
    request.ClaimDto.DiagnosisList.Add(new DiagnosisDto
    {
        Sequence = 1, System = "http://hl7.org/fhir/sid/icd-10-cm", Code = "R50.9",
        TypeSystem = "http://dhamani.om/terminology/CodeSystem/diagnosis-type", TypeCode = DiagnosisType.principal.ToString()
    });
    var insurerPreAuth = await preAuthorization.CreateCoverageEligibilityPreAuthorizationAsync(EligibilityRequestType.CivilIdBenefitsAndValidations, request);
    PrintResponse("5 eligibility and pre-authorization", insurerPreAuth);
    // The hard cast expects a SimplifiedTaskResponseDto and throws for any other type; its TaskId
    // then finds the saved row with Single.
    var taskId = ((SimplifiedTaskResponseDto)insurerPreAuth.SimplifiedResponse).TaskId;
    var insurerAuth = context.PreAuthReponses.Single(p => p.TaskId == taskId);
    PrintResponse("5 eligibility and pre-authorization, empty civil id",
        await preAuthorization.CreateCoverageEligibilityPreAuthorizationAsync(EligibilityRequestType.CivilIdValidations, Request(scope.ServiceProvider, "")));

    // Job 6: its poll at the insurer endpoint
    PrintResponse("6 poll at the insurer endpoint", await preAuthorization.SendPollRequestAsync(insurerAuth.AuthIdBuilder, insurerAuth.InsurerLicense));
    PrintResponse("6 poll at the insurer endpoint, unknown auth id", await preAuthorization.SendPollRequestAsync("unknown", insurerAuth.InsurerLicense));
}

using (var scope = app.Services.CreateScope())
{
    // Jobs 7 to 9: the claim built from the approved pre-authorization of job 4, sent and polled
    var claims = scope.ServiceProvider.GetRequiredService<IClaimRequestService>();
    // Built on the claim response id from job 4's poll, so this job depends on that poll having
    // delivered one.
    var claim = await claims.CreateClaimRequestAsync(claimResponseId, Request(scope.ServiceProvider));
    // Single needs exactly one Claim in the built bundle, and Insurance[0] below needs at least
    // one insurance entry.
    var claimResource = claim.Data.Entry.Select(e => e.Resource).OfType<Claim>().Single();
    Print("7 claim request", new
    {
        claim.IsSuccess, Entries = claim.Data.Entry.Select(e => e.Resource.TypeName), Use = claimResource.Use?.ToString(),
        PreAuthRef = claimResource.Insurance[0].PreAuthRef, Items = claimResource.Item.Select(i => new { i.Sequence, Net = i.Net.Value }), Total = claimResource.Total.Value
    });
    PrintResponse("8 claim sent", await claims.SendClaimRequest(claim.Data, claimResponseId));
    // Printed with Print rather than PrintResponse, so every public property of the poll's result
    // is shown.
    Print("9 claim poll", await claims.SendPollRequestAsync(claimResponseId));

    // Job 10: the saved items
    var items = scope.ServiceProvider.GetRequiredService<IClaimItemService>();
    Print("10 claim items", (await items.GetClaimItemsByAuthId(authId)).Select(i => new { i.Sequence, i.InternalCode, i.NetValue, i.QuantityValue }));
    PrintResponse("10 poll response items", await items.GetPollResponseItems(authId));
    // The same lookup for secondAuthId, which no poll in job 4 named.
    PrintResponse("10 poll response items, not polled", await items.GetPollResponseItems(secondAuthId));

    // Job 11: cancel
    var cancel = scope.ServiceProvider.GetRequiredService<ICancelRequestService>();
    // Exchange.Cancel completes the Task only for an authorization id it recorded when queuing a
    // pre-authorization and rejects any other id, as the unknown id below shows.
    var cancelled = await cancel.CancelRequest(secondAuthId, Provider.GoldenMedicalCenter, Insurer.AXA, TaskReasonCode.NP);
    // The answer bundle is expected as FHIR JSON in SimplifiedResponse. Task is written in full
    // because System.Threading.Tasks.Task is also in scope. Single needs exactly one Task.
    var cancelTask = new Hl7.Fhir.Serialization.FhirJsonParser().Parse<Bundle>((string)cancelled.SimplifiedResponse).Entry.Select(e => e.Resource).OfType<Hl7.Fhir.Model.Task>().Single();
    Print("11 cancel", new { cancelled.IsSuccess, TaskStatus = cancelTask.Status?.ToString(), Focus = cancelTask.Focus.Identifier.Value });
    PrintResponse("11 cancel, unknown auth id", await cancel.CancelRequest("unknown", Provider.GoldenMedicalCenter, Insurer.AXA, TaskReasonCode.NP));
}

using (var scope = app.Services.CreateScope())
{
    // Job 12: FHIR server access
    var fhirClient = scope.ServiceProvider.GetRequiredService<IFhirClient>();
    var dataService = scope.ServiceProvider.GetRequiredService<IFhirDataService>();
    // The server assigns the Id used by update, read and delete below; the licence identifier is
    // what GetPractitionerByCustomId searches for.
    var practitioner = await fhirClient.CreateAsync(new Practitioner
    {
        Identifier = [new Identifier("http://dhamani.om/license/practitioner-license", "PRV-21391023")],
        Name = [new HumanName { Family = "Haddad", Given = ["Samir"] }]
    });
    practitioner.Active = true;
    var updated = await fhirClient.UpdateAsync(practitioner);
    var read = await fhirClient.ReadAsync<Practitioner>("Practitioner", practitioner.Id);
    var byLicence = await dataService.GetPractitionerByCustomId("PRV-21391023");
    // Counted before the delete, so the total includes this practitioner.
    var all = await fhirClient.GetAllAsync<Bundle>("Practitioner");
    // A value set holding the single code op of the claim-subtype system, so op validates against
    // it and xx does not.
    await fhirClient.CreateAsync(new ValueSet
    {
        Url = "http://dhamani.om/terminology/ValueSet/claim-subtype",
        Status = PublicationStatus.Active,
        Compose = new ValueSet.ComposeComponent
        {
            Include = [new ValueSet.ConceptSetComponent
            {
                System = "http://dhamani.om/terminology/CodeSystem/claim-subtype",
                Concept = [new ValueSet.ConceptReferenceComponent { Code = "op" }]
            }]
        }
    });
    var validCode = await fhirClient.ValidateCodeAsync("op", "http://dhamani.om/terminology/CodeSystem/claim-subtype", "http://dhamani.om/terminology/ValueSet/claim-subtype");
    var invalidCode = await fhirClient.ValidateCodeAsync("xx", "http://dhamani.om/terminology/CodeSystem/claim-subtype", "http://dhamani.om/terminology/ValueSet/claim-subtype");
    var capabilities = await fhirClient.GetConformanceStatementAsync();
    // The awaits inside the anonymous object below run after this delete, in the order written.
    await fhirClient.DeleteAsync<Practitioner>(practitioner.Id);
    Print("12 FHIR server access", new
    {
        Created = practitioner.Id, UpdatedVersion = updated.Meta.VersionId, ReadActive = read.Active, ByLicence = byLicence?.Id,
        PractitionersStored = all.Total, NextEncounterId = await fhirClient.GetNextSequentialIdAsync<Encounter>("Encounter"),
        ValidCode = validCode.GetSingleValue<FhirString>("message").Value, InvalidCode = invalidCode.GetSingleValue<FhirString>("message").Value,
        StoredTypes = capabilities.Rest[0].Resource.Select(r => r.Type).ToList(),
        Patient = (await dataService.GetPatient(patientId)).Name[0].Family
    });
}

using (var scope = app.Services.CreateScope())
{
    // Jobs 13 and 14: an eligibility message built, sent and its answer handled, step by step
    var eligibility = scope.ServiceProvider.GetRequiredService<ICoverageEligibilityService>();
    var bundleService = scope.ServiceProvider.GetRequiredService<IFhirBundleService>();
    // Each create returns a resource whose Id later steps need. So the patient and both
    // organizations come first (false for the provider, true for the insurer). Their ids are then
    // copied onto CoverageDto before the coverage is made, and the eligibility request and bundle
    // take them all.
    async Task<HttpResponseMessage> SendEligibilityAsync(CoverageEligibilityRequestDto request)
    {
        // Always a civil id validation, whatever the national id.
        var patient = await eligibility.CreatePatientAsync(request.PatientDetails, EligibilityRequestType.CivilIdValidations);
        var provider = await eligibility.CreateOrganizationAsync(request.ProviderDetails, false);
        var insurer = await eligibility.CreateOrganizationAsync(request.InsurerDetails, true);
        request.CoverageDto.PatientId = patient.Id;
        request.CoverageDto.InsurerId = insurer.Id;
        request.CoverageDto.ProviderLicense = request.ProviderDetails.License;
        var coverage = await eligibility.CreateCoverageAsync(request.CoverageDto);
        var eligibilityRequest = await eligibility.CreateCoverageEligibilityRequestAsync(request.BusinessArrangement, request.EligibilityRequestPurpose,
            request.ProcessPriority, patient.Id, provider.Id, insurer.Id, coverage.Id, request.ProviderDetails.License);
        var bundle = await bundleService.CreateEligibilityRequestCivilIdValidationsBundle(request.ClinicCodePreFix, request.ProviderDetails.License,
            request.InsurerDetails.License, eligibilityRequest.Id, coverage.Id, patient.Id, provider.Id, insurer.Id, request.PatientDetails.NationalId, false, null);
        return await bundleService.SendBundleAsync(await bundleService.SerializeBundleToJsonAsync(bundle));
    }
    await bundleService.HandledhamaniResponse(await SendEligibilityAsync(Request(scope.ServiceProvider)));
    // Printed only after the call returns, so it shows that the covered patient's answer was
    // handled without an exception.
    Print("13 HandledhamaniResponse, covered patient", "returned");
    var refused = await SendEligibilityAsync(Request(scope.ServiceProvider, ""));
    // Read before the handler runs, so the same JSON can go to HandleErrors in job 14.
    var refusedJson = await refused.Content.ReadAsStringAsync();
    try
    {
        await bundleService.HandledhamaniResponse(refused);
    }
    catch (Exception ex)
    {
        // Any exception type is caught, and only its message is printed.
        Print("13 HandledhamaniResponse, refused patient", ex.Message);
    }
    Console.WriteLine("== 14 HandleErrors");
    scope.ServiceProvider.GetRequiredService<IFhirErrorHandler>().HandleErrors(refusedJson);

    // Job 15: validation against the R4 specification
    Console.WriteLine("== 15 ValidateResource");
    scope.ServiceProvider.GetRequiredService<FhirValidation>().ValidateResource(new Patient { Id = "p1", Gender = AdministrativeGender.Female });
}

// Jobs 16 and 17: the error middleware and the HTTP session logging, in the app's own pipeline
app.UseCustomErrorHandling();
// Added after the error middleware and before the endpoint, so the error middleware wraps both;
// both must be in place before StartAsync.
app.UseSeqLog();
// Id 1 answers 200; any other id throws NotFoundException for the error middleware to turn into
// the response that job 16 prints.
app.MapGet("/claims/{id}", (string id) => id == "1" ? Results.Ok(id) : throw new NotFoundException($"Claim {id} not found."));
// StartAsync returns once the server is listening, so the program can call its own endpoint and
// then stop it.
await app.StartAsync();
using (var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) })
{
    var answer = await http.GetAsync("/claims/7");
    Print("16 UseCustomErrorHandling", new { Status = (int)answer.StatusCode, answer.Content.Headers.ContentType?.MediaType, Body = await answer.Content.ReadAsStringAsync() });
    Print("17 UseSeqLog", (int)(await http.GetAsync("/claims/1")).StatusCode);
}
// Job 18 only needs the service provider, which stays usable after the stop.
await app.StopAsync();

using (var scope = app.Services.CreateScope())
{
    // Job 18: licence lookups, with the sandbox setting, then a production one, then none
    var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
    // The row added at startup and the same tracked entity Lookups reads, so each flag change
    // below shows in later calls.
    var setting = context.DhamaniSettings.Single();
    // A function rather than a value, so each call builds the lookups again under the setting's
    // current flags.
    object Lookups() => new
    {
        Insurer = new OrganizationDetailsDto(Insurer.Metlife, setting),
        Payer = new OrganizationDetailsDto(Payer.TakafulOmanInsurance, setting),
        Provider = new OrganizationDetailsDto(Provider.SyvelorHospital, setting),
        SubType = $"{ClaimSubType.emr.ToCode()} {ClaimSubType.emr.ToDisplay()}",
        Category = ClaimInformationCategory.vitalSignSystolic.ToFriendlyString()
    };
    var request = Request(scope.ServiceProvider);
    // Provider and payer change after Request has set the insurer, so InsurerDetails keeps the
    // insurer from Request.
    request.UpdateProvider(Provider.EliteHospital);
    request.UpdatePayer(Payer.Cigna);
    Print("18 licences, sandbox", new { Lookups = Lookups(), request.ProviderDetails, request.InsurerDetails, request.PayerDetails });
    setting.IsSandbox = false;
    context.SaveChanges();
    // Called again so ProviderDetails is rebuilt after the switch; only it is printed, since
    // insurer and payer details were not rebuilt.
    request.UpdateProvider(Provider.EliteHospital);
    Print("18 licences, production", new { Lookups = Lookups(), request.ProviderDetails });
    setting.IsActive = false;
    context.SaveChanges();
    try
    {
        // Only InvalidOperationException is caught; any other exception ends the program.
        request.UpdateInsurer(Insurer.OQIC);
    }
    catch (InvalidOperationException ex)
    {
        Print("18 licences, no active setting", ex.Message);
    }
    // Restores the startup values, active and sandbox.
    setting.IsActive = true;
    setting.IsSandbox = true;
    context.SaveChanges();
}
