/*
 * Polls the claims exchange for the outcome of a stored pre-authorization and saves what comes
 * back. It loads the newest matching pre-authorization row, rebuilds the provider and insurer
 * organizations from its stored JSON, re-reads the created Task from the FHIR server, refreshes
 * the Task's period input and identifier, and sends the Task in a poll-request message bundle
 * through the bundle service. The reply is split into its Task entry and its nested Bundle
 * entries. The ClaimResponse and Coverage in those nested bundles are flattened into PollResponse
 * rows through the EF context, and matching pre-authorization rows get PollRequestDone set. Every
 * outcome after the row lookup, including any exception, comes back as a BundleResponseDto rather
 * than being thrown.
 */
using System.Net.Http.Headers;
using Hl7.Fhir.Model;
using Hl7.Fhir.Rest;
using Hl7.Fhir.Serialization;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Task = Hl7.Fhir.Model.Task;
using System.Security.Claims;
using Hl7.Fhir.Utility;
using FHIRPackage.Dtos;
using FHIRPackage.ModelsBuilder;
using FHIRPackage.DbContexts;
using FHIRPackage.Interfaces;


namespace FHIRPackage.Services
{
    public partial class PreAuthorizationService : IPreAuthorization
    {
        /// <summary>
        /// IsSuccess is true only after at least one PollResponse row has been saved. Every earlier
        /// exit returns IsSuccess false with a message and null Errors, and SimplifiedResponse is
        /// set only on success.
        /// </summary>
        public async Task<BundleResponseDto> PreAuthorizationPoll(string insurerLicense, string AuthId)
        {
            // Both sides are lower-cased, so the match ignores case: an AuthId of "ABC" finds a
            // row stored as "abc". Ordering by Id descending picks the row with the highest Id
            // when several rows share the same pair. This query runs before the try, so a database
            // failure here is not turned into a failure result.
            var preAuth = await _context.PreAuthReponses.OrderByDescending(c => c.Id).FirstOrDefaultAsync(x =>
                    x.InsurerLicense.ToLower() == insurerLicense.ToLower() && x.AuthIdBuilder.ToLower() == AuthId.ToLower()
            );

            // Nothing has been sent or written yet, so a missing row leaves the server and the
            // database untouched.
            if (preAuth == null)
            {
                return new BundleResponseDto()
                {
                    IsSuccess = false,
                    Message = $"No data found to construct the Poll Request Bundle.",
                    Errors = null
                };
            }
            // One parser instance serves both the stored JSON columns and, later, the body of the
            // poll reply.
            var fhirJsonParser = new FhirJsonParser();
            try
            {
                // All four stored JSON columns are parsed inside the try, before any server call.
                // Malformed stored JSON therefore ends in the catch with the parser's message.
                // Only the two organizations feed the outgoing bundle.
                var CoveragePeriod = fhirJsonParser.Parse<Period>(preAuth.CoveragePeriodJson);
                var storedClaimResponse = fhirJsonParser.Parse<ClaimResponse>(preAuth.ClaimResponseJson);
                var OrgProvider = fhirJsonParser.Parse<Organization>(preAuth.ProviderOrganizationJson);
                var OrgInsurer = fhirJsonParser.Parse<Organization>(preAuth.InsuranceOrganizationJson);

                // The insurer's payer-license identifier, when present, is overwritten with a
                // fixed value, and the name below is forced to a fixed string. The outgoing
                // insurer entry therefore carries these values whatever was stored. Only the
                // parsed object changes; the stored JSON is not written back.
                var insurerIdentifier = OrgInsurer.Identifier.FirstOrDefault(id => id.System == "http://dhamani.om/license/payer-license");
                if (insurerIdentifier != null && insurerIdentifier.Value != "DHAMANI")
                {
                    insurerIdentifier.Value = "DHAMANI";
                }

                if (OrgInsurer.Name != "INS-FHIR")
                {
                    OrgInsurer.Name = "INS-FHIR";
                }

                // The provider license builds the Task identifier system, the Task URL in the
                // message header, and is handed to each builder call.
                var providerLicense = preAuth.ProviderLicense;
                var createdTaskId = preAuth.CreatedTaskId;

                var taskId = preAuth.TaskId;
                // The Task is fetched by CreatedTaskId, so the bundle carries the server's current
                // copy of the Task. A null result returns a failure naming that id.
                var task = await _fhirClient.ReadAsync<Task>("Task", createdTaskId);
                if (task == null)
                {
                    return new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = $"Task with ID {createdTaskId} not found.",
                        Errors = null
                    };
                }
                // The window runs from two days before now to two days after, four days in all. If
                // now is noon UTC, it spans noon two days earlier to noon two days later. Because
                // the time is UTC, the zzz part renders as +00:00.
                var now = DateTimeOffset.UtcNow;
                var actualPeriod = new Period
                {
                    StartElement = new FhirDateTime(now.AddDays(-2).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")),
                    EndElement = new FhirDateTime(now.AddDays(2).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"))
                };


                // Every input whose type has a coding with code "period" gets the new window. An
                // input with no type or no codings yields null, which the comparison with true
                // skips.
                foreach (var param in task.Input)
                {
                    if (param.Type?.Coding?.Any(coding => coding.Code == "period") == true)
                    {
                        param.Value = actualPeriod;
                    }
                }

                // The scan stops at the first identifier under the provider-specific Task system
                // whose value differs from the Task's id. If no identifier uses that system,
                // nothing is rewritten.
                var identifierOutdated = false;
                foreach (var identifier in task.Identifier)
                {
                    if (identifier.System == $"http://{providerLicense}.dhamani.om/identifier/Task" && identifier.Value != task.Id)
                    {
                        identifierOutdated = true;
                        break;
                    }
                }

                // All identifiers are removed, not only the stale one, and a single official
                // identifier whose value is the Task id replaces them.
                if (identifierOutdated)
                {
                    task.Identifier.Clear();
                    task.Identifier.Add(new Identifier
                    {
                        System = $"http://{providerLicense}.dhamani.om/identifier/Task",
                        Value = task.Id,
                        Use = Identifier.IdentifierUse.Official
                    });
                    // The update sends the Task with the refreshed period as well, so in this case
                    // the new window is also stored on the server. The returned resource replaces
                    // the local one.
                    task = await _fhirClient.UpdateAsync(task);
                }

                // Version id and last-updated are cleared on the copy placed in the bundle only.
                // The server's copy keeps its own meta.
                if (task.Meta != null)
                {
                    task.Meta.VersionId = null;
                    task.Meta.LastUpdated = null;
                }

                // Fresh GUIDs for the bundle id and the message header id give each poll a
                // distinct message. First() throws when the provider organization has no
                // identifiers, and that lands in the catch. The header's Task URL follows the same
                // provider-license pattern as the identifier system above.
                var bundle = new PollRequestBundleBuilder()
                                .SetId(Guid.NewGuid().ToString())
                                .AddMessageHeader(
                                        Guid.NewGuid().ToString(), 
                                        $"http://{OrgProvider.Id}.dhamani.om",
                                        "http://dhamani.om/license/provider-license",
                                        OrgProvider.Identifier.First().Value,
                                        "https://ah.stg.dhamani.om/integrator/$process-message",
                                        "http://dhamani.om/license/dhamani",
                                        "dhamani",
                                        $"http://{providerLicense}.dhamani.om/Task/{task.Id}",
                                        providerLicense
                                )
                                .AddTask(task, providerLicense)
                                .AddOrganization(OrgProvider, providerLicense)
                                .AddOrganization(OrgInsurer, providerLicense)
                                .Build();

                // The body is parsed whatever the HTTP status. The status only ends up as text in
                // ResponseCode, and a body that is not a FHIR Bundle makes Parse throw into the
                // catch.
                var pollRequestBundleJson = await _fhirBundleService.SerializeBundleToJsonAsync(bundle);
                var httpResponseMessage = await _fhirBundleService.SendBundleAsync(pollRequestBundleJson);

                var content = await httpResponseMessage.Content.ReadAsStringAsync();
                var preAuthPollResponse = fhirJsonParser.Parse<Bundle>(content);

                // Only the first Task entry in the reply is used, and it may be null. Each branch
                // below checks it only once nested bundles exist.
                var responseTask = preAuthPollResponse.Entry.Select(entry => entry.Resource).OfType<Task>().FirstOrDefault();
                // Nested bundles are kept in reply order. Each is expected to hold one
                // ClaimResponse and one Coverage.
                var allBundles = preAuthPollResponse.Entry.Select(entry => entry.Resource).OfType<Bundle>().ToList();

                // A reply with no nested bundles writes nothing and ends in the "There is no Claim
                // Response." failure.
                if (allBundles.Count > 0)
                {
                    string firstBundleId = allBundles.First().Id;
                    // Every nested bundle must hold some ClaimResponse whose first item has an
                    // "eligible" adjudication whose first reason coding displays "Active
                    // contract", and a "validation-outcome" adjudication whose Value is 0. If one
                    // bundle fails either test, or has no ClaimResponse, the per-bundle branch
                    // runs. For example, two bundles where the second has validation-outcome 1 go
                    // to the else branch.
                    var allActiveContracts = allBundles.All(bundle => bundle.Entry.Any(entry => entry.Resource is ClaimResponse claimResponse &&
                                                                    claimResponse.Item?.FirstOrDefault()?.Adjudication?.FirstOrDefault(a => a.Category.Coding.Any(c => c.Code == "eligible"))?.Reason?.Coding?.FirstOrDefault()?.Display == "Active contract" &&
                                                                    claimResponse.Item?.FirstOrDefault()?.Adjudication?.FirstOrDefault(a => a.Category.Coding.Any(c => c.Code == "validation-outcome"))?.Value == 0));
                    // Both variables live outside the branches, so the else loop's last values are
                    // still set when the success result is built.
                    string PreAuthId = null;
                    var pollResponse = new PollResponse();

                    // This branch stores only the first nested bundle. It flags the row loaded at
                    // the start, whatever id the ClaimResponse request carries.
                    if (allActiveContracts)
                    {
                        var firstBundle = allBundles.First();
                        var claimResponse = firstBundle.Entry.Select(entry => entry.Resource).OfType<ClaimResponse>().FirstOrDefault();
                        var coverage = firstBundle.Entry.Select(entry => entry.Resource).OfType<Coverage>().FirstOrDefault();

                        // The checks run in order (Task, ClaimResponse, Coverage), and the first
                        // missing one returns a failure before anything is written.
                        if (responseTask == null)
                        {
                            return new BundleResponseDto
                            {
                                IsSuccess = false,
                                Message = "Task information is missing in the poll response.",
                                Errors = null
                            };
                        }

                        if (claimResponse == null)
                        {
                            return new BundleResponseDto
                            {
                                IsSuccess = false,
                                Message = "Claim response is missing in the poll response.",
                                Errors = null
                            };
                        }

                        if (coverage == null)
                        {
                            return new BundleResponseDto
                            {
                                IsSuccess = false,
                                Message = "Coverage information is missing in the poll response.",
                                Errors = null
                            };
                        }

                        // This reads the same "eligible" reason display that the active-contract
                        // test looked at, here from the first ClaimResponse in the first bundle.
                        var rejectionReason = claimResponse?.Item?.FirstOrDefault()?.Adjudication?.FirstOrDefault(a => a.Category.Coding.Any(c => c.Code == "eligible"))?.Reason?.Coding?.FirstOrDefault()?.Display;

                        // Only a missing Request stops the flow. A Request without an identifier
                        // leaves PreAuthId null, and the row is still saved with a null
                        // AuthIdBuilder.
                        if (claimResponse?.Request != null)
                        {
                            PreAuthId = claimResponse.Request.Identifier?.Value;
                        }
                        else
                        {
                            return new BundleResponseDto
                            {
                                IsSuccess = false,
                                Message = "Request information is missing in the ClaimResponse.",
                                Errors = null
                            };
                        }

                        // Flattens the Task, ClaimResponse and Coverage, and PollResponseJson
                        // keeps the whole reply body. AdjudicationOutcome takes the first
                        // adjudication of the first item, whatever its category. BenefitAmount and
                        // CopayAmount add each item's "benefit" or "copay" amount and skip items
                        // without one, so items with benefit 40, benefit 60 and none give 100;
                        // with no item list the total is 0. Each item becomes a PollResponseItem.
                        // A missing sequence or benefit amount becomes 0, and the extension code
                        // comes from the adjudication-outcome extension only when its value is a
                        // CodeableConcept.
                        pollResponse = new PollResponse
                        {
                            AuthIdBuilder = PreAuthId,
                            PollResponseJson = content,
                            ResourceType = preAuthPollResponse.Type.ToString(),
                            BundleId = preAuthPollResponse.Id,
                            ResponseCode = httpResponseMessage.StatusCode.ToString(),
                            TaskStatus = responseTask.Status.ToString(),
                            TaskIntent = responseTask.Intent.ToString(),
                            TaskPriority = responseTask.Priority.ToString(),
                            TaskCode = responseTask.Code?.Text,
                            TaskAuthoredOn = responseTask.AuthoredOn.ToString(),
                            TaskLastModified = responseTask.LastModified.ToString(),
                            TaskOwner = responseTask.Owner?.Reference,
                            TaskRequester = responseTask.Requester?.Reference,
                            PeriodStart = (responseTask.Input?.FirstOrDefault(i => i.Type.Coding.Any(c => c.Code == "period"))?.Value as Period)?.Start,
                            PeriodEnd = (responseTask.Input?.FirstOrDefault(i => i.Type.Coding.Any(c => c.Code == "period"))?.Value as Period)?.End,
                            TaskCount = responseTask.Input?.FirstOrDefault(i => i.Type.Coding.Any(c => c.Code == "count"))?.Value.ToString(),

                            ClaimResponseId = claimResponse.Id,
                            ClaimResponseStatus = claimResponse.Status?.ToString(),
                            ClaimResponseOutcome = claimResponse.Outcome?.ToString(),
                            ClaimType = claimResponse.Type?.Coding.FirstOrDefault()?.Code,
                            ClaimSubType = claimResponse.SubType?.Coding.FirstOrDefault()?.Code,
                            ClaimUse = claimResponse.Use?.ToString(),
                            ClaimPatientReference = claimResponse.Patient?.Reference,
                            ClaimInsurerReference = claimResponse.Insurer?.Reference,
                            ClaimRequestorReference = claimResponse.Requestor?.Reference,
                            ClaimCreated = claimResponse.Created.ToString(),
                            ClaimOutcome = claimResponse.Outcome?.ToString(),

                            AdjudicationOutcome = claimResponse?.Item?.FirstOrDefault()?
                                              .Adjudication?.FirstOrDefault()?.Category?.Coding?.FirstOrDefault()?.Display,
                            BenefitAmount = claimResponse?.Item?.Sum(i => i.Adjudication
                                                              .FirstOrDefault(a => a.Category.Coding.Any(c => c.Code == "benefit"))?.Amount?.Value) ?? 0,
                            CopayAmount = claimResponse?.Item?.Sum(i => i.Adjudication
                                                         .FirstOrDefault(a => a.Category.Coding.Any(c => c.Code == "copay"))?.Amount?.Value) ?? 0,
                            ClaimCoverageReference = claimResponse?.Insurance?.FirstOrDefault()?.Coverage?.Reference,

                            ClaimSubscriberId = coverage?.SubscriberId,
                            CoverageStatus = coverage?.Status?.ToString(),
                            CoverageType = coverage?.Type?.Coding?.FirstOrDefault()?.Display,
                            CoveragePeriodStart = coverage?.Period?.Start,
                            CoveragePeriodEnd = coverage?.Period?.End,

                            CoverageRelationship = coverage?.Relationship?.Coding?.FirstOrDefault()?.Display,
                            CoverageClass = coverage?.Class?.FirstOrDefault()?.Value,

                            RejectionReason = rejectionReason,
                            Items = claimResponse?.Item?.Select(i => new PollResponseItem
                            {
                                ItemSequence = i.ItemSequence ?? 0,
                                AdjudicationAmount = i.Adjudication.FirstOrDefault(a => a.Category.Coding.Any(c => c.Code == "benefit"))?.Amount?.Value ?? 0,
                                ItemExtensionCode = (i.GetExtension("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-adjudication-outcome")
                                                ?.Value as CodeableConcept)?.Coding.FirstOrDefault()?.Code,
                            }).ToList() ?? new List<PollResponseItem>()
                        };


                        // The PollResponse row is committed before the flag. If the second save
                        // throws, the row stays in the database and the catch reports a failure.
                        _context.PollResponses.Add(pollResponse);
                        await _context.SaveChangesAsync();

                        // The row is flagged so the caller can tell this pre-authorization has
                        // been polled.
                        preAuth.PollRequestDone = true;
                        _context.PreAuthReponses.Update(preAuth);
                        await _context.SaveChangesAsync();

                        // SimplifiedResponse carries the id of the ClaimResponse just stored.
                        return new BundleResponseDto
                        {
                            IsSuccess = true,
                            SimplifiedResponse = pollResponse.ClaimResponseId,
                            Message = null,
                            Errors = null
                        };
                    }
                    else
                    {
                        // Each nested bundle is checked and saved in turn. A failure in a later
                        // bundle returns after the earlier bundles' rows and flags are already
                        // committed. For example, with three bundles where the second lacks
                        // Coverage, the first row is saved and a failure is returned.
                        foreach (var fhirBundle in allBundles) 
                        {
                                // Each bundle is searched for its own first ClaimResponse and
                                // first Coverage, independent of the other bundles.
                                var claimResponse = fhirBundle.Entry.Select(entry => entry.Resource).OfType<ClaimResponse>().FirstOrDefault();
                                var coverage = fhirBundle.Entry.Select(entry => entry.Resource).OfType<Coverage>().FirstOrDefault();

                            // The reply's single Task is shared by every iteration, so if it is
                            // null the first pass fails before anything is saved.
                            if (responseTask == null)
                            {
                                return new BundleResponseDto
                                {
                                    IsSuccess = false,
                                    Message = "Task information is missing in the poll response.",
                                    Errors = null
                                };
                            }

                            if (claimResponse == null)
                            { 
                                return new BundleResponseDto
                                {
                                    IsSuccess = false,
                                    Message = "Claim response is missing in the poll response.",
                                    Errors = null
                                };
                            }

                            if (coverage == null)
                            {
                                return new BundleResponseDto
                                {
                                    IsSuccess = false,
                                    Message = "Coverage information is missing in the poll response.",
                                    Errors = null
                                };
                            }

                            // As in the active-contract branch, a Request without an identifier
                            // leaves PreAuthId null, and no pre-authorization row will match it
                            // below.
                            if (claimResponse?.Request != null)
                            {
                                PreAuthId = claimResponse.Request.Identifier?.Value;
                            }
                            else
                            {
                                return new BundleResponseDto
                                {
                                    IsSuccess = false,
                                    Message = "Request information is missing in the ClaimResponse.",
                                    Errors = null
                                };
                            }

                            // The mapping matches the active-contract branch, except that
                            // RejectionReason is read inline from this bundle's ClaimResponse.
                            pollResponse = new PollResponse
                            {
                                AuthIdBuilder = PreAuthId,
                                PollResponseJson = content,
                                ResourceType = preAuthPollResponse.Type.ToString(),
                                BundleId = preAuthPollResponse.Id,
                                ResponseCode = httpResponseMessage.StatusCode.ToString(),
                                TaskStatus = responseTask.Status.ToString(),
                                TaskIntent = responseTask.Intent.ToString(),
                                TaskPriority = responseTask.Priority.ToString(),
                                TaskCode = responseTask.Code?.Text,
                                TaskAuthoredOn = responseTask.AuthoredOn.ToString(),
                                TaskLastModified = responseTask.LastModified.ToString(),
                                TaskOwner = responseTask.Owner?.Reference,
                                TaskRequester = responseTask.Requester?.Reference,
                                PeriodStart = (responseTask.Input?.FirstOrDefault(i => i.Type.Coding.Any(c => c.Code == "period"))?.Value as Period)?.Start,
                                PeriodEnd = (responseTask.Input?.FirstOrDefault(i => i.Type.Coding.Any(c => c.Code == "period"))?.Value as Period)?.End,
                                TaskCount = responseTask.Input?.FirstOrDefault(i => i.Type.Coding.Any(c => c.Code == "count"))?.Value.ToString(),

                                ClaimResponseId = claimResponse.Id,
                                ClaimResponseStatus = claimResponse.Status?.ToString(),
                                ClaimResponseOutcome = claimResponse.Outcome?.ToString(),
                                ClaimType = claimResponse.Type?.Coding.FirstOrDefault()?.Code,
                                ClaimSubType = claimResponse.SubType?.Coding.FirstOrDefault()?.Code,
                                ClaimUse = claimResponse.Use?.ToString(),
                                ClaimPatientReference = claimResponse.Patient?.Reference,
                                ClaimInsurerReference = claimResponse.Insurer?.Reference,
                                ClaimRequestorReference = claimResponse.Requestor?.Reference,
                                ClaimCreated = claimResponse.Created.ToString(),
                                ClaimOutcome = claimResponse.Outcome?.ToString(),

                                AdjudicationOutcome = claimResponse?.Item?.FirstOrDefault()?
                                                                          .Adjudication?.FirstOrDefault()?.Category?.Coding?.FirstOrDefault()?.Display,
                                BenefitAmount = claimResponse?.Item?.Sum(i => i.Adjudication
                                                                                .FirstOrDefault(a => a.Category.Coding.Any(c => c.Code == "benefit"))?.Amount?.Value) ?? 0,
                                CopayAmount = claimResponse?.Item?.Sum(i => i.Adjudication
                                                                                .FirstOrDefault(a => a.Category.Coding.Any(c => c.Code == "copay"))?.Amount?.Value) ?? 0,
                                ClaimCoverageReference = claimResponse?.Insurance?.FirstOrDefault()?.Coverage?.Reference,

                                ClaimSubscriberId = coverage?.SubscriberId,
                                CoverageStatus = coverage?.Status?.ToString(),
                                CoverageType = coverage?.Type?.Coding?.FirstOrDefault()?.Display,
                                CoveragePeriodStart = coverage?.Period?.Start,
                                CoveragePeriodEnd = coverage?.Period?.End,

                                CoverageRelationship = coverage?.Relationship?.Coding?.FirstOrDefault()?.Display,
                                CoverageClass = coverage?.Class?.FirstOrDefault()?.Value,

                                RejectionReason = claimResponse?.Item?.FirstOrDefault()?.Adjudication?.FirstOrDefault(a => a.Category.Coding.Any(c => c.Code == "eligible"))?.Reason?.Coding?.FirstOrDefault()?.Display,
                                Items = claimResponse?.Item?.Select(i => new PollResponseItem
                                {
                                    ItemSequence = i.ItemSequence ?? 0,
                                    AdjudicationAmount = i.Adjudication.FirstOrDefault(a => a.Category.Coding.Any(c => c.Code == "benefit"))?.Amount?.Value ?? 0,
                                    ItemExtensionCode = (i.GetExtension("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-adjudication-outcome")
                                                    ?.Value as CodeableConcept)?.Coding.FirstOrDefault()?.Code,
                                }).ToList() ?? new List<PollResponseItem>()
                            };

                            // One PollResponse row is written per nested bundle, all sharing the
                            // same PollResponseJson and BundleId.
                            _context.PollResponses.Add(pollResponse);
                            await _context.SaveChangesAsync();

                            // This comparison is exact and case-sensitive, unlike the lookup at
                            // the start. A loaded row stored as "abc" with a PreAuthId of "ABC"
                            // goes to the else path.
                            if (preAuth.AuthIdBuilder == PreAuthId)
                            {
                                preAuth.PollRequestDone = true;
                                _context.PreAuthReponses.Update(preAuth);
                                await _context.SaveChangesAsync();
                            }
                            else
                            {
                                // This lookup matches on AuthIdBuilder alone, across every insurer
                                // and with no ordering. With several matches, the query does not
                                // fix which row is flagged. With no match, no row is flagged, but
                                // the poll row already saved remains.
                                var extraPreAuth = await _context.PreAuthReponses.FirstOrDefaultAsync(x => x.AuthIdBuilder == PreAuthId);
                                if (extraPreAuth != null)
                                {
                                    extraPreAuth.PollRequestDone = true;
                                    _context.PreAuthReponses.Update(extraPreAuth);
                                    await _context.SaveChangesAsync();
                                }
                            }
                        }

                        // After the loop, SimplifiedResponse holds the ClaimResponse id of the
                        // last bundle stored.
                        return new BundleResponseDto
                        {
                            IsSuccess = true,
                            SimplifiedResponse = pollResponse.ClaimResponseId,
                            Message = null,
                            Errors = null
                        };
                    }
                }
                else
                {
                    // Reached when the reply held no nested bundles. Nothing has been saved to the
                    // database at this point.
                    return new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = "There is no Claim Response.",
                        Errors = null
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception raised inside the try becomes a failure whose message carries the
                // exception text under the deserialization wording, whatever threw it. This
                // includes parsing, FHIR client and HTTP calls, and database saves. Rows already
                // committed before the exception stay saved.
                return new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = $"An error occurred during deserialization: {ex.Message}",
                    Errors = null
                };
            }
        }
    }
}
