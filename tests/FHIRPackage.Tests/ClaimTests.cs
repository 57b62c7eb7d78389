/*
 * End-to-end tests of the claim flow against a host started by JobHost. A pre-authorization is
 * made and polled, and the poll's ClaimResponse id feeds CreateClaimRequestAsync. The built Bundle
 * is sent with SendClaimRequest and then polled with SendPollRequestAsync. Each test starts its
 * own host, resolves the services from one scope, and reads saved rows through FHIRDbContext from
 * that scope. Other tests cover the claim items kept for an auth id, cancellation through
 * ICancelRequestService, and how the IsSandbox flag in DhamaniSettings changes the built claim.
 */
using FHIRPackage.DbContexts;
using FHIRPackage.Dtos;
using FHIRPackage.Enums;
using FHIRPackage.Interfaces;
using Hl7.Fhir.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FHIRPackage.Tests;

public class ClaimTests
{
    // A pre-authorization approved at its poll: its auth id and the ClaimResponse id the poll saved.
    private static async Task<(string AuthId, string ClaimResponseId)> ApprovedPreAuthorizationAsync(IServiceProvider services, CoverageEligibilityRequestDto? request = null)
    {
        // A null request falls back to JobHost.Request. The assertion on poll.IsSuccess comes
        // before the string cast, so a failed poll is reported with its message rather than as a
        // cast error.
        var authId = await PreAuthorizationTests.PreAuthorizeAsync(services, request ?? JobHost.Request(services));
        var poll = await services.GetRequiredService<IPreAuthorization>().PreAuthorizationPoll("LICNS-00001", authId);
        Assert.True(poll.IsSuccess, poll.Message);
        return (authId, (string)poll.SimplifiedResponse);
    }

    [Fact]
    public async System.Threading.Tasks.Task Claim_IsBuiltFromTheApprovedPreAuthorization_SentAndPolled()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var claims = scope.ServiceProvider.GetRequiredService<IClaimRequestService>();
        var (authId, claimResponseId) = await ApprovedPreAuthorizationAsync(scope.ServiceProvider);

        // The claim is built from the ClaimResponse id, not the auth id; the auth id is expected
        // back in the claim's PreAuthRef.
        var built = await claims.CreateClaimRequestAsync(claimResponseId, JobHost.Request(scope.ServiceProvider));

        Assert.True(built.IsSuccess, built.Message);
        var claim = built.Data.Entry.Select(e => e.Resource).OfType<Claim>().Single();
        Assert.Equal(ClaimUseCode.Claim, claim.Use);
        Assert.Contains(authId, claim.Insurance[0].PreAuthRef);
        // The benefit extension carries 45, while the single item's net is 50. The claim poll
        // below expects the same split: 45 approved plus 5 copay gives the 50 eligible.
        Assert.Equal(45m, ((Money)claim.Extension.Single(e => e.Url.EndsWith("extension-benefit")).Value).Value);
        Assert.Equal([1], claim.Item.Select(i => i.Sequence));
        Assert.Equal(50m, claim.Item[0].Net.Value);
        Assert.Equal("http://PRV-PROV0002.dhamani.om/identifier/Claim", claim.Identifier[0].System);
        // The whole entry order is compared: MessageHeader, Claim, Patient, two Organizations,
        // Coverage, Encounter, Practitioner. Any reordering or extra entry fails the test.
        Assert.Equal(["MessageHeader", "Claim", "Patient", "Organization", "Organization", "Coverage", "Encounter", "Practitioner"], built.Data.Entry.Select(e => e.Resource.TypeName));

        // Sending is keyed by the same ClaimResponse id. It must answer "Queued" and leave exactly
        // one ClaimRequestResposes row for that id.
        var sent = await claims.SendClaimRequest(built.Data, claimResponseId);

        Assert.True(sent.IsSuccess, sent.Message);
        Assert.Equal("Queued", Assert.IsType<SimplifiedClaimResponseDto>(sent.SimplifiedResponse).Outcome);
        var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
        Assert.Single(context.ClaimRequestResposes.Where(c => c.claimResponseId == claimResponseId));

        var polled = await claims.SendPollRequestAsync(claimResponseId);

        var item = Assert.Single(polled.ClaimResponse.ClaimItems);
        // All five item values are compared as one tuple, so a failure shows every field at once.
        Assert.Equal(("Approved", 45m, 5m, 50m, 2), (item.AdjudicationOutcome, item.ApprovedAmount, item.CopayAmount, item.EligibleAmount, item.ApprovedQuantity));
        // The poll itself must be recorded, once, in ClaimPollRequests.
        Assert.Single(context.ClaimPollRequests.Where(c => c.claimResponseId == claimResponseId));
    }

    [Fact]
    public async System.Threading.Tasks.Task ClaimPoll_OfAClaimWithoutItems_AnswersNoItems()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var claims = scope.ServiceProvider.GetRequiredService<IClaimRequestService>();
        var request = JobHost.Request(scope.ServiceProvider);
        // Items are cleared only in the request used for the pre-authorization; the claim below is
        // built from a second JobHost.Request call.
        request.ClaimItems.Items.Clear();
        var (_, claimResponseId) = await ApprovedPreAuthorizationAsync(scope.ServiceProvider, request);
        var built = await claims.CreateClaimRequestAsync(claimResponseId, JobHost.Request(scope.ServiceProvider));
        await claims.SendClaimRequest(built.Data, claimResponseId);

        var polled = await claims.SendPollRequestAsync(claimResponseId);

        // The claim outcome is the lowercase "complete", unlike the "Approved" item outcome in the
        // first test.
        Assert.Equal("complete", polled.ClaimResponse.Outcome);
        Assert.Empty(polled.ClaimResponse.ClaimItems);
    }

    [Fact]
    public async System.Threading.Tasks.Task CreateClaimRequest_WithoutSupportingInfosOrDiagnoses_TakesTheSandboxDefaults()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var (_, claimResponseId) = await ApprovedPreAuthorizationAsync(scope.ServiceProvider);
        var request = JobHost.Request(scope.ServiceProvider);
        // ClaimDto is replaced with null lists, not empty ones. With the settings left as the host
        // starts them, the build must fill in three supporting infos and the diagnosis A01.09.
        request.ClaimDto = new ClaimDto { SupportingInfos = null, DiagnosisList = null };

        var built = await scope.ServiceProvider.GetRequiredService<IClaimRequestService>().CreateClaimRequestAsync(claimResponseId, request);

        Assert.True(built.IsSuccess, built.Message);
        var claim = built.Data.Entry.Select(e => e.Resource).OfType<Claim>().Single();
        Assert.Equal(3, claim.SupportingInfo.Count);
        Assert.Equal("A01.09", ((CodeableConcept)claim.Diagnosis.Single().Diagnosis).Coding[0].Code);
    }

    [Fact]
    public async System.Threading.Tasks.Task PreAuthorizationAndClaim_InProduction_TakeASupportingInfoWithoutReason()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
        (await context.DhamaniSettings.SingleAsync()).IsSandbox = false;
        await context.SaveChangesAsync();
        // Each call gives a new request with one systolic reading added as supporting info and no
        // reason set. The pre-authorization and the claim therefore each get their own copy.
        CoverageEligibilityRequestDto Request()
        {
            var request = JobHost.Request(scope.ServiceProvider);
            request.ClaimDto.SupportingInfos.Add(new SupportingInfoDto { Sequence = 1, CategorySystem = "http://dhamani.om/terminology/CodeSystem/claim-information-category", CategoryCode = "vital-sign-systolic", ValueQuantity = new Quantity(120m, "mm[Hg]") });
            return request;
        }

        var authId = await PreAuthorizationTests.PreAuthorizeAsync(scope.ServiceProvider, Request());
        // This poll passes "FI/6" where the other tests pass "LICNS-00001".
        var poll = await scope.ServiceProvider.GetRequiredService<IPreAuthorization>().PreAuthorizationPoll("FI/6", authId);
        Assert.True(poll.IsSuccess, poll.Message);
        var built = await scope.ServiceProvider.GetRequiredService<IClaimRequestService>().CreateClaimRequestAsync((string)poll.SimplifiedResponse, Request());

        Assert.True(built.IsSuccess, built.Message);
        // A single supporting info means no defaults were added in production and the one given
        // was kept.
        Assert.Equal("vital-sign-systolic", built.Data.Entry.Select(e => e.Resource).OfType<Claim>().Single().SupportingInfo.Single().Category.Coding[0].Code);
    }

    [Fact]
    public async System.Threading.Tasks.Task CreateClaimRequest_ForAnUnknownClaimResponse_Throws()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();

        // An unknown ClaimResponse id throws rather than returning a failed result, and the
        // message is checked word for word.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            scope.ServiceProvider.GetRequiredService<IClaimRequestService>().CreateClaimRequestAsync("unknown", JobHost.Request(scope.ServiceProvider)));

        Assert.Equal("Poll response not found.", error.Message);
    }

    [Fact]
    public async System.Threading.Tasks.Task ClaimItems_AreReadBack_AndPollItemsOnlyOncePolled()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var items = scope.ServiceProvider.GetRequiredService<IClaimItemService>();
        var (authId, claimResponseId) = await ApprovedPreAuthorizationAsync(scope.ServiceProvider);
        // A second auth id is pre-authorized but never polled, so it has stored claim items but no
        // poll items.
        var notPolledAuthId = await PreAuthorizationTests.PreAuthorizeAsync(scope.ServiceProvider, JobHost.Request(scope.ServiceProvider));

        var saved = Assert.Single(await items.GetClaimItemsByAuthId(authId));
        var polled = await items.GetPollResponseItems(authId);
        var notPolled = await items.GetPollResponseItems(notPolledAuthId);

        // The stored item's 25 × 2 = 50 matches the claim item net of 50 in the first test.
        Assert.Equal(("CONS-01", 25m, 2), (saved.InternalCode, saved.NetValue, saved.QuantityValue));
        var pollItem = Assert.Single(Assert.IsType<List<PollResponseItemDto>>(polled.SimplifiedResponse));
        // The poll item's extension code is the lowercase "approved", and it points back to the
        // ClaimResponse id the poll saved.
        Assert.Equal((1, 45m, "approved", claimResponseId), (pollItem.Sequence, pollItem.AdjudicationAmount, pollItem.ItemExtensionCode, pollItem.ClaimResponseId));
        Assert.False(notPolled.IsSuccess);
        // The failure message is compared exactly, wording included.
        Assert.Equal("No poll response items found for the provided AuthIdBuilder.", notPolled.Message);
    }

    [Fact]
    public async System.Threading.Tasks.Task CancelRequest_CancelsAHeldAuthorization_AndNotAnUnknownOne()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var cancel = scope.ServiceProvider.GetRequiredService<ICancelRequestService>();
        var authId = await PreAuthorizationTests.PreAuthorizeAsync(scope.ServiceProvider, JobHost.Request(scope.ServiceProvider));

        // The same provider, insurer and reason go to a held auth id and to an unknown one, so
        // only the id differs between the two results.
        var cancelled = await cancel.CancelRequest(authId, Provider.GoldenMedicalCenter, Insurer.AXA, TaskReasonCode.NP);
        var unknown = await cancel.CancelRequest("unknown", Provider.GoldenMedicalCenter, Insurer.AXA, TaskReasonCode.NP);

        Assert.True(cancelled.IsSuccess);
        // SimplifiedResponse holds the answer Bundle as JSON; it is parsed to reach its single
        // Task. The reason TaskReasonCode.NP appears there as the code "np".
        var task = new Hl7.Fhir.Serialization.FhirJsonParser().Parse<Bundle>((string)cancelled.SimplifiedResponse).Entry.Select(e => e.Resource).OfType<Hl7.Fhir.Model.Task>().Single();
        Assert.Equal((Hl7.Fhir.Model.Task.TaskStatus.Completed, authId, "np"), (task.Status, task.Focus.Identifier.Value, task.ReasonCode.Coding[0].Code));
        // Once cancelled, polling the auth id no longer finds a ClaimResponse.
        Assert.Equal("There is no Claim Response.", (await scope.ServiceProvider.GetRequiredService<IPreAuthorization>().PreAuthorizationPoll("LICNS-00001", authId)).Message);
        Assert.False(unknown.IsSuccess);
        Assert.StartsWith("No data found", unknown.Message);

        var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
        (await context.DhamaniSettings.SingleAsync()).AccessKey = "";
        await context.SaveChangesAsync();
        var unauthorized = await cancel.CancelRequest(authId, Provider.GoldenMedicalCenter, Insurer.AXA, TaskReasonCode.NP);
        Assert.False(unauthorized.IsSuccess);
        Assert.Contains("OperationOutcome", (string)unauthorized.SimplifiedResponse);
    }
}
