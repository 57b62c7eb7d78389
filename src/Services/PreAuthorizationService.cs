/*
 * Sends prior-authorization requests to an insurer, stores the results and polls for the
 * adjudication. CreateCoverageEligibilityPreAuthorizationAsync turns a fresh eligibility bundle
 * into a claim bundle and posts it to the insurer endpoint, while SaveBundleFromPreAuthResponse
 * handles a reply already obtained by PreAuthRequest. Both create a poll Task on the FHIR server
 * and save the claim items and a PreAuthReponses row keyed by the auth id from the ClaimResponse.
 * SendPollRequestAsync later finds that row by auth id, sends the poll bundle rebuilt from it and
 * records the returned ClaimResponse. The insurer endpoint comes from the active DhamaniSettings
 * row or from the insurer licence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FHIRPackage.DbContexts;
using FHIRPackage.Dtos;
using FHIRPackage.Enums;
using FHIRPackage.Interfaces;
using FHIRPackage.ModelsBuilder;
using Hl7.Fhir.FhirPath;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Task = Hl7.Fhir.Model.Task;

namespace FHIRPackage.Services
{
    public partial class PreAuthorizationService : IPreAuthorization
    {
        /// <summary>
        /// Injected collaborators shared by every method of this partial class, including
        /// PreAuthRequest; _context is the one EF Core context for all reads and writes of a
        /// service instance.
        /// </summary>
        private readonly IFhirClient _fhirClient;
        private readonly IFhirBundleService _fhirBundleService;
        private readonly FHIRDbContext _context;
        private readonly ICoverageEligibilityService _coverageEligibilityService;

        public PreAuthorizationService(IFhirClient fhirClient, IFhirBundleService fhirBundleService, FHIRDbContext context, ICoverageEligibilityService coverageEligibilityService)
        {
            _fhirClient = fhirClient;
            _fhirBundleService = fhirBundleService;
            _context = context;
            _coverageEligibilityService = coverageEligibilityService;
        }

        /// <summary>
        /// Unlike PreAuthRequest, most failures after the eligibility step throw instead of
        /// returning a failed result, and the claim is sent inside a locally built bundle rather
        /// than as server-created resources. The returned DTO carries the poll bundle JSON, not the
        /// insurer's reply.
        /// </summary>
        public async Task<BundleResponseDto> CreateCoverageEligibilityPreAuthorizationAsync(EligibilityRequestType requestType, CoverageEligibilityRequestDto requestDto)
        {
            var coverageEligibilityResponse = await SendCoverageEligibilityRequestAsync(requestType, requestDto);
            if (!coverageEligibilityResponse.IsSuccess)
            {
                // A failure from SendCoverageEligibilityRequestAsync already has the form Error:
                // message. Details: ... with null Errors, so this wraps it a second time with an
                // empty details part.
                return new BundleResponseDto
                {
                    IsSuccess = false,
                    SimplifiedResponse = null,
                    Message = "Error: " + coverageEligibilityResponse.Message + ". Details: " + string.Join(", ", coverageEligibilityResponse.Errors ?? []),
                    Errors = null
                };
            }
            // claimIdBuilder is used as the claim bundle id and saved as ClaimIdBuilder on the
            // stored row.
            var claimBundleBuilder = new ClaimBundleBuilder();
            var claimIdBuilder = Guid.NewGuid().ToString();
            bool missingFields = false;
            // Each eligibility entry is either translated or copied into the claim bundle, keeping
            // the entry order.
            if (coverageEligibilityResponse.Bundle != null)
            {
                foreach (var entry in coverageEligibilityResponse.Bundle.Entry)
                {
                    if (entry.Resource is MessageHeader mh)
                    {
                        var focusReference = mh.Focus.FirstOrDefault()?.Reference;

                        // Only the header whose first focus is exactly this relative reference is
                        // replaced by a pre-authorization header; other headers are copied as they
                        // are.
                        if (focusReference == "CoverageEligibilityRequest/request-1")
                        {
                            // Leaving the loop on missing data skips the remaining entries; the
                            // exception comes after the loop, where the insurer check runs first
                            // and reports a missing insurer with its own message.
                            if (requestDto.CoverageEligibilityRequest == null || requestDto.CoverageEligibilityRequest.Insurer == null)
                            {
                                missingFields = true;
                                break;
                            }
                            // Event, destination endpoint and destination value are derived from
                            // the insurer licence, the focus names a claim under the provider
                            // licence, and the current encounter id is the response identifier.
                            claimBundleBuilder.SetId(claimIdBuilder)
                                               .AddMessageHeader(
                                                   eventCoding: "http://" + requestDto.CoverageEligibilityRequest.Insurer.License + ".dhamani.om/preauth",
                                                   destinationEndpoint: "https://" + requestDto.CoverageEligibilityRequest.Insurer.License + ".stg.dhamani.om/integrator/$process-message",
                                                   destinationName: requestDto.CoverageEligibilityRequest.Insurer.Name,
                                                   destinationSystem: "http://dhamani.om/license/provider-license",
                                                   destinationValue: requestDto.CoverageEligibilityRequest.Insurer.License,
                                                   senderEndpoint: "https://ah.stg.dhamani.om/integrator/$process-message",
                                                   senderName: "dhamani",
                                                   senderReference: "http://dhamani.om/license/dhamani",
                                                   focusReference: "http://" + requestDto.CoverageEligibilityRequest.Provider.License + ".dhamani.om/Claim/claim-preauth",
                                                   responseIdentifier: requestDto.CurrentEncounterId
                                               );
                        }
                        else
                        {
                            claimBundleBuilder.AddResource(entry.Resource); // Add other resources as-is
                        }
                    }
                    else if (entry.Resource is CoverageEligibilityResponse ce)
                    {
                        // The eligibility response is turned into the claim together with the
                        // requested items.
                        claimBundleBuilder.AddClaim(ce, requestDto.ClaimItems);
                    }
                    else if (entry.Resource is Coverage c)
                    {
                        // A coverage needs both a class coded group and one coded plan; their
                        // values and names go into the rebuilt coverage along with the subscriber,
                        // beneficiary and first payor references.
                        var groupClass = c.Class.FirstOrDefault(c => c.Type.Coding.FirstOrDefault()?.Code == "group");
                        var planClass = c.Class.FirstOrDefault(c => c.Type.Coding.FirstOrDefault()?.Code == "plan");
                        if (groupClass == null || planClass == null)
                        {
                            missingFields = true;
                            break;
                        }
                        claimBundleBuilder.AddCoverage(
                                                   coverageId: c.Id,
                                                   subscriberReference: c.Subscriber.Reference,
                                                   beneficiaryReference: c.Beneficiary.Reference,
                                                   payorReference: c.Payor.FirstOrDefault().Reference,
                                                   classGroupCode: groupClass.Value,
                                                   classGroupName: groupClass.Name,
                                                   classPlanCode: planClass.Value,
                                                   classPlanName: planClass.Name
                                               );
                    }
                    else
                    { claimBundleBuilder.AddResource(entry.Resource); }
                }
            }
            else
            {
                return new BundleResponseDto
                {
                    IsSuccess = false,
                    SimplifiedResponse = null,
                    Message = "Error: " + coverageEligibilityResponse.Message + ". Details: " + string.Join(", ", coverageEligibilityResponse.Errors ?? []),
                    Errors = null
                };
            }
            // Checked again because the loop may never have reached the header that tests these
            // fields; a missing insurer throws rather than returning a failed DTO.
            if (requestDto.CoverageEligibilityRequest == null || requestDto.CoverageEligibilityRequest.Insurer == null)
            {
                throw new Exception("Required fields missing: Either CoverageEligibilityRequest is null or Insurer is null.");
            }
            // The endpoint is resolved before the missing-field check, so an invalid insurer
            // licence throws first.
            var insurerEndpoint = await InsurerEndpointAsync(requestDto.CoverageEligibilityRequest.Insurer.License);
            if (missingFields)
            {
                throw new Exception("Required fields missing: Either Patient, Coverage entryes, or Organization not provided.");
            }
            // Supporting infos, diagnoses, care teams, items and the encounter id come straight
            // from the request. The total sums NetValue times quantity per item, e.g. 12.50 with
            // quantity 2 plus 8.00 with no quantity gives 25.00 + 8.00 = 33.00; unlike
            // PreAuthRequest, it is not rounded.
            claimBundleBuilder.AddSupportingInfos(requestDto.ClaimDto.SupportingInfos)
                              .AddDiagnoses(requestDto.ClaimDto.DiagnosisList)
                              .AddCareTeams(requestDto.ClaimItems.CareTeams)
                              .AddItems(requestDto.ClaimItems.Items, requestDto.ClaimItems.IsDental)
                              .AddEncounterId(requestDto.CurrentEncounterId)
                              .AddTotal(requestDto.ClaimItems.Items.Sum(item =>
                              {
                                  // Quantity falls back to 1 when missing or not positive
                                  decimal quantity = (item.QuantityValue.HasValue && item.QuantityValue > 0) ? item.QuantityValue.Value : 1;
                                  decimal netValue = item.NetValue;                           // Unit price in decimal

                                  // Calculate the total (e.g., total = unit price * quantity)
                                  decimal itemTotal = netValue * quantity;

                                  return itemTotal;
                              }));
            // The built bundle is turned into JSON and reparsed as a JObject, the form CreateAsync
            // takes together with an explicit endpoint.
            var claimBundleJson = claimBundleBuilder.Build().ToJson();
            var jsonObject = JObject.Parse(claimBundleJson);
            var preAuthResponse = await _fhirClient.CreateAsync(insurerEndpoint, jsonObject);
            _fhirClient.HandleResponse(preAuthResponse);
            var preAuthResponseContent = preAuthResponse.Content;
            // The reply content is kept as text for storage and also deserialized into a Bundle to
            // find the resources below.
            var preAuthResponseBundle = _fhirClient.Deserialize(preAuthResponseContent);
            // Find the ClaimResponse within the response
            var claimResponse = preAuthResponseBundle.Entry
                .Where(entry => entry.Resource is ClaimResponse)
                .Select(entry => (ClaimResponse)entry.Resource)
                .FirstOrDefault();
            // The first ClaimResponse in the reply is the one recorded; without one the method
            // throws.
            if (claimResponse == null)
                throw new Exception("ClaimResponse not found in the pre-authorization response.");
            // Find the provider Organization within the response
            var providerOrganization = preAuthResponseBundle.Entry
                    .Where(entry => entry.Resource is Organization)
                    .Select(entry => (Organization)entry.Resource)
                    .Where(org => org.Identifier.Any(id => id.System == "http://dhamani.om/license/provider-license"))
                    .FirstOrDefault();
            // The provider is the first Organization with an identifier in the provider-license
            // system; the payer below is found the same way with the payer-license system, and
            // either one missing throws.
            if (providerOrganization == null)
                throw new Exception("Provider Organization not found in the pre-authorization response.");
            // Find the payer Organization within the response
            var insuranceOrganization = preAuthResponseBundle.Entry
                    .Where(entry => entry.Resource is Organization)
                    .Select(entry => (Organization)entry.Resource)
                    .Where(org => org.Identifier.Any(id => id.System == "http://dhamani.om/license/payer-license"))
                    .FirstOrDefault();
            if (insuranceOrganization == null)
                throw new Exception("Provider Organization not found in the pre-authorization response.");
            // The auth id is the value of the ClaimResponse's request identifier; the claim items
            // and the stored row are saved under it, and SendPollRequestAsync finds them by it.
            var authIdBuilder = claimResponse.Request?.Identifier?.Value;
            if (authIdBuilder == null)
            {
                throw new Exception("AuthIdBuilder not found in the ClaimResponse.");
            }
            // The task id serves as both the resource id and the identifier value.
            var taskId = Guid.NewGuid().ToString();
            var currentDateTime = DateTimeOffset.UtcNow;
            // A window from two days before to two days after now in UTC, with the offset written
            // as +00:00; it is the Task's period input and is saved on the row.
            var coveragePeriod = new Period
            {
                StartElement = new FhirDateTime(currentDateTime.AddDays(-2).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")),
                EndElement = new FhirDateTime(currentDateTime.AddDays(2).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"))
            };
            // The poll Task asks for both pre-authorization and claim responses, limited to the
            // period above and a count of 10, with the provider organization as requester and the
            // insurer organization as owner.
            var task = new TaskBuilder(taskId)
                .SetIdentifier("http://" + requestDto.CoverageEligibilityRequest.Provider.License + ".dhamani.om/identifier/Task", taskId, Identifier.IdentifierUse.Official)
                .SetStatus(Task.TaskStatus.Requested)
                .SetIntent(Task.TaskIntent.Order)
                .SetPriority(RequestPriority.Stat)
                .SetCode("http://dhamani.om/terminology/CodeSystem/task-code", "poll", "Poll")
                .SetAuthoredOn(DateTime.Now)
                .SetLastModified(DateTime.Now)
                .SetRequester("http://" + requestDto.CoverageEligibilityRequest.Provider.License + ".dhamani.om/Organization/" + providerOrganization.Id)
                .SetOwner("http://" + requestDto.CoverageEligibilityRequest.Insurer.License + ".dhamani.om/Organization/" + insuranceOrganization.Id)
                .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "include-message-type", "Include Message Type", "priorauth-response")
                .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "include-message-type", "Include Message Type", "claim-response")
                .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "period", "Period", coveragePeriod)
                .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "count", "Count", 10)
                .Build();
            // The server-created Task's id is what the stored row, the poll message header and the
            // returned DTO reference.
            var createdTask = await _fhirClient.CreateAsync(task);
            if (requestDto.ClaimItems != null)
            {
                // Each item is saved with its own SaveChangesAsync, so items written before a
                // failure stay stored.
                foreach (var item in requestDto.ClaimItems.Items)
                {
                    var claimItem = new ClaimItem
                    {
                        AuthIdBuilder = authIdBuilder,
                        Factor = item.Factor,
                        CareTeamSequence = item.CareTeamSequence,
                        InternalCode = item.InternalCode,
                        InternalCodeSystem = item.InternalCodeSystem,
                        InternalDisplay = item.InternalDisplay,
                        NetValue = item.NetValue,
                        OslCode = item.OslCode,
                        OslDisplay = item.OslDisplay,
                        OslSystem = item.OslSystem,
                        PackageValue = item.PackageValue,
                        PatientShareValue = item.PatientShareValue,
                        PayerCode = item.PayerCode,
                        PayerCodeSystem = item.PayerCodeSystem,
                        PayerDisplay = item.PayerDisplay,
                        PayerShareValue = item.PayerShareValue,
                        QuantityCode = item.QuantityCode,
                        QuantitySystem = item.QuantitySystem,
                        QuantityUnit = item.QuantityUnit,
                        QuantityValue = item.QuantityValue,
                        Sequence = item.Sequence,
                        ServicedDate = item.ServicedDate,
                        TaxValue = item.TaxValue,
                        UnitPriceValue = item.UnitPriceValue
                    };
                    _context.ClaimItems.Add(claimItem);
                    await _context.SaveChangesAsync();
                }
            }
            // The row holds what a later poll needs: licences, organizations, both Task ids and
            // the raw reply; PollRequestDone starts false.
            var claimData = new PreAuthReponse
            {
                ClaimIdBuilder = claimIdBuilder,
                AuthIdBuilder = authIdBuilder,
                CoveragePeriod = coveragePeriod,
                ClaimResponse = claimResponse,
                ProviderOrganization = providerOrganization,
                InsuranceOrganization = insuranceOrganization,
                ProviderLicense = requestDto.CoverageEligibilityRequest.Provider.License,
                InsurerLicense = requestDto.CoverageEligibilityRequest.Insurer.License,
                CreatedTaskId = createdTask.Id,
                TaskId = taskId,
                PollRequestDone = false,
                PreAuthResponse = preAuthResponseContent,
                EncounterId = requestDto.CurrentEncounterId
            };
            _context.PreAuthReponses.Add(claimData);
            await _context.SaveChangesAsync();
            // The poll bundle uses the provider organization's id in the sender endpoint, its
            // first identifier as sender value, the insurer endpoint as destination and the
            // created Task as focus; here it is only returned as JSON, not sent.
            var pollRequestBundle = new PollRequestBundleBuilder()
                .SetId(Guid.NewGuid().ToString())
                .AddMessageHeader(
                    Guid.NewGuid().ToString(),
                    "http://" + providerOrganization.Id + ".dhamani.om",
                    "http://dhamani.om/license/provider-license",
                    providerOrganization.Identifier.First().Value,
                    insurerEndpoint,
                    "http://dhamani.om/license/dhamani",
                    "dhamani",
                    "http://" + requestDto.CoverageEligibilityRequest.Provider.License + ".dhamani.om/Task/" + createdTask.Id,
                    requestDto.CoverageEligibilityRequest.Provider.License
                )
                .AddTask(createdTask, requestDto.CoverageEligibilityRequest.Provider.License)
                .AddOrganization(providerOrganization, requestDto.CoverageEligibilityRequest.Provider.License)
                .Build();
            // Bundle stays null; the caller gets its request data back along with the Task ids and
            // the poll bundle JSON in PreAuthResponse.
            return new BundleResponseDto
            {
                IsSuccess = true,
                Bundle = null,
                Message = "Pre-authorization bundle created successfully",
                SimplifiedResponse = new SimplifiedTaskResponseDto
                {
                    CoverageEligibilityRequest = requestDto.CoverageEligibilityRequest,
                    ClaimItems = requestDto.ClaimItems,
                    CreatedTaskId = createdTask.Id,
                    TaskId = taskId,
                    PreAuthResponse = pollRequestBundle.ToJson(),
                    EncounterId = requestDto.CurrentEncounterId
                },
                Errors = null
            };
        }


        /// <summary>
        /// Any exception inside, from the endpoint lookup to the final save, is caught and returned
        /// as a failed result rather than thrown.
        /// </summary>
        public async Task<BundleResponseDto> SendPollRequestAsync(string AuthId, string insurerLicense)
        {
            try
            {
                // The endpoint is resolved from the licence passed in, not from the licence saved
                // on the row.
                var insurerEndpoint = await InsurerEndpointAsync(insurerLicense);

                // Retrieve the metadata
                var preAuth = await _context.PreAuthReponses.FirstOrDefaultAsync(t => t.AuthIdBuilder == AuthId);
                // AuthId is the value saved by CreateCoverageEligibilityPreAuthorizationAsync or
                // SaveBundleFromPreAuthResponse; when several rows share it, FirstOrDefaultAsync
                // returns just one of them.
                if (preAuth == null)
                {
                    return new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = $"No claim found with ID: {AuthId}",
                         
                        Errors = new List<string> { $"No claim found with ID: {AuthId}" }
                    };
                }
                // Construct the PollRequest bundle
                var pollRequestBundle = new PollRequestBundleBuilder().RebuildFromTask(preAuth).Build();

                // The poll bundle is rebuilt from the stored row on every call and posted as JSON
                // to the insurer endpoint.
                var adjudicationResponse = await _fhirClient.CreateAsync(insurerEndpoint, pollRequestBundle.ToJson());
                // When the reply has no Content, its ToString form is used instead, so the blank
                // check below only sees empty or whitespace text.
                string content = adjudicationResponse.Content ?? adjudicationResponse.ToString();


                // Blank content returns a failed result before any parsing.
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = "Response content is null or empty.",
                        SimplifiedResponse = null,
                        Errors = new List<string> { "Response content is null or empty." }
                    };
                }
                // The content goes to HandleResponse first and is then deserialized into a Bundle
                // for the typed ClaimResponse whose id is saved below.
                _fhirClient.HandleResponse(content);

                // Parse the FHIR response bundle
                var response = _fhirClient.Deserialize(content);


                // Extract ClaimResponse resource

                var claimResponse = response.Entry
                                .Select(e => e.Resource)
                                .OfType<ClaimResponse>()
                                .FirstOrDefault();




                // The same text is also parsed as raw JSON, because most fields returned to the
                // caller, such as totals, extension values and error codes, are read from the JSON
                // tree.
                var preAuthResponse = JToken.Parse(content);
                var entries = preAuthResponse["entry"];
                var claimResponseEntry = entries?
                .FirstOrDefault(entry => (string)entry["resource"]["resourceType"] == "ClaimResponse");


                // Handle the case where there's no claimResponseEntry
                if (claimResponseEntry == null)
                {
                    // Without a ClaimResponse, the bundle's meta tags in the error-expression
                    // system with code error supply the error list, one tag display each.
                    return new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = "No 'ClaimResponse' entry found in the response.",
                        SimplifiedResponse = null,
                        Errors = response.Meta.Tag
                            .Where(tag => tag.System == "http://dhamani.om/fhir/om/dhamani-fs/structuredefinition/extension-error-expression" && tag.Code == "error")
                            .Select(tag => tag.Display)
                            .ToList()
                    };
                }

                // ClaimResponse exists, extract relevant data
                var claimResponseTotal = claimResponseEntry["resource"]["total"]?
                                        .FirstOrDefault(total => (string)total["category"]["coding"][0]["code"] == "benefit")?["amount"]?["value"];
                // The total reported is the amount value of the first total whose first category
                // coding is benefit; meta is kept because its first profile fills the Provider
                // value of the result.
                var meta = claimResponseEntry["resource"]["meta"];
                // The provider-payable amount is the first value found across all items: in each
                // item extension with the pair-item URL, the nested extension whose url is value
                // gives valueQuantity.value, or valueMoney.value when there is no quantity; a
                // nested extension holding valueMoney with value 40 gives 40.
                var providerPayable = claimResponseEntry["resource"]["item"]?
                                            .SelectMany(item =>
                                            {
                                                // Items that are not JSON objects, or that have no
                                                // extension array, contribute nothing.
                                                if (item is not JObject itemObj) return new List<JToken>();

                                                if (itemObj["extension"] is JArray extensionsArray)
                                                {
                                                    return extensionsArray.OfType<JObject>()
                                                        .Where(ext => (string)ext["url"] == "http://dhamani.om/fhir/om/dhamani-fs/structuredefinition/extension-pair-item")
                                                        .SelectMany(ext => ext["extension"] as JArray ?? new JArray())
                                                        .OfType<JObject>()
                                                        .Where(ext => (string)ext["url"] == "value")
                                                        .Select(ext => (ext["valueQuantity"] ?? ext["valueMoney"])?["value"]);
                                                }

                                                return new List<JToken>();
                                            })
                                            .FirstOrDefault();





                // Code, display and expression come from the first coding of the first error only,
                // read the same way as in PreAuthRequest.
                var code = claimResponseEntry["resource"]?["error"]?.First?["code"]?["coding"]?.FirstOrDefault()?["code"]?.ToString();
                var display = claimResponseEntry["resource"]?["error"]?.First?["code"]?["coding"]?.FirstOrDefault()?["display"]?.ToString();
                var expression = claimResponseEntry["resource"]?["error"]?.First?["code"]?["coding"]?.FirstOrDefault()?["extension"]
                    ?.FirstOrDefault(ext => (string)ext["url"] == "http://dhamani.om/fhir/om/dhamani-fs/structuredefinition/extension-error-expression")?["valueString"]?.ToString();

                // Save processed data to claim
                preAuth.CreatedClaimResponseId = claimResponse.Id;
                // The tracked row gets the ClaimResponse id, the processed flag and the raw reply;
                // these changes are written by the SaveChangesAsync that runs after the bundle
                // service saves the response.
                preAuth.ClaimResponseProcessed = true;
                preAuth.PollResponse = content;

                await _fhirBundleService.SaveClaimResponseAsync(response);
                await _context.SaveChangesAsync();

                // Amounts are cast from JSON tokens to decimal?, so a missing token yields null;
                // Request.Reference echoes the stored auth id rather than anything from the reply.
                return new BundleResponseDto
                {
                    IsSuccess = true,
                    Message = "Success response.",
                    SimplifiedResponse = new SimplifiedClaimResponseDto
                    {
                        Id = claimResponseEntry["resource"]?["id"]?.ToString(),
                        Use = claimResponseEntry["resource"]?["use"]?.ToString(),
                        Type = claimResponseEntry["resource"]?["type"]?["coding"]?.FirstOrDefault()?["display"]?.ToString(),
                        Created = claimResponseEntry["resource"]?["created"]?.ToString(),
                        Request = new SimplifiedRequestDto
                        {
                            Reference = preAuth.AuthIdBuilder
                        },
                        Outcome = claimResponseEntry["resource"]?["outcome"]?.ToString(),
                        Provider = new SimplifiedIdentifierDto
                        {
                            Value = meta["profile"]?.First?.ToString()
                        },
                        Items = claimResponseEntry["resource"]?["item"]?
                                .Select(item => new SimplifiedClaimResponseItemDto
                                {
                                    ItemSequence = item["itemSequence"]?.ToString(),
                                    Adjudication = item["adjudication"]?.Select(adj => new SimplifiedAdjudicationDto
                                    {
                                        CategoryCode = adj["category"]?["coding"]?.FirstOrDefault()?["code"]?.ToString(),
                                        AmountValue = (decimal?)adj["amount"]?["value"]
                                    }).ToList()
                                }).ToList(),
                        TotalAmount = (decimal?)claimResponseTotal,
                        ProviderPayable = (decimal?)providerPayable,
                        Code = code,
                        Display = display,
                        Expression = expression
                    },
                    RawResponse = content,
                    Errors = preAuthResponse == null ? new List<string> { "claim is rejected." } : null
                };
            }
            catch (Exception ex)
            {
                // Handle unexpected errors
                return new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = $"An error occurred: {ex.Message}",
                    SimplifiedResponse = null,
                    Errors = new List<string> { $"An error occurred: {ex.Message}" }
                };
            }
        }


        /// <summary>
        /// Performs the storage half of a pre-authorization for PreAuthRequest: from the parsed
        /// reply it finds the ClaimResponse and organizations, creates the poll Task, saves the
        /// claim items and a PreAuthReponses row, and returns the auth id. The row also keeps the
        /// eligibility bundle JSON, its identifier system and value, and the encounter id, which
        /// let a later PreAuthRequest with that encounter id skip the eligibility request.
        /// </summary>
        private async Task<string> SaveBundleFromPreAuthResponse(ClaimItemsDto claimItems, string coverageEligibilityResponseSystem, string coverageEligibilityResponseValue, string CovarageElegibilityResponse, Bundle preAuthResponse, string encounterId, string providerLicense, string insurerLicense, string claimIdBuilder, string preAuthResponseContent)
        {
            // The same four-day window around now in UTC as in
            // CreateCoverageEligibilityPreAuthorizationAsync.
            var currentDateTime = DateTimeOffset.UtcNow;

            // Calculate the start and end dates for the Period
            var coveragePeriod = new Period
            {
                StartElement = new FhirDateTime(currentDateTime.AddDays(-2).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")),
                EndElement = new FhirDateTime(currentDateTime.AddDays(2).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"))
            };
            // Find the ClaimResponse within the response
            var claimResponse = preAuthResponse.Entry
                .Where(entry => entry.Resource is ClaimResponse)
                .Select(entry => (ClaimResponse)entry.Resource)
                .FirstOrDefault();

            // Resource lookups and their exceptions match
            // CreateCoverageEligibilityPreAuthorizationAsync; PreAuthRequest does not catch them.
            if (claimResponse == null)
                throw new Exception("ClaimResponse not found in the pre-authorization response.");
            // Find the provider Organization within the response
            var providerOrganization = preAuthResponse.Entry
                    .Where(entry => entry.Resource is Organization)
                    .Select(entry => (Organization)entry.Resource)
                    .Where(org => org.Identifier.Any(id => id.System == "http://dhamani.om/license/provider-license"))
                    .FirstOrDefault();
            if (providerOrganization == null)
                throw new Exception("Provider Organization not found in the pre-authorization response.");
            // Find the payer Organization within the response
            var insuranceOrganization = preAuthResponse.Entry
                    .Where(entry => entry.Resource is Organization)
                    .Select(entry => (Organization)entry.Resource)
                    .Where(org => org.Identifier.Any(id => id.System == "http://dhamani.om/license/payer-license"))
                    .FirstOrDefault();
            if (insuranceOrganization == null)
                throw new Exception("Provider Organization not found in the pre-authorization response.");
            // This value is returned to PreAuthRequest and is the key SendPollRequestAsync looks
            // up.
            var authIdBuilder = claimResponse.Request?.Identifier?.Value;
            if (authIdBuilder == null)
            {
                throw new Exception("AuthIdBuilder not found in the ClaimResponse.");
            }
            var taskId = Guid.NewGuid().ToString();
            // Requester and owner references both use the provider licence as host prefix,
            // followed by the ids of the two organizations found above.
            var task = new TaskBuilder(taskId)
                .SetIdentifier("http://" + providerLicense + ".dhamani.om/identifier/Task", taskId, Identifier.IdentifierUse.Official)
                .SetStatus(Task.TaskStatus.Requested)
                .SetIntent(Task.TaskIntent.Order)
                .SetPriority(RequestPriority.Stat)
                .SetCode("http://dhamani.om/terminology/CodeSystem/task-code", "poll", "Poll")
                .SetAuthoredOn(DateTime.Now)
                .SetLastModified(DateTime.Now)
                .SetRequester("http://" + providerLicense + ".dhamani.om/Organization/" + providerOrganization.Id)
                .SetOwner("http://" + providerLicense + ".dhamani.om/Organization/" + insuranceOrganization.Id)
                .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "include-message-type", "Include Message Type", "priorauth-response")
                .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "include-message-type", "Include Message Type", "claim-response")
                .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "period", "Period", coveragePeriod)
                .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "count", "Count", 10)
                .Build();
            // The server id of the Task is saved on the row as CreatedTaskId.
            var createdTask = await _fhirClient.CreateAsync(task);
            if (claimItems != null)
            {
                // Items are saved one by one, each with its own SaveChangesAsync, as in the other
                // path.
                foreach (var item in claimItems.Items)
                {
                    var claimItem = new ClaimItem
                    {
                        AuthIdBuilder = authIdBuilder,
                        Factor = item.Factor,
                        CareTeamSequence = item.CareTeamSequence,
                        InternalCode = item.InternalCode,
                        InternalCodeSystem = item.InternalCodeSystem,
                        InternalDisplay = item.InternalDisplay,
                        NetValue = item.NetValue,
                        OslCode = item.OslCode,
                        OslDisplay = item.OslDisplay,
                        OslSystem = item.OslSystem,
                        PackageValue = item.PackageValue,
                        PatientShareValue = item.PatientShareValue,
                        PayerCode = item.PayerCode,
                        PayerCodeSystem = item.PayerCodeSystem,
                        PayerDisplay = item.PayerDisplay,
                        PayerShareValue = item.PayerShareValue,
                        QuantityCode = item.QuantityCode,
                        QuantitySystem = item.QuantitySystem,
                        QuantityUnit = item.QuantityUnit,
                        QuantityValue = item.QuantityValue,
                        Sequence = item.Sequence,
                        ServicedDate = item.ServicedDate,
                        TaxValue = item.TaxValue,
                        UnitPriceValue = item.UnitPriceValue
                    };

                    _context.ClaimItems.Add(claimItem);
                    await _context.SaveChangesAsync();
                }
            }
            // EncounterId is the encounter created by PreAuthRequest, which looks rows up by this
            // field when called with CurrentEncounterId.
            var claimData = new PreAuthReponse
            {
                CovarageElegibilityResponse = CovarageElegibilityResponse,
                ClaimIdBuilder = claimIdBuilder,
                AuthIdBuilder = authIdBuilder,
                CoveragePeriod = coveragePeriod,
                ClaimResponse = claimResponse,
                ProviderOrganization = providerOrganization,
                InsuranceOrganization = insuranceOrganization,
                ProviderLicense = providerLicense,
                InsurerLicense = insurerLicense,
                CreatedTaskId = createdTask.Id,
                TaskId = taskId,
                PollRequestDone = false,
                PreAuthResponse = preAuthResponseContent,
                EncounterId = encounterId,
                coverageEligibilityResponseSystem = coverageEligibilityResponseSystem,
                coverageEligibilityResponseValue = coverageEligibilityResponseValue
            };
            _context.PreAuthReponses.Add(claimData);
            await _context.SaveChangesAsync();
            var pollRequestBundle = new PollRequestBundleBuilder()
                .SetId(Guid.NewGuid().ToString())
                .AddMessageHeader(
                    Guid.NewGuid().ToString(),
                    "http://" + providerOrganization.Id + ".dhamani.om",
                    "http://dhamani.om/license/provider-license",
                    providerOrganization.Identifier.First().Value,
                    "https://ah.stg.dhamani.om/integrator/$process-message",
                    "http://dhamani.om/license/dhamani",
                    "dhamani",
                    "http://" + providerLicense + ".dhamani.om/Task/" + createdTask.Id,
                    providerLicense
                )
                .AddTask(createdTask, providerLicense)
                .AddOrganization(providerOrganization, providerLicense)
                .Build();
            return authIdBuilder;
        }


        // The insurer endpoint of the active DhamaniSetting when set, else the one built from the licence
        private async Task<string> InsurerEndpointAsync(string insurerLicense)
        {
            // Only the first active row is consulted; no active row, or a null or empty
            // InsurerEndpoint on it, falls back to building one from the licence.
            var dhamaniSetting = await _context.DhamaniSettings.FirstOrDefaultAsync(x => x.IsActive == true);
            return string.IsNullOrEmpty(dhamaniSetting?.InsurerEndpoint) ? BuildInsurerEndpoint(insurerLicense) : dhamaniSetting.InsurerEndpoint;
        }

        /// <summary>
        /// Builds the endpoint from the licence plus a fixed host suffix and checks that the
        /// licence forms a single host label. The parsed URI's host must equal the intended host,
        /// ignoring case: licence p12 passes, p12/x parses with host p12 and a licence containing
        /// spaces fails to parse, so both throw, as does a blank licence.
        /// </summary>
        private static string BuildInsurerEndpoint(string insurerLicense)
        {
            var expectedHost = insurerLicense + ".stg.dhamani.om";
            var endpoint = "https://" + expectedHost + "/integrator/$process-message";
            if (string.IsNullOrWhiteSpace(insurerLicense)
                || !Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Host, expectedHost, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Insurer license is not a valid host name label.");
            }
            return endpoint;
        }


        /// <summary>
        /// Delegates to the coverage eligibility service and passes a successful response through
        /// unchanged. A failure becomes a new DTO whose message joins the original message and
        /// errors, e.g. message Timeout with errors a and b gives Error: Timeout. Details: a, b;
        /// SimplifiedResponse and Errors are set to null.
        /// </summary>
        private async Task<BundleResponseDto> SendCoverageEligibilityRequestAsync(EligibilityRequestType requestType, CoverageEligibilityRequestDto requestDto)
        {

            var response = await _coverageEligibilityService.HandleEligibilityRequestAsync(requestType, requestDto);

            // Check if the response was successful
            if (!response.IsSuccess)
            {
                return new BundleResponseDto
                {
                    IsSuccess = false,
                    SimplifiedResponse = null,
                    Message = "Error: " + response.Message + ". Details: " + string.Join(", ", response.Errors ?? []),
                    Errors = null
                };
            }

            // Return a successful response
            return response;  // Return the successful response here
        }

    }

}
