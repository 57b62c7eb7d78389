/*
 * Drives the pre-authorization service against a JobHost. PreAuthRequest sends and saves a
 * pre-authorization, and PreAuthorizationPoll or SendPollRequestAsync then fetch and store its
 * adjudication. The tests read rows back from FHIRDbContext to see what was saved.
 * PreAuthorizeAsync is the shared first step. In both poll tests the first poll is expected to
 * return the adjudication and a second poll to find nothing more.
 */
using System.Text.Json;
using FHIRPackage.DbContexts;
using FHIRPackage.Dtos;
using FHIRPackage.Enums;
using FHIRPackage.Interfaces;
using FHIRPackage.ModelsBuilder;
using Hl7.Fhir.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FHIRPackage.Tests;

public class PreAuthorizationTests
{
    /// <summary>
    /// The request type is passed by its enum name as a string.
    /// </summary>
    internal static async Task<string> PreAuthorizeAsync(IServiceProvider services, CoverageEligibilityRequestDto request)
    {
        var response = await services.GetRequiredService<IPreAuthorization>().PreAuthRequest(request, "CivilIdBenefitsAndValidations");
        Assert.True(response.IsSuccess, response.Message);
        // SimplifiedResponse is serialized to JSON to read its PreAuthResponse property, which
        // holds the auth id. System.Text.Json writes the runtime type of an object value and keeps
        // the property names as declared.
        return JsonSerializer.SerializeToElement(response.SimplifiedResponse).GetProperty("PreAuthResponse").GetString();
    }

    [Fact]
    public async System.Threading.Tasks.Task PreAuthRequest_SavesThePreAuthorization_AndReusesTheEligibilityOfItsEncounter()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var authId = await PreAuthorizeAsync(scope.ServiceProvider, JobHost.Request(scope.ServiceProvider));

        var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
        // AsNoTracking makes the FHIR objects below come from what is stored in the database, not
        // from instances the context already tracks.
        var saved = await context.PreAuthReponses.AsNoTracking().SingleAsync(p => p.AuthIdBuilder == authId);
        Assert.Equal(authId, saved.ClaimResponse.Request.Identifier.Value);
        Assert.Equal("PRV-PROV0002", saved.ProviderOrganization.Identifier[0].Value);
        Assert.Equal("LICNS-00001", saved.InsurerLicense);
        Assert.NotNull(saved.CoveragePeriod.Start);
        // The saved task id must name a Task on the FHIR server with the code "poll".
        var task = await scope.ServiceProvider.GetRequiredService<IFhirDataService>().GetTask(saved.CreatedTaskId);
        Assert.Equal("poll", task.Code.Coding[0].Code);
        var item = await context.ClaimItems.SingleAsync(i => i.AuthIdBuilder == authId);
        // One item row per claim item, with the net value 25 and quantity 2 from JobHost.Request.
        Assert.Equal((25m, 2), (item.NetValue, item.QuantityValue));
        Assert.Equal([1], item.CareTeamSequence);

        // An empty national id alone makes eligibility fail, as
        // PreAuthorizations_AnswerTheEligibilityFailure shows. Success here therefore means the
        // eligibility of the saved encounter is reused rather than asked for again.
        var again = JobHost.Request(scope.ServiceProvider, "");
        again.CurrentEncounterId = saved.EncounterId;
        var secondAuthId = await PreAuthorizeAsync(scope.ServiceProvider, again);
        Assert.NotEqual(authId, secondAuthId);
    }

    [Theory]
    [InlineData("AXA-99213")]
    [InlineData(null)] // an item with its OSL and internal codes only
    public async System.Threading.Tasks.Task PreAuthorizationPoll_SavesTheAdjudication_ThenFindsNothingMore(string payerCode)
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var preAuthorization = scope.ServiceProvider.GetRequiredService<IPreAuthorization>();
        var request = JobHost.Request(scope.ServiceProvider);
        request.ClaimItems.Items[0].PayerCode = payerCode;
        var authId = await PreAuthorizeAsync(scope.ServiceProvider, request);

        var poll = await preAuthorization.PreAuthorizationPoll("LICNS-00001", authId);

        Assert.True(poll.IsSuccess, poll.Message);
        var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
        var saved = await context.PollResponses.Include(p => p.Items).SingleAsync(p => p.AuthIdBuilder == authId);
        Assert.Equal(poll.SimplifiedResponse, saved.ClaimResponseId);
        // A benefit of 45 plus a copay of 5 equals the item's 2 × 25.
        Assert.Equal((45m, 5m), (saved.BenefitAmount, saved.CopayAmount));
        Assert.True(DateTimeOffset.Parse(saved.PeriodStart) < DateTimeOffset.Parse(saved.PeriodEnd));
        var item = Assert.Single(saved.Items);
        Assert.Equal((1, 45m, "approved"), (item.ItemSequence, item.AdjudicationAmount, item.ItemExtensionCode));
        // The pre-authorization row is flagged as polled, and the second poll below finds no claim
        // response.
        Assert.True((await context.PreAuthReponses.AsNoTracking().SingleAsync(p => p.AuthIdBuilder == authId)).PollRequestDone);

        Assert.Equal("There is no Claim Response.", (await preAuthorization.PreAuthorizationPoll("LICNS-00001", authId)).Message);
        // An unknown auth id is reported with a message starting "No data found".
        Assert.StartsWith("No data found", (await preAuthorization.PreAuthorizationPoll("LICNS-00001", "unknown")).Message);
    }

    [Fact]
    public async System.Threading.Tasks.Task EligibilityPreAuthorization_AtTheInsurerEndpoint_IsPolledThere()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var preAuthorization = scope.ServiceProvider.GetRequiredService<IPreAuthorization>();
        var request = JobHost.Request(scope.ServiceProvider);
        // A care team and a diagnosis are added so the bundle includes those sections too.
        request.ClaimItems.CareTeams.Add(new CareTeamDto { Sequence = 1, ProviderReference = "Practitioner/1", RoleSystem = "http://example.om/role", RoleCode = "T13", QualificationSystem = "http://example.om/q", QualificationCode = "GS01" });
        request.ClaimDto.DiagnosisList.Add(new DiagnosisDto { Sequence = 1, System = "http://hl7.org/fhir/sid/icd-10-cm", Code = "R50.9", TypeSystem = "http://example.om/type", TypeCode = "principal" });

        var created = await preAuthorization.CreateCoverageEligibilityPreAuthorizationAsync(EligibilityRequestType.CivilIdBenefitsAndValidations, request);

        Assert.True(created.IsSuccess, created.Message);
        var task = Assert.IsType<SimplifiedTaskResponseDto>(created.SimplifiedResponse);
        // The returned PreAuthResponse holds bundle JSON, and its MessageHeader must carry the
        // poll-request event.
        Assert.Equal("poll-request", ((Coding)new Hl7.Fhir.Serialization.FhirJsonParser().Parse<Bundle>(task.PreAuthResponse).Entry.Select(e => e.Resource).OfType<MessageHeader>().Single().Event).Code);
        var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
        var saved = await context.PreAuthReponses.SingleAsync(p => p.TaskId == task.TaskId);
        Assert.Single(context.ClaimItems.Where(i => i.AuthIdBuilder == saved.AuthIdBuilder));
        // Rebuilds the poll bundle from the saved row alone. The Task owner reference must match
        // the fullUrl of an entry in that bundle.
        var rebuilt = new PollRequestBundleBuilder().RebuildFromTask(saved).Build();
        Assert.Contains(rebuilt.Entry, e => e.FullUrl == rebuilt.Entry.Select(r => r.Resource).OfType<Hl7.Fhir.Model.Task>().Single().Owner.Reference);

        var poll = await preAuthorization.SendPollRequestAsync(saved.AuthIdBuilder, "LICNS-00001");

        Assert.True(poll.IsSuccess, poll.Message);
        var answer = Assert.IsType<SimplifiedClaimResponseDto>(poll.SimplifiedResponse);
        Assert.Equal(("complete", 45m, saved.AuthIdBuilder), (answer.Outcome, answer.TotalAmount, answer.Request.Reference));
        var adjudications = Assert.Single(answer.Items).Adjudication.ToDictionary(a => a.CategoryCode, a => a.AmountValue);
        // Eligible 50 is 2 × 25. A benefit of 45 and a copay of 5 split that 50.
        Assert.Equal((50m, 45m, 5m), (adjudications["eligible"], adjudications["benefit"], adjudications["copay"]));
        Assert.True((await context.PreAuthReponses.AsNoTracking().SingleAsync(p => p.TaskId == task.TaskId)).ClaimResponseProcessed);
        Assert.Equal(answer.Id, (await context.PollResponses.SingleAsync(p => p.AuthIdBuilder == saved.AuthIdBuilder)).ClaimResponseId);
        // After the response has been processed, a second poll finds no ClaimResponse entry.
        Assert.Equal("No 'ClaimResponse' entry found in the response.", (await preAuthorization.SendPollRequestAsync(saved.AuthIdBuilder, "LICNS-00001")).Message);
        Assert.Equal("No claim found with ID: unknown", (await preAuthorization.SendPollRequestAsync("unknown", "LICNS-00001")).Message);
    }

    [Fact]
    public async System.Threading.Tasks.Task PreAuthorizations_AnswerTheEligibilityFailure()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var preAuthorization = scope.ServiceProvider.GetRequiredService<IPreAuthorization>();

        var combined = await preAuthorization.CreateCoverageEligibilityPreAuthorizationAsync(EligibilityRequestType.CivilIdValidations, JobHost.Request(scope.ServiceProvider, ""));
        var preAuth = await preAuthorization.PreAuthRequest(JobHost.Request(scope.ServiceProvider, ""), "CivilIdValidations");

        Assert.False(combined.IsSuccess);
        Assert.Contains("BV-00027", combined.Message);
        Assert.False(preAuth.IsSuccess);
        Assert.Contains("BV-00027", preAuth.Message);
    }

    /// <summary>
    /// With no InsurerEndpoint set, the endpoint is built from the insurer license as a host name
    /// label. "LICNS-00001" is a valid label, so the call goes on and fails only at the unknown id.
    /// A slash or an empty string is refused before anything is sent.
    /// </summary>
    [Theory]
    [InlineData("LICNS-00001", "No claim found with ID: unknown")]
    [InlineData("LICNS/00001", "An error occurred: Insurer license is not a valid host name label.")]
    [InlineData("", "An error occurred: Insurer license is not a valid host name label.")]
    public async System.Threading.Tasks.Task InsurerEndpoint_IsBuiltFromAHostNameLicence_WhenNoneIsSet(string insurerLicense, string message)
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
        (await context.DhamaniSettings.SingleAsync()).InsurerEndpoint = null;
        await context.SaveChangesAsync();

        var poll = await scope.ServiceProvider.GetRequiredService<IPreAuthorization>().SendPollRequestAsync("unknown", insurerLicense);

        Assert.Equal(message, poll.Message);
    }

    /// <summary>
    /// A second scope gives a fresh context, so the second half reads the stored JSON back rather
    /// than the instances added in the first half.
    /// </summary>
    [Fact]
    public async System.Threading.Tasks.Task PreAuthReponse_KeepsItsFhirObjectsAsJson()
    {
        await using var host = await JobHost.StartAsync();
        using (var scope = host.Scope())
        {
            var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
            context.PreAuthReponses.Add(new PreAuthReponse
            {
                AuthIdBuilder = "A-1",
                CoveragePeriod = new Period { Start = "2026-01-01", End = "2026-12-31" },
                ClaimResponse = new ClaimResponse
                {
                    Id = "cr-1", Status = FinancialResourceStatusCodes.Active, Type = new CodeableConcept("http://example.om/type", "professional"),
                    Use = ClaimUseCode.Preauthorization, Patient = new ResourceReference("Patient/1"), Created = "2026-12-10",
                    Insurer = new ResourceReference("Organization/2"), Outcome = ClaimProcessingCodes.Queued
                },
                ProviderOrganization = new Organization { Id = "p-1", Name = "Provider" }
            });
            await context.SaveChangesAsync();
        }
        using (var scope = host.Scope())
        {
            var saved = await scope.ServiceProvider.GetRequiredService<FHIRDbContext>().PreAuthReponses.SingleAsync(p => p.AuthIdBuilder == "A-1");
            // CoveragePeriodJson holds the serialized period, with the end date as a quoted
            // string.
            Assert.Contains("\"2026-12-31\"", saved.CoveragePeriodJson);
            Assert.Equal(("cr-1", ClaimProcessingCodes.Queued), (saved.ClaimResponse.Id, saved.ClaimResponse.Outcome));
            Assert.Equal("Provider", saved.ProviderOrganization.Name);
            // InsuranceOrganization was never set, so it must come back as null.
            Assert.Null(saved.InsuranceOrganization);
        }
    }
}
