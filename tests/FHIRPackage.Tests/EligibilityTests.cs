/*
 * Runs the coverage-eligibility service end to end. Each test starts its own JobHost, which has a
 * fresh in-memory SQLite database and its own in-process server, and resolves services from a DI
 * scope of that host, so no state carries from one test to the next. Requests come from
 * JobHost.Request and go through HandleEligibilityRequestAsync, CreatePatientAsync or
 * CreateBundleAsync. The assertions then read the returned DTOs, the bundle, and resources fetched
 * back from the FHIR server. CreateResourcesAsync builds the resources in the order each needs the
 * ids of the previous ones, and FhirServerAndBundleTests reuses it.
 */
using FHIRPackage.DbContexts;
using FHIRPackage.Dtos;
using FHIRPackage.Enums;
using FHIRPackage.Interfaces;
using FHIRPackage.Services;
using Hl7.Fhir.Model;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FHIRPackage.Tests;

public class EligibilityTests
{
    /// <summary>
    /// Resolves every service the package registers, including the concrete DhamaniSetting and
    /// FhirValidation types. The scope is needed because scoped services are resolved here.
    /// </summary>
    [Fact]
    public async System.Threading.Tasks.Task AddFhirServices_ResolvesEveryServiceFromAScope()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        // GetRequiredService throws for any type that has no registration, so a missing
        // registration fails the test at the type that lacks it.
        foreach (var service in new[] { typeof(Serilog.ILogger), typeof(DhamaniSetting), typeof(IFhirClient), typeof(IFhirDataService), typeof(FhirValidation),
                     typeof(IFhirBundleService), typeof(IFhirErrorHandler), typeof(ICoverageEligibilityService), typeof(IPreAuthorization),
                     typeof(IClaimRequestService), typeof(IClaimItemService), typeof(ICancelRequestService) })
        {
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(service));
        }
    }

    /// <summary>
    /// Happy path with the default civil-id request. The benefits request type is expected to
    /// return one benefit, the coverage class and the patient identifier in the simplified
    /// response.
    /// </summary>
    [Fact]
    public async System.Threading.Tasks.Task HandleEligibilityRequest_CivilIdWithBenefits_AnswersBenefitsCoverageAndPatient()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var response = await scope.ServiceProvider.GetRequiredService<ICoverageEligibilityService>()
            .HandleEligibilityRequestAsync(EligibilityRequestType.CivilIdBenefitsAndValidations, JobHost.Request(scope.ServiceProvider));

        Assert.True(response.IsSuccess, response.Message);
        var simplified = Assert.IsType<SimplifiedResponseDto>(response.SimplifiedResponse);
        Assert.True(simplified.CoverageInForce);
        Assert.Equal(15000m, Assert.Single(simplified.Benefits).AllowedValue);
        Assert.Equal("12345678", simplified.PatientIdentifier);
        Assert.Equal("656663", simplified.CoverageClass);
        // Assert.Same checks reference identity, so Data and Bundle must be one Bundle instance
        // and not two equal copies.
        Assert.Same(response.Data, response.Bundle);
        // Reads the patient back from the FHIR server by the id in the response, so the name
        // parts, period and telecom checked below are what was stored, not what the DTO held.
        var patient = await scope.ServiceProvider.GetRequiredService<IFhirDataService>().GetPatient(response.CoverageElegibility.PatientResource.Id);
        Assert.Equal("Al Balushi", patient.Name[0].Family);
        // The tuple compares three values in one assertion. Single() also fails if more than one
        // prefix or suffix was written.
        Assert.Equal(("Salim Al Balushi", "Mr", "Jr"), (simplified.PatientName, patient.Name[0].Prefix.Single(), patient.Name[0].Suffix.Single()));
        Assert.NotNull(patient.Name[0].Period.End);
        Assert.Equal(ContactPoint.ContactPointUse.Mobile, patient.Telecom[0].Use);
        Assert.Equal("prov", response.CoverageElegibility.ProviderResource.Identifier[0].Type.Coding[0].Code);
        // Single() requires exactly one Coverage entry in the bundle. Its first identifier must be
        // official with type code MR.
        var coverageIdentifier = response.Data.Entry.Select(e => e.Resource).OfType<Coverage>().Single().Identifier[0];
        Assert.Equal((Identifier.IdentifierUse.Official, "MR"), (coverageIdentifier.Use, coverageIdentifier.Type.Coding[0].Code));
    }

    /// <summary>
    /// Walks the error branches in sequence on one host. The patient count and the settings change
    /// at the end depend on what ran before them.
    /// </summary>
    [Fact]
    public async System.Threading.Tasks.Task HandleEligibilityRequest_ErrorBranches_AnswerTheirMessage()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var eligibility = scope.ServiceProvider.GetRequiredService<ICoverageEligibilityService>();

        var passport = JobHost.Request(scope.ServiceProvider);
        // The passport number is set but CountryCode is not, so the passport request is answered
        // with a message instead of being sent.
        passport.PatientDetails.PassportNumber = "P1234567";
        var noCountry = await eligibility.HandleEligibilityRequestAsync(EligibilityRequestType.PassportValidation, passport);
        Assert.Equal("Country Code on Eligibility with Passport is required", noCountry.Message);

        Assert.Equal("Eligibility request is required", (await eligibility.HandleEligibilityRequestAsync(EligibilityRequestType.CivilIdValidations, null)).Message);

        // The default request has no PolicyNumber, so the medical-record type is refused. A
        // Patient total of zero then shows that none of the three refused calls so far created a
        // Patient on the server.
        var noPolicy = await eligibility.HandleEligibilityRequestAsync(EligibilityRequestType.MRValidation, JobHost.Request(scope.ServiceProvider));
        Assert.Equal("Policy Number is required", noPolicy.Message);
        Assert.Equal(0, (await scope.ServiceProvider.GetRequiredService<IFhirClient>().GetAllAsync<Bundle>("Patient")).Total);

        // An empty national id gets through local checks and is refused by the server. The test
        // expects that server error code to appear in the message.
        var refused = await eligibility.HandleEligibilityRequestAsync(EligibilityRequestType.CivilIdValidations, JobHost.Request(scope.ServiceProvider, ""));
        Assert.False(refused.IsSuccess);
        Assert.Contains("BV-00027", refused.Message);

        // A message bundle with no entries must give exactly one error, the one about the missing
        // header. The collection expression compares the whole list.
        var outcome = await eligibility.ProcessBundleResponseAsync(new Bundle { Type = Bundle.BundleType.Message });
        Assert.False(outcome.IsSuccess);
        Assert.Equal(["The message has no MessageHeader."], outcome.Errors);

        var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
        // Points ApiAddress at a path the server does not map, so the send gets HTTP 404. The
        // expected message is the fixed prefix followed by the reason phrase "Not Found". The
        // change is saved before the call.
        context.DhamaniSettings.Single().ApiAddress = host.StubUrl + "/missing";
        await context.SaveChangesAsync();
        var notFound = await eligibility.ProcessBundleResponseAsync(new Bundle { Type = Bundle.BundleType.Message });
        Assert.Equal("Error sending eligibility request: Not Found", notFound.Message);
    }

    /// <summary>
    /// All four identifier fields are filled in below, so the identifier that ends up on the
    /// patient shows which one each request type picks.
    /// </summary>
    [Theory]
    [InlineData(EligibilityRequestType.CivilIdValidations, "http://dhamani.om/identifier/nationalid", "12345678")]
    [InlineData(EligibilityRequestType.MRDiscovery, "http://dhamani.om/identifier/medicalrecord", "POL-7")]
    [InlineData(EligibilityRequestType.PassportValidation, "http://dhamani.om/identifier/passportnumber", "P1234567")]
    [InlineData(EligibilityRequestType.BirthCertificateValidationAndBenefits, "http://dhamani.om/identifier/birthcertificate", "BC-99")]
    public async System.Threading.Tasks.Task CreatePatient_TakesTheIdentifierOfTheRequestKind(EligibilityRequestType requestType, string system, string value)
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var details = JobHost.Request(scope.ServiceProvider).PatientDetails;
        details.PolicyNumber = "POL-7";
        details.PassportNumber = "P1234567";
        details.CountryCode = "OM";
        details.BirthDateCertificate = "BC-99";

        var patient = await scope.ServiceProvider.GetRequiredService<ICoverageEligibilityService>().CreatePatientAsync(details, requestType);

        // Assert.Single also proves that none of the other three values was added as a second
        // identifier.
        var identifier = Assert.Single(patient.Identifier);
        Assert.Equal((system, value), (identifier.System, identifier.Value));
        // Only the passport case is expected to carry an extension on its identifier.
        Assert.Equal(requestType == EligibilityRequestType.PassportValidation, identifier.Extension.Any());
    }

    /// <summary>
    /// The expected purposes are enum names, sorted and joined with spaces, so the order in which
    /// the service adds them does not matter. For example, CivilIdBenefitsAndValidations yields
    /// Validation and Benefits, which sort to "Benefits Validation".
    /// </summary>
    [Theory]
    [InlineData(EligibilityRequestType.CivilIdValidations, "Validation")]
    [InlineData(EligibilityRequestType.CivilIdBenefitsAndValidations, "Benefits Validation")]
    [InlineData(EligibilityRequestType.CivilIdDiscovery, "Discovery")]
    [InlineData(EligibilityRequestType.MRValidationAndBenefits, "Benefits Validation")]
    [InlineData(EligibilityRequestType.BirthCertificateDiscovery, "Discovery")]
    [InlineData(EligibilityRequestType.PassportValidation, "Validation")]
    [InlineData(EligibilityRequestType.PassportValidationAndBenefits, "Benefits Validation")]
    [InlineData(EligibilityRequestType.PassportDiscovery, "Discovery")]
    public async System.Threading.Tasks.Task CreateBundle_AsksThePurposesOfTheRequestKind(EligibilityRequestType requestType, string purposes)
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var eligibility = scope.ServiceProvider.GetRequiredService<ICoverageEligibilityService>();
        var request = JobHost.Request(scope.ServiceProvider);
        // Real resources are created first so the bundle can refer to ids that exist on the
        // server.
        var (patient, provider, insurer, coverage, eligibilityRequest) = await CreateResourcesAsync(eligibility, request);

        var bundle = await eligibility.CreateBundleAsync(request.ClinicCodePreFix, request.ProviderDetails.License, request.InsurerDetails.License, false, null,
            requestType, eligibilityRequest.Id, coverage.Id, patient.Id, provider.Id, insurer.Id, "12345678");

        var sent = bundle.Entry.Select(e => e.Resource).OfType<CoverageEligibilityRequest>().Single();
        Assert.Equal(purposes, string.Join(" ", sent.Purpose.Select(p => p.ToString()).Order()));
        // The cast requires the first entry to be the MessageHeader. Its event coding must carry
        // the eligibility-request code.
        Assert.Equal("eligibility-request", ((Coding)((MessageHeader)bundle.Entry[0].Resource).Event).Code);
    }

    /// <summary>
    /// Shared helper. The patient, provider and insurer come first because CoverageDto needs the
    /// patient and insurer ids, and the eligibility request needs all of the ids. It writes those
    /// ids into request.CoverageDto, so the caller's request is changed.
    /// </summary>
    internal static async Task<(Patient, Organization, Organization, Coverage, CoverageEligibilityRequest)> CreateResourcesAsync(
        ICoverageEligibilityService eligibility, CoverageEligibilityRequestDto request)
    {
        // The patient is always made with the civil-id type, so its identifier is the national id
        // whatever request type the caller later uses.
        var patient = await eligibility.CreatePatientAsync(request.PatientDetails, EligibilityRequestType.CivilIdValidations);
        // The second argument is false for the provider and true for the insurer.
        var provider = await eligibility.CreateOrganizationAsync(request.ProviderDetails, false);
        var insurer = await eligibility.CreateOrganizationAsync(request.InsurerDetails, true);
        request.CoverageDto.PatientId = patient.Id;
        request.CoverageDto.InsurerId = insurer.Id;
        request.CoverageDto.ProviderLicense = request.ProviderDetails.License;
        var coverage = await eligibility.CreateCoverageAsync(request.CoverageDto);
        var eligibilityRequest = await eligibility.CreateCoverageEligibilityRequestAsync(request.BusinessArrangement, request.EligibilityRequestPurpose,
            request.ProcessPriority, patient.Id, provider.Id, insurer.Id, coverage.Id, request.ProviderDetails.License);
        return (patient, provider, insurer, coverage, eligibilityRequest);
    }
}
