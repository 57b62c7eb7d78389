/*
 * Turns an insurer's stored prior-authorization reply into a claim message bundle, sends such
 * bundles, and polls for the insurer's answers, persisting each raw reply so that the next step
 * can find it by claimResponseId. CreateClaimRequestAsync reads the stored poll and pre-auth rows,
 * finds the matching ClaimResponse, and registers a Practitioner, an Encounter and a Claim on the
 * FHIR server before assembling the message bundle, which it returns without sending.
 * SendClaimRequest posts a bundle and stores the reply, and SendPollRequestAsync reads the newest
 * stored reply to build and send a poll Task. The three calls are expected in that order, linked
 * only through the database rows they read and write. The private helpers join approved
 * adjudicated items with stored claim items and reduce reply JSON to simple DTOs.
 */
using System.Net.Http.Headers;
using FHIRPackage.Dtos;
using FHIRPackage.Interfaces;
using FHIRPackage.ModelsBuilder;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FHIRPackage.DbContexts;
using Microsoft.EntityFrameworkCore;
using FHIRPackage;
using System.Collections.Generic;
using Bundle = Hl7.Fhir.Model.Bundle;
using ClaimResponse = Hl7.Fhir.Model.ClaimResponse;
using Identifier = Hl7.Fhir.Model.Identifier;
using Organization = Hl7.Fhir.Model.Organization;
using ClaimInformationCategory = FHIRPackage.Enums.ClaimInformationCategory;
using FHIRPackage.Extensions;
using FHIRPackage.Enums;
using Serilog;
using Hl7.Fhir.ElementModel;
using OperationOutcome = Hl7.Fhir.Model.OperationOutcome;
using Task = System.Threading.Tasks.Task;
using System.Threading.Tasks;

namespace FHIRPackage.Services
{
    /// <summary>
    /// Service for handling Claim Request operations
    /// </summary>
    /// <apiNote>
    /// Provides methods to build and send Claim Request bundles
    /// </apiNote>
    /// <businessRule>
    /// Used to create and send Claim Request bundles with claim information
    /// </businessRule>
    public class ClaimRequestService : IClaimRequestService
    {
        /// <summary>
        /// FHIR server client used to create the Practitioner, Encounter, Claim and poll Task, to
        /// fetch the next sequential Encounter id and to update the Task; the server copies it
        /// returns are what later steps reference.
        /// </summary>
        private readonly IFhirClient _fhirClient;
        /// <summary>
        /// Serializes bundles to JSON and posts them; callers read the returned HTTP response body
        /// as a string and decide success from its content.
        /// </summary>
        private readonly IFhirBundleService _fhirBundleService;
        /// <summary>
        /// Shared EF context: read for stored poll, pre-auth, settings and claim item rows, written
        /// for claim request replies and poll replies. Both writes call SaveChangesAsync
        /// immediately, so each call commits its own row.
        /// </summary>
        private readonly FHIRDbContext _context;
        /// <summary>
        /// Only used to log a missing active settings row; other failures are returned in the DTO
        /// or thrown.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Service for handling Claim Request operations
        /// </summary>
        public ClaimRequestService(
            IFhirClient fhirClient, 
            IFhirBundleService fhirBundleService,
            FHIRDbContext context,
           ILogger logger)
        {
            _fhirClient = fhirClient;
            _fhirBundleService = fhirBundleService;
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Create and send a new Claim Request bundle
        /// </summary>
        /// <returns>Bundle submission response</returns>
        public async Task<BundleResponseDto> CreateClaimRequestAsync(string claimResponseId, CoverageEligibilityRequestDto requestDto)
        {
            // Failures leave this method in two ways: missing stored rows and the final resource
            // check throw, while an unmatched ClaimResponse, missing settings and unreadable files
            // return an IsSuccess=false DTO. The outer catch rethrows unchanged, so thrown
            // exceptions reach the caller with their original stack.
            try
            {
                // The stored poll reply is the entry point; with no OrderBy, if several rows share
                // this claimResponseId, the row taken is whichever the database returns first.
                var pollResponse = await _context.PollResponses
                    .FirstOrDefaultAsync(x => x.ClaimResponseId == claimResponseId);

                // Throwing here, rather than returning a failure DTO, means callers see an
                // exception when no poll reply was ever stored for this id.
                if (pollResponse == null)
                {
                    throw new InvalidOperationException("Poll response not found.");
                }

                // The pre-auth row is linked to the poll row through AuthIdBuilder; its stored
                // eligibility reply and eligibility system/value pair are used later for the
                // insurance PreAuthRef and the eligibility extension.
                var preAuthResponse = await _context.PreAuthReponses
                 .FirstOrDefaultAsync(x => x.AuthIdBuilder == pollResponse.AuthIdBuilder);

                if (preAuthResponse == null)
                {
                    throw new InvalidOperationException("preAuth Response not found.");
                }

                // The stored JSON must be a Bundle; the FHIR parser throws on malformed or
                // mismatched content, and that exception propagates through the outer catch.
                var pollResponseData = new FhirJsonParser().Parse<Bundle>(pollResponse.PollResponseJson);
                // Only entries whose resource is itself a Bundle are searched; each nested bundle
                // holds one insurer message with its own ClaimResponse, Patient, Organizations and
                // Coverage.
                var nestedBundles = pollResponseData.Entry.Select(entry => entry.Resource).OfType<Bundle>().ToList();

                ClaimResponse claimResponse = null;
                Bundle nestedBundle = null;
                var association = string.Empty;
                // Find the ClaimResponse matching authIdBuilder and claimResponseId
                foreach (var bundle in nestedBundles)
                {
                    // Only the first ClaimResponse in each nested bundle is examined; a second
                    // ClaimResponse in the same bundle is never considered.
                    var claimResponseEntry = bundle.Entry.Select(entry => entry.Resource).OfType<ClaimResponse>().FirstOrDefault();
                    // association is overwritten for every nested bundle visited; because the loop
                    // breaks on a match, it ends up holding the PreAuthRef of the matched bundle's
                    // ClaimResponse, or null when that bundle has none.
                    association = claimResponseEntry?.PreAuthRef;

                    if (claimResponseEntry?.Request != null)
                    {
                        var authIdBuilderValue = claimResponseEntry.Request.Identifier?.Value;

                        // Both conditions must hold: the request identifier equals the poll row's
                        // AuthIdBuilder and the resource Id equals the requested id. For example,
                        // with AuthIdBuilder "A1" and id "cr-5", a ClaimResponse with Id "cr-5"
                        // whose request identifier is "A2" is skipped.
                        if (authIdBuilderValue == pollResponse.AuthIdBuilder && claimResponseEntry.Id == claimResponseId)
                        {
                            claimResponse = claimResponseEntry;
                            nestedBundle = bundle;
                            break;
                        }
                    }
                }

                // Not finding the ClaimResponse is reported as a failure DTO, not an exception, so
                // no server resources have been created yet on this path.
                if (claimResponse == null || nestedBundle == null)
                {
                    var errorResponse = new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = $"ClaimResponse with ID {claimResponseId} not found in the poll response.",
                        Errors = null
                    };
                    return errorResponse;
                }

                // Extract relevant data from the nested bundle
                Patient patient = nestedBundle.Entry.Select(entry => entry.Resource).OfType<Patient>().FirstOrDefault();
                // The provider is the first Organization in the matched bundle with any type
                // coding "prov", whatever its system. The fallback at the next step searches the
                // outer poll bundle and also requires the organization-type code system, so it is
                // stricter than this first search.
                Organization provider = nestedBundle.Entry.Select(entry => entry.Resource).OfType<Organization>().FirstOrDefault(org => org.Type.Any(t => t.Coding.Any(c => c.Code == "prov")));
                if (provider == null)
                {
                    provider = pollResponseData.Entry.Select(entry => entry.Resource).OfType<Organization>().FirstOrDefault(org => org.Type.Any(t => t.Coding.Any(c => c.System == "http://dhamani.om/terminology/CodeSystem/organization-type" && c.Code == "prov")));
                }
                // Insurer lookup mirrors the provider one with code "ins": first the nested bundle
                // with any system, then the outer bundle with the organization-type system
                // required.
                Organization insurer = nestedBundle.Entry.Select(entry => entry.Resource).OfType<Organization>().FirstOrDefault(org => org.Type.Any(t => t.Coding.Any(c => c.Code == "ins")));
                if (insurer == null)
                {
                    insurer = pollResponseData.Entry.Select(entry => entry.Resource).OfType<Organization>().FirstOrDefault(org => org.Type.Any(t => t.Coding.Any(c => c.System == "http://dhamani.om/terminology/CodeSystem/organization-type" && c.Code == "ins")));
                }

                // The first row with IsActive true supplies license numbers through
                // GetLicenseNumber and the sandbox flag; if several rows are active, the one used
                // depends on database order.
                var dhamaniSetting = await _context.DhamaniSettings.FirstOrDefaultAsync(x => x.IsActive == true);

                // Without settings no license numbers can be derived, so the method logs and
                // returns a failure DTO before any resource is created on the server.
                if (dhamaniSetting == null)
                {
                    _logger.Error("Dhamani settings are not found in the database.");
                    var errorResponse = new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = "Dhamani settings are not found in the database.",
                        Errors = null
                    };
                    return errorResponse;
                }

                if (insurer != null)
                {
                    var identifier = insurer.Identifier.FirstOrDefault(id => id.System == "http://dhamani.om/license/payer-license");
                    // The insurer's payer-license identifier and name are replaced from
                    // requestDto.Insurer, except for the three Insurer values listed here, which
                    // keep what the server sent. This mutates the parsed Organization, and that
                    // mutated object is what AddInsurerOrganization later puts in the bundle.
                    if (identifier != null && requestDto.Insurer != Insurer.Nextcare && requestDto.Insurer != Insurer.Mednet && requestDto.Insurer != Insurer.VIPUL)
                    {
                        identifier.Value = requestDto.Insurer.GetLicenseNumber(dhamaniSetting);
                        insurer.Name = requestDto.Insurer.GetName();
                    }
                }

                var policyHolder = nestedBundle.Entry.Select(entry => entry.Resource).OfType<Organization>().FirstOrDefault(org => org.Meta.Profile.Contains("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/policyholder-organization|1.0.0"));

                // The Coverage may be absent; everything that reads it below is null-guarded, and
                // the coverage entry is then left out of the bundle.
                var coverage = nestedBundle.Entry.Select(entry => entry.Resource).OfType<Coverage>().FirstOrDefault();

                string coverageType = null;
                DateTime periodStart = default;
                DateTime periodEnd = default;
                string coverageTypeCodeValue = null;
                string coveragePlanValue = null;
                // These defaults stand when there is no Coverage: null strings and
                // DateTime.MinValue, so the Encounter identifier falls back to its own type code
                // and display.
                var serializer = new FhirJsonSerializer();

                // Serialize the Coverage object to JSON
                var coverageJson = coverage == null ? null : serializer.SerializeToString(coverage);

                // Read the coverage details
                if (coverage != null)
                {
                    // Directly access the Type object
                    coverageType = coverage?.Type?.Coding?.FirstOrDefault()?.Display;

                    // Access the Period to get Start and End dates
                    periodStart = Convert.ToDateTime(coverage?.Period?.Start);
                    // Period.Start and End are strings; Convert.ToDateTime returns
                    // DateTime.MinValue for null, so an open end does not throw, while a non-date
                    // string throws FormatException.
                    periodEnd = Convert.ToDateTime(coverage?.Period?.End);

                    // Access the group and plan classes
                    coverageTypeCodeValue = coverage?.Class?.
                     FirstOrDefault(c => c.Type.Coding.FirstOrDefault()?.Code == "group")?.Value;

                    // Each selector takes the first class whose type's first coding code is
                    // "group" or "plan"; the group value becomes the Encounter identifier's type
                    // code, with "EHCPOL" used when none is found.
                    coveragePlanValue = coverage?.Class?.
                     FirstOrDefault(c => c.Type.Coding.FirstOrDefault()?.Code == "plan")?.Value;
                }

                // The Practitioner gets a random GUID id and the request's license, name and
                // gender. The server's returned copy, createdPractitioner, is what the care team
                // reference and the bundle's Practitioner entry use.
                var practitioner = new PractitionerBuilder()
                    .SetId(Guid.NewGuid().ToString())
                    .SetMetaProfile("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/practitioner|1.0.0")
                    .SetIdentifier(
                           system: "http://dhamani.om/license/practitioner-license",
                            value: requestDto.PractitionarLicense,
                            typeSystem: "http://terminology.hl7.org/CodeSystem/v2-0203",
                            typeCode: "MD",
                            typeDisplay: "Medical License number"
                        )
                    .SetActive(true)
                    .SetName(requestDto.Practitionerfamily, requestDto.Practitionerarabicfamily, requestDto.PractitionerfirstName, requestDto.PractitionermiddleName)
                    .SetGender(requestDto.PractitionerGender)
                    .Build();


                // Send the Practitioner to the FHIR server
                var createdPractitioner = await _fhirClient.CreateAsync(practitioner);

                // Extract the practitioner name
                var practitionerName = createdPractitioner.Name.FirstOrDefault()?.ToString();

                // Calculate the next Encounter ID
                var encounterIdForSave = await _fhirClient.GetNextSequentialIdAsync<Hl7.Fhir.Model.Encounter>("Encounter");

                // The Encounter id is the server's next sequential id, and its identifier value is
                // prefix_license_id, e.g. ClinicCodePreFix "C1", provider license "123" and id
                // "42" give "C1_123_42". The period runs from one month ago to today, rebuilt from
                // year, month and day, so the time of day is dropped; AddMonths clamps, so on the
                // 31st after a 30-day month the start is the 30th.
                DateTime now = DateTime.Now;
                DateTime monthAgo = now.AddMonths(-1);
                // Create and add the Encounter
                var encounter = new EncounterBuilder()
                    .SetId(id: encounterIdForSave)
                    .SetMetaProfile("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/encounter|1.0.0")
                    .AddIdentifier($"http://{requestDto.Provider.GetLicenseNumber(dhamaniSetting)}.dhamani.om/identifier/Encounter", $"{requestDto.ClinicCodePreFix}_{requestDto.Provider.GetLicenseNumber(dhamaniSetting)}_{encounterIdForSave}", $"http://dhamani.om/terminology/CodeSystem/coverage-type", coverageTypeCodeValue ?? "EHCPOL", coverageType ?? "extended healthcare")
                    .SetStatus(Hl7.Fhir.Model.Encounter.EncounterStatus.Finished)
                    .SetClass("http://terminology.hl7.org/CodeSystem/v3-ActCode", requestDto.EncounterClassCode, requestDto.EncounterClassDisplay)
                    .SetSubject($"http://{requestDto.Provider.GetLicenseNumber(dhamaniSetting)}.dhamani.om/Patient/{patient.Id}")
                    .SetPeriod(DateTime.Parse($"{monthAgo.Year}-{monthAgo.Month}-{monthAgo.Day}"), DateTime.Parse($"{now.Year}-{now.Month}-{now.Day}"))
                    .SetServiceProvider($"http://{requestDto.Provider.GetLicenseNumber(dhamaniSetting)}.dhamani.om/Organization/{provider.Id}")
                    .Build();

                // Save the new Encounter to the FHIR server
                var createdEncounter = await _fhirClient.CreateAsync(encounter);

                var encounterId = createdEncounter.Id;

                // Define default file location
                string defaultFilePath = "wwwroot/files/CMA.pdf";

                // Handle InformationCorrectionFile
                byte[] informationCorrectionBytes;
                string informationCorrectionFileName;

                // This block repeats five times for the five documents: a non-empty upload is
                // buffered whole in memory, otherwise the default PDF is read from a path relative
                // to the process working directory. These reads happen after the Practitioner and
                // Encounter were already created on the server, so a failure return here leaves
                // those resources in place.
                if (requestDto.InformationCorrectionFile != null && requestDto.InformationCorrectionFile.Length > 0)
                {
                    try
                    {
                        informationCorrectionFileName = requestDto.InformationCorrectionFile.FileName;

                        using (var memoryStream = new MemoryStream())
                        {
                            await requestDto.InformationCorrectionFile.CopyToAsync(memoryStream);
                            // ToArray copies the buffered bytes out before the using block
                            // disposes the stream, so the bytes remain valid for the Attachment
                            // built below.
                            informationCorrectionBytes = memoryStream.ToArray();
                        }
                    }
                    catch (Exception ex)
                    {
                        // An upload that cannot be read ends the whole request with a failure DTO
                        // whose message carries the exception text.
                        return new BundleResponseDto
                        {
                            IsSuccess = false,
                            Message = $"Failed to process the uploaded file: {ex.Message}",
                            Errors = null
                        };
                    }
                }
                else
                {
                    try
                    {
                        // A missing or unreadable default file throws here and is turned into a
                        // failure DTO rather than an exception.
                        informationCorrectionBytes = System.IO.File.ReadAllBytes(defaultFilePath);
                        informationCorrectionFileName = Path.GetFileName(defaultFilePath);
                    }
                    catch (Exception ex)
                    {
                        return new BundleResponseDto
                        {
                            IsSuccess = false,
                            Message = $"Failed to read the default file: {ex.Message}",
                            Errors = null
                        };
                    }
                }

                // Every attachment is labelled application/pdf, whatever the upload's real type,
                // and stamped with the current UTC time ending in its offset; the title is the
                // upload's file name or the default file's name.
                Attachment informationCorrectionFile = new Attachment
                {
                    ContentType = "application/pdf",
                    Data = informationCorrectionBytes,
                    Title = informationCorrectionFileName,
                    Creation = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"),
                };

                // Handle MissingInformationFile
                byte[] missingInformationBytes;
                string missingInformationFileName;

                // The missing-information document is attached outside sandbox mode to supporting
                // infos whose reason code is "miss".
                if (requestDto.MissingInformation != null && requestDto.MissingInformation.Length > 0)
                {
                    try
                    {
                        missingInformationFileName = requestDto.MissingInformation.FileName;

                        using (var memoryStream = new MemoryStream())
                        {
                            await requestDto.MissingInformation.CopyToAsync(memoryStream);
                            missingInformationBytes = memoryStream.ToArray();
                        }
                    }
                    catch (Exception ex)
                    {
                        return new BundleResponseDto
                        {
                            IsSuccess = false,
                            Message = $"Failed to process the uploaded file: {ex.Message}",
                            Errors = null
                        };
                    }
                }
                else
                {
                    try
                    {
                        missingInformationBytes = System.IO.File.ReadAllBytes(defaultFilePath);
                        missingInformationFileName = Path.GetFileName(defaultFilePath);
                    }
                    catch (Exception ex)
                    {
                        return new BundleResponseDto
                        {
                            IsSuccess = false,
                            Message = $"Failed to read the default file: {ex.Message}",
                            Errors = null
                        };
                    }
                }

                Attachment missingInformationFile = new Attachment
                {
                    ContentType = "application/pdf",
                    Data = missingInformationBytes,
                    Title = missingInformationFileName,
                    Creation = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"),
                };

                // Handle MissingAttachment
                byte[] missingAttachmentBytes;
                string missingAttachmentFileName;

                // The missing-attachment document is attached outside sandbox mode to supporting
                // infos whose reason code is "att".
                if (requestDto.MissingAttachment != null && requestDto.MissingAttachment.Length > 0)
                {
                    try
                    {
                        missingAttachmentFileName = requestDto.MissingAttachment.FileName;

                        using (var memoryStream = new MemoryStream())
                        {
                            await requestDto.MissingAttachment.CopyToAsync(memoryStream);
                            missingAttachmentBytes = memoryStream.ToArray();
                        }
                    }
                    catch (Exception ex)
                    {
                        return new BundleResponseDto
                        {
                            IsSuccess = false,
                            Message = $"Failed to process the uploaded file: {ex.Message}",
                            Errors = null
                        };
                    }
                }
                else
                {
                    try
                    {
                        missingAttachmentBytes = System.IO.File.ReadAllBytes(defaultFilePath);
                        missingAttachmentFileName = Path.GetFileName(defaultFilePath);
                    }
                    catch (Exception ex)
                    {
                        return new BundleResponseDto
                        {
                            IsSuccess = false,
                            Message = $"Failed to read the default file: {ex.Message}",
                            Errors = null
                        };
                    }
                }

                Attachment missingAttachmentFile = new Attachment
                {
                    ContentType = "application/pdf",
                    Data = missingAttachmentBytes,
                    Title = missingAttachmentFileName,
                    Creation = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"),
                };

                // Handle ConsentFile
                byte[] consentFormBytes;
                string consentFormFileName;

                // The consent document is used in sandbox mode by the fixed consent entry and
                // outside it by every supporting info whose reason code is "consent".
                if (requestDto.ConsentFile != null && requestDto.ConsentFile.Length > 0)
                {
                    try
                    {
                        consentFormFileName = requestDto.ConsentFile.FileName;

                        using (var memoryStream = new MemoryStream())
                        {
                            await requestDto.ConsentFile.CopyToAsync(memoryStream);
                            consentFormBytes = memoryStream.ToArray();
                        }
                    }
                    catch (Exception ex)
                    {
                        return new BundleResponseDto
                        {
                            IsSuccess = false,
                            Message = $"Failed to process the uploaded file: {ex.Message}",
                            Errors = null
                        };
                    }
                }
                else
                {
                    try
                    {
                        consentFormBytes = System.IO.File.ReadAllBytes(defaultFilePath);
                        consentFormFileName = Path.GetFileName(defaultFilePath);
                    }
                    catch (Exception ex)
                    {
                        return new BundleResponseDto
                        {
                            IsSuccess = false,
                            Message = $"Failed to read the default file: {ex.Message}",
                            Errors = null
                        };
                    }
                }

                Attachment consentFormFile = new Attachment
                {
                    ContentType = "application/pdf",
                    Data = consentFormBytes,
                    Title = consentFormFileName,
                    Creation = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"),
                };

                // Handle AcknowledgementForm
                byte[] acknowledgementFormBytes;
                string acknowledgementFormFileName;

                // The acknowledgement document is only referenced by the fixed sandbox
                // acknowledgement entry; outside sandbox mode no reason code maps to it.
                if (requestDto.PatientAcknowledgementForm != null && requestDto.PatientAcknowledgementForm.Length > 0)
                {
                    try
                    {
                        acknowledgementFormFileName = requestDto.PatientAcknowledgementForm.FileName;

                        using (var memoryStream = new MemoryStream())
                        {
                            await requestDto.PatientAcknowledgementForm.CopyToAsync(memoryStream);
                            acknowledgementFormBytes = memoryStream.ToArray();
                        }
                    }
                    catch (Exception ex)
                    {
                        return new BundleResponseDto
                        {
                            IsSuccess = false,
                            Message = $"Failed to process the uploaded file: {ex.Message}",
                            Errors = null
                        };
                    }
                }
                else
                {
                    try
                    {
                        acknowledgementFormBytes = System.IO.File.ReadAllBytes(defaultFilePath);
                        acknowledgementFormFileName = Path.GetFileName(defaultFilePath);
                    }
                    catch (Exception ex)
                    {
                        return new BundleResponseDto
                        {
                            IsSuccess = false,
                            Message = $"Failed to read the default file: {ex.Message}",
                            Errors = null
                        };
                    }
                }

                Attachment acknowledgementFormFile = new Attachment
                {
                    ContentType = "application/pdf",
                    Data = acknowledgementFormBytes,
                    Title = acknowledgementFormFileName,
                    Creation = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"),
                };


                // Check for required resources before constructing the new bundle
                if (claimResponse == null || patient == null || provider == null || insurer == null)
                    throw new InvalidOperationException("Required resources are missing in the nested bundle.");

                // Only items that the insurer approved and that have a stored claim item row with
                // the same sequence come back, so the Claim's items and its total below reflect
                // approved items only. Before this call, patient, provider and insurer have all
                // been checked to be present.
                var items = await ExtractItemsFromClaimResponse(claimResponse);

                // Initialize ClaimRequestBuilder with required resources
                var claimId = $"{requestDto.ClinicCodePreFix}-ATH-{DateTime.Now.Year}-{Guid.NewGuid().ToString().Replace("-", "")}";

                // Find the prior authorization identifier of the claim response
                var priorAuthIdentifier = claimResponse.Identifier.FirstOrDefault(i => !string.IsNullOrEmpty(i.System) && (i.System.Contains("insurer") || i.System.Contains("claimresponse") || i.System.Contains("ClaimResponse")));
                // The prior-auth identifier is the first ClaimResponse identifier whose system
                // contains "insurer", "claimresponse" or "ClaimResponse" (a case-sensitive
                // substring test); if none matches, a fixed placeholder system and value are used
                // in the prior-auth extension.
                if (priorAuthIdentifier == null)
                {
                    priorAuthIdentifier = new Identifier
                    {
                        System = "http://default-insurer-system.com",
                        Value = "default-identifier"
                    };
                }

                // Read the focus of the eligibility response message header
                var eligibilityParser = new FhirJsonParser();
                // The stored eligibility reply must parse as a Bundle; its message header's focus
                // points at the eligibility response used in PreAuthRef.
                var eligibilityBundle = eligibilityParser.Parse<Bundle>(preAuthResponse.CovarageElegibilityResponse);
                // Takes the first MessageHeader's first focus reference and keeps the part after
                // the last '/', e.g. "CoverageEligibilityResponse/77" gives "77"; the result is
                // null when there is no header or no focus.
                var eligibilityFocusId = eligibilityBundle.Entry
                    .Where(entry => entry.Resource is MessageHeader)
                    .Select(entry => ((MessageHeader)entry.Resource).Focus.FirstOrDefault()?.Reference)
                    .FirstOrDefault()?
                    .Split('/')
                    .LastOrDefault();

                var patientReference = claimResponse.Patient.Reference;
                // Only the last path segment of the ClaimResponse's patient reference is kept,
                // e.g. "Patient/p9" gives "p9", and it is re-rooted under the provider host in the
                // Claim.
                var patientId = patientReference.Split('/').Last();

                // IsSandbox is compared with true, so a null flag counts as not sandbox.
                bool isSandbox = dhamaniSetting.IsSandbox == true;
                // The nested lists are created when missing so that the Count checks and Add calls
                // below never meet null; the caller's requestDto is changed in place.
                requestDto.ClaimDto ??= new ClaimDto();
                requestDto.ClaimDto.SupportingInfos ??= new List<SupportingInfoDto>();
                requestDto.ClaimDto.DiagnosisList ??= new List<DiagnosisDto>();

                // Sandbox mode fills in fixed supporting infos and a fixed diagnosis so that the
                // Claim carries the entries the receiver expects even when the request supplied
                // none.
                if (isSandbox)
                {
                    // Fixed systolic vital sign with sequence 1; the category code comes from the
                    // ClaimInformationCategory helper rather than a literal.
                    SupportingInfoDto vitalsSigns = new SupportingInfoDto
                    {
                        Sequence = 1,
                        CategorySystem = "http://dhamani.om/terminology/CodeSystem/claim-information-category",
                        CategoryCode = ClaimInformationCategoryHelper.ToFriendlyString(ClaimInformationCategory.vitalSignSystolic),
                        ValueQuantity = new Quantity
                        {
                            Value = 3M,
                            Unit = "mm[Hg]",
                            System = "http://unitsofmeasure.org",
                            Code = "mm[Hg]"
                        }
                    };

                    SupportingInfoDto consent = new SupportingInfoDto
                    {
                        Sequence = 2,
                        CategorySystem = "http://dhamani.om/terminology/CodeSystem/claim-information-category",
                        CategoryCode = "attachment",
                        ValueAttachment = consentFormFile,
                        ReasonSystem = "http://dhamani.om/terminology/CodeSystem/info-reason",
                        ReasonCode = "consent",
                        ReasonDisplay = "patient consent form"
                    };

                    SupportingInfoDto acknowledgement = new SupportingInfoDto
                    {
                        Sequence = 3,
                        CategorySystem = "http://dhamani.om/terminology/CodeSystem/claim-information-category",
                        CategoryCode = "attachment",
                        ValueAttachment = acknowledgementFormFile,
                        ReasonSystem = "http://dhamani.om/terminology/CodeSystem/info-reason",
                        ReasonCode = "acknowledgement",
                        ReasonDisplay = "patient acknowledgement form"
                    };

                    SupportingInfoDto chiefComplaint = new SupportingInfoDto
                    {
                        Sequence = 4,
                        CategorySystem = "http://dhamani.om/terminology/CodeSystem/claim-information-category",
                        CategoryCode = "chief-complaint",
                        ValueCode = "E11.65",
                        ValueSystem = "http://hl7.org/fhir/sid/icd-10-cm",
                        ValueDisplay = "Type 2 Diabetes Mellitus With Hyperglycemia",
                        ReasonSystem = "http://dhamani.om/terminology/CodeSystem/info-reason",
                        ReasonCode = "symptom",
                        ReasonDisplay = "Reported patient symptom"
                    };


                    // Fewer than two existing entries get the vitals, consent and acknowledgement
                    // entries appended; exactly two get only the chief complaint; three or more
                    // are left alone. For example, one existing entry becomes four, and the
                    // appended sequences 1 to 3 are fixed, so they can repeat an existing
                    // sequence.
                    if (requestDto.ClaimDto != null && requestDto.ClaimDto.SupportingInfos != null && requestDto.ClaimDto.SupportingInfos.Count < 2)
                    {
                        requestDto.ClaimDto.SupportingInfos.Add(vitalsSigns);
                        requestDto.ClaimDto.SupportingInfos.Add(consent);
                        requestDto.ClaimDto.SupportingInfos.Add(acknowledgement);
                    }
                    else if (requestDto.ClaimDto.SupportingInfos.Count < 3)
                    {
                        requestDto.ClaimDto.SupportingInfos.Add(chiefComplaint);
                    }

                    // Fixed principal diagnosis with sequence 1, used only when the request
                    // brought no diagnosis.
                    DiagnosisDto diagnosisDto = new DiagnosisDto()
                    {
                        Sequence = 1,
                        System = "http://hl7.org/fhir/sid/icd-10-cm",
                        Code = "A01.09",
                        TypeSystem = "http://dhamani.om/terminology/CodeSystem/diagnosis-type",
                        TypeCode = DiagnosisType.principal.ToString()
                    };

                    // A diagnosis list that already has entries is kept as is; the default is
                    // added only to an empty list.
                    if (requestDto.ClaimDto == null || requestDto.ClaimDto.DiagnosisList == null || requestDto.ClaimDto.DiagnosisList.Count() == 0)
                    {
                        requestDto.ClaimDto.DiagnosisList.Add(diagnosisDto);
                    }

                }

                // Update supporting info if not in test scenario
                if (!isSandbox && requestDto.ClaimDto.SupportingInfos.Count > 0)
                {
                    // Outside sandbox mode, every supporting info whose reason code is "consent",
                    // in any letter case, gets the consent attachment, replacing any attachment it
                    // already had.
                    foreach (var supportingInfo in requestDto.ClaimDto.SupportingInfos)
                    {
                        if (supportingInfo.ReasonCode?.ToLower() == "consent")
                        {
                            supportingInfo.ValueAttachment = consentFormFile;
                        }
                    }
                }

                // This pass needs more than one supporting info, so a request with a single "cor",
                // "att" or "miss" entry gets no document attached. With two or more, reason codes
                // are compared in lower case and mapped to the correction, missing-attachment and
                // missing-information files.
                if (!isSandbox && requestDto.ClaimDto.SupportingInfos.Count > 1)
                {
                    foreach (var supportingInfo in requestDto.ClaimDto.SupportingInfos)
                    {
                        if (supportingInfo.ReasonCode?.ToLower() == "cor")
                        {
                            supportingInfo.ValueAttachment = informationCorrectionFile;
                        }
                        else if (supportingInfo.ReasonCode?.ToLower() == "att")
                        {
                            supportingInfo.ValueAttachment = missingAttachmentFile;
                        }
                        else if (supportingInfo.ReasonCode?.ToLower() == "miss")
                        {
                            supportingInfo.ValueAttachment = missingInformationFile;
                        }
                    }
                }

                // Claim references are rooted on the provider Organization's first identifier
                // value, whatever its system, while the Encounter and care team use the license
                // from requestDto.Provider; both forms appear in the same Claim. The type code is
                // the lower-cased enum name "institutional", and the subtype is copied from the
                // ClaimResponse.
                var claimBuilder = new ClaimRequestBuilder(claimId)
                   .SetId(claimId)
                   .SetMetaProfile("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/institutional-claim|1.0.0")
                   .SetStatus(FinancialResourceStatusCodes.Active)
                   .SetIdentifier($"http://{provider.Identifier.FirstOrDefault()?.Value}.dhamani.om/identifier/Claim", claimId)
                   .SetType(claimResponse.Type.Coding.FirstOrDefault()?.System, ClaimType.Institutional.ToString().ToLower(), ClaimType.Institutional.ToString())
                   .SetSubType(claimResponse.SubType.Coding.FirstOrDefault()?.System, claimResponse.SubType.Coding.FirstOrDefault()?.Code, claimResponse.SubType.Text)
                   .SetUse(ClaimUseCode.Claim)
                   .SetPatient($"http://{provider.Identifier.FirstOrDefault()?.Value}.dhamani.om/Patient/{patientId}")
                   .SetCreated(DateTime.Now)
                   .SetProvider($"http://{provider.Identifier.FirstOrDefault()?.Value}.dhamani.om/Organization/{provider.Id}")
                   .SetInsurer($"http://{provider.Identifier.FirstOrDefault()?.Value}.dhamani.om/Organization/{insurer.Id}")
                    .SetPriority(code: requestDto.ClaimPriority.ToString().ToLower(), system: "http://terminology.hl7.org/CodeSystem/processpriority", display: requestDto.ClaimPriority.ToString())
                    .SetPayee(code: "provider", system: "http://terminology.hl7.org/CodeSystem/payeetype", display: "provider")

                   .AddCareTeams(new List<CareTeamDto>
                   {
                       new CareTeamDto
                       {
                           // A single care team member with sequence 1 and fixed role and
                           // qualification codes, pointing at the Practitioner id the server
                           // returned.
                           Sequence = 1,
                           ProviderReference = $"http://{requestDto.Provider.GetLicenseNumber(dhamaniSetting)}.dhamani.om/Practitioner/{createdPractitioner.Id}",
                           RoleSystem = "http://dhamani.om/terminology/CodeSystem/practitioner-role",
                           RoleCode = "T13",
                           QualificationSystem = "http://dhamani.om/terminology/CodeSystem/practice-codes",
                           QualificationCode = "GS01"
                       }
                   })
                   .AddSupportingInfos(requestDto.ClaimDto.SupportingInfos)
                   .AddDiagnoses(requestDto.ClaimDto.DiagnosisList, true);

                // Exactly one focal insurance is sent. For requestDto.Insurer equal to Nextcare,
                // PreAuthRef holds only the association value taken from the matched
                // ClaimResponse; for every other insurer it holds AuthIdBuilder followed by the
                // eligibility focus id, and either may be null.
                var insurances = new List<InsuranceDto>();

                // Add insurance entries
                insurances.Add(new InsuranceDto
                {
                    Sequence = 1,
                    Focal = true,
                    CoverageReference = $"http://{provider.Identifier.FirstOrDefault()?.Value}.dhamani.om/Coverage/{coverage?.Id}",
                    PreAuthRef = requestDto.Insurer == Insurer.Nextcare
                   ? new List<string> { association }
                   : new List<string> { preAuthResponse.AuthIdBuilder, eligibilityFocusId }
                });

                // The total is the sum of unit price times quantity, with quantity 1 when it is
                // null or not positive: items of 10.5 × 2 and 4 × null give 21 + 4 = 25. The
                // benefit extension sums BenefitAmount in OMR, and the encounter extension uses
                // the locally built Encounter's id.
                var newBundle = claimBuilder
                    .AddInsurances(insurances)
                    .AddItems(items)
                    .SetTotal(items.Items.Sum(i => (i.UnitPriceValue * (i.QuantityValue != null && i.QuantityValue > 0 ? i.QuantityValue.Value : decimal.One))))
                    .AddBenefitExtension(new Money
                    {
                        Value = items.Items.Sum(i => i.BenefitAmount),
                        Currency = Money.Currencies.OMR
                    })
                    .AddEncounterExtension($"http://{provider.Identifier.FirstOrDefault()?.Value}.dhamani.om/Encounter/{encounter?.Id}")
                    .AddEligibilityResponseExtension(
                        preAuthResponse.coverageEligibilityResponseSystem,
                        preAuthResponse.coverageEligibilityResponseValue
                    )
                    .AddPriorAuthResponseExtension(priorAuthIdentifier.System, priorAuthIdentifier.Value)
                    .AddPractitionerExtension(practitioner?.Id, requestDto.PractitionarLicense, practitioner?.Name.FirstOrDefault()?.Text ?? "Not found")
                    .Build();


                // The server's copy of the Claim, not the local build, is what is cleaned, rounded
                // and put into the bundle.
                var newCreatedClaim = await _fhirClient.CreateAsync(newBundle);


                var createdClaimId = newCreatedClaim.Id;

                // Remove versionId from newCreatedClaim.Meta
                if (newCreatedClaim.Meta != null)
                {
                    // Server-assigned version and last-updated metadata are cleared so that the
                    // outgoing message carries the Claim without server bookkeeping.
                    newCreatedClaim.Meta.VersionId = null;
                    newCreatedClaim.Meta.LastUpdated = null;

                }

                // Round the Total Value to five decimals
                var originalTotalValue = newCreatedClaim.Total.Value.Value;
                // Math.Round uses banker's rounding by default: 1.234565 becomes 1.23456 because
                // the tie goes to the even digit. A Claim with no Total makes this line throw.
                var roundedTotalValue = Math.Round(originalTotalValue, 5);

                // Update only if rounding changes the value
                if (originalTotalValue != roundedTotalValue)
                {
                    newCreatedClaim.Total.Value = roundedTotalValue;
                }

                // Round values for items and their extensions
                foreach (var item in newCreatedClaim.Item)
                {
                    // Round UnitPrice value if it exists
                    var originalUnitPriceValue = item.UnitPrice?.Value;
                    // Items without a unit price or net value are skipped; only present values are
                    // rounded to five places.
                    if (originalUnitPriceValue.HasValue)
                    {
                        var roundedUnitPriceValue = Math.Round(originalUnitPriceValue.Value, 5);
                        if (originalUnitPriceValue.Value != roundedUnitPriceValue)
                        {
                            item.UnitPrice.Value = roundedUnitPriceValue;
                        }
                    }

                    // Round Net value if it exists
                    var originalNetValue = item.Net?.Value;
                    if (originalNetValue.HasValue)
                    {
                        var roundedNetValue = Math.Round(originalNetValue.Value, 5);
                        if (originalNetValue.Value != roundedNetValue)
                        {
                            item.Net.Value = roundedNetValue;
                        }
                    }

                    // Round extensions within the item
                    if (item.Extension != null)
                    {
                        foreach (var extension in item.Extension)
                        {
                            // Only item extensions holding Money with a value are rounded; other
                            // extension types and nested extensions are left untouched.
                            if (extension.Value is Money moneyExtension && moneyExtension.Value.HasValue)
                            {
                                decimal originalExtensionValue = moneyExtension.Value.Value;
                                var roundedExtensionValue = Math.Round(originalExtensionValue, 5);
                                if (originalExtensionValue != roundedExtensionValue)
                                {
                                    moneyExtension.Value = roundedExtensionValue;
                                }
                            }
                        }
                    }
                }

                var claimRequestBundleBuilder = new ClaimRequestBundleBuilder();
                    // The message header takes the server Claim id, the provider's first
                    // identifier value or an empty string, and the insurer license and name from
                    // requestDto.Insurer, so it can name a different insurer than the Organization
                    // in the bundle when that Organization was not overwritten.
                    claimRequestBundleBuilder.AddMessageHeader(createdClaimId, provider.Identifier.FirstOrDefault()?.Value ?? "", requestDto.Insurer.GetLicenseNumber(dhamaniSetting), requestDto.Insurer.GetName(), provider.Name);
                    // The rounded server copy of the Claim is added; the later entries are added
                    // in the order written below.
                    claimRequestBundleBuilder.AddClaim(newCreatedClaim, provider.Identifier.FirstOrDefault()?.Value ?? "");
                 
                    // Add Policy Holder Organization only if it exists
                if (coverage?.PolicyHolder?.Reference != null)
                {
                    string policyHolderId;

                    if (coverage?.PolicyHolder != null && coverage.PolicyHolder.Reference != null)
                    {
                        var originalReference = coverage.PolicyHolder.Reference;
                        // The policy holder reference is re-rooted from a fixed source server base
                        // to the provider's license host; only an exact prefix match is replaced.
                        // This changes the Coverage object itself, so the Coverage entry added
                        // later carries the new reference.
                        var updatedReference = originalReference.Replace(
                            "http://betaoman-middleware.mednet-global.com/fhir",
                            $"http://{requestDto.Provider.GetLicenseNumber(dhamaniSetting)}.dhamani.om"
                        );
                        coverage.PolicyHolder.Reference = updatedReference;
                    }

                    // The id is the text after the last '/', e.g. ".../Organization/ph-7" gives
                    // "ph-7"; a reference without '/' gives LastIndexOf -1, plus 1 is 0, so the
                    // whole string is used.
                    policyHolderId = coverage.PolicyHolder.Reference.Substring(coverage.PolicyHolder.Reference.LastIndexOf("/") + 1);

                    // The policy holder is looked up by Id in the matched nested bundle only; if
                    // it is not there, policyHolderOrg stays null and is still passed to the
                    // builder below.
                    var policyHolderOrg = nestedBundle.Entry
                        .Select(entry => entry.Resource)
                        .OfType<Organization>()
                        .FirstOrDefault(org => org.Id == policyHolderId);


                    if (policyHolderOrg != null)
                    {
                        // An Organization with no identifiers gets a single payer-license
                        // identifier carrying the requested insurer's license number.
                        if (policyHolderOrg.Identifier == null || !policyHolderOrg.Identifier.Any())
                        {
                            policyHolderOrg.Identifier = new List<Identifier>
                        {
                            new Identifier
                            {
                                System = "http://dhamani.om/license/payer-license",
                                Value = requestDto.Insurer.GetLicenseNumber(dhamaniSetting)
                            }
                        };
                        }
                        else
                        {
                            // When identifiers exist, the payer-license one is overwritten or, if
                            // absent, appended; other identifiers are kept.
                            var identifier = policyHolderOrg.Identifier.FirstOrDefault(i => i.System == "http://dhamani.om/license/payer-license");

                            if (identifier == null)
                            {
                                policyHolderOrg.Identifier.Add(new Identifier
                                {
                                    System = "http://dhamani.om/license/payer-license",
                                    Value = requestDto.Insurer.GetLicenseNumber(dhamaniSetting)
                                });
                            }
                            else
                            {
                                identifier.Value = requestDto.Insurer.GetLicenseNumber(dhamaniSetting);
                            }
                        }
                        // The Organization is made to carry an organization-type "ins" coding: a
                        // new Type list when it has none, or an added concept when no existing
                        // coding matches that system and code.
                        if (policyHolderOrg.Type == null || !policyHolderOrg.Type.Any())
                        {
                            policyHolderOrg.Type = new List<CodeableConcept>
                        {
                            new CodeableConcept
                            {
                                Coding = new List<Coding>
                                {
                                    new Coding
                                    {
                                        System = "http://dhamani.om/terminology/CodeSystem/organization-type",
                                        Code = "ins"
                                    }
                                }
                            }
                        };
                        }
                        else
                        {
                            var type = policyHolderOrg.Type.FirstOrDefault(t => t.Coding.Any(c => c.System == "http://dhamani.om/terminology/CodeSystem/organization-type" && c.Code == "ins"));

                            if (type == null)
                            {
                                policyHolderOrg.Type.Add(new CodeableConcept
                                {
                                    Coding = new List<Coding>
                                    {
                                        new Coding
                                        {
                                            System = "http://dhamani.om/terminology/CodeSystem/organization-type",
                                            Code = "ins"
                                        }
                                    }
                                });
                            }

                        }
                        // The policy holder is always marked active before it is added.
                        policyHolderOrg.Active = true;
                    }

                    if (policyHolderOrg != null)
                    {
                      
                        // The entry is found by a substring test on FullUrl, so the first entry
                        // whose URL merely contains the id is taken.
                        var policyHolderEntry = nestedBundle.Entry
                            .FirstOrDefault(entry => entry.FullUrl.Contains(policyHolderId));
                        
                        if (policyHolderEntry != null)
                        {
                            var originalFullUrl = policyHolderEntry.FullUrl;
                            // The entry's FullUrl base is swapped in the same way as the reference
                            // above, but without the path suffix, and again only an exact match is
                            // replaced.
                            var updatedFullUrl = originalFullUrl.Replace(
                                "http://betaoman-middleware.mednet-global.com",
                                $"http://{requestDto.Provider.GetLicenseNumber(dhamaniSetting)}.dhamani.om"
                            );
                            policyHolderEntry.FullUrl = updatedFullUrl;
                        }
                    }

                    // Add the policy holder organization and related entries to the bundle
                    claimRequestBundleBuilder.AddPolicyHolderOrganization(policyHolderId, policyHolderOrg, requestDto.Provider.GetLicenseNumber(dhamaniSetting));
                }

                    // Add other resources to the bundle
                    claimRequestBundleBuilder.AddPatient(patient.Id, patient, provider.Identifier.FirstOrDefault()?.Value ?? "");
                    // Provider and insurer entries are rooted on the provider's first identifier
                    // value; the insurer object is the one whose license and name may have been
                    // overwritten earlier.
                    claimRequestBundleBuilder.AddProviderOrganization(provider.Id, provider, provider.Identifier.FirstOrDefault()?.Value ?? "");
                    claimRequestBundleBuilder.AddInsurerOrganization(insurer.Id, insurer, provider.Identifier.FirstOrDefault()?.Value ?? "");
                    if (coverage != null)
                    {
                        // The Coverage added here is the mutated object, with its policy holder
                        // reference already re-rooted when one was present.
                        claimRequestBundleBuilder.AddCoverage(coverage.Id, coverage, provider.Identifier.FirstOrDefault()?.Value ?? "");
                    }
                    if (encounter != null)
                    {
                        // The locally built Encounter is added, not the copy returned by the
                        // server.
                        claimRequestBundleBuilder.AddEncounter(encounter.Id, encounter, provider.Identifier.FirstOrDefault()?.Value ?? "");
                    }

                    if (practitioner != null)
                    {
                        // The entry is the server's Practitioner copy, although the condition
                        // tests the locally built one.
                        claimRequestBundleBuilder.AddPractitioner(createdPractitioner.Id, createdPractitioner, provider.Identifier.FirstOrDefault()?.Value ?? "");
                    }

                    // Build the final bundle
                    var claimRequestBundle = claimRequestBundleBuilder.Build();

                // The bundle is only returned; posting it is left to SendClaimRequest.
                return new BundleResponseDto
                {
                    IsSuccess = true,
                    Data = claimRequestBundle
                };
            }
            catch (Exception)
            {
                // Rethrows unchanged, keeping the original exception type and stack.
                throw;
            }
        }

        /// <summary>
        /// Send a claim request bundle
        /// </summary>
        /// <param name="claimRequest"></param>
        /// <param name="claimResponseId"></param>
        /// <returns>Bundle submission response</returns>
        public async Task<BundleResponseDto> SendClaimRequest(Bundle claimRequest, string claimResponseId)
        {
            // The bundle service turns the FHIR Bundle into JSON before it is posted.
            var claimRequestJsonBundle = await _fhirBundleService.SerializeBundleToJsonAsync(claimRequest);

            // Send the bundle to the $process-message endpoint
            var claimRequestResponse = await _fhirBundleService.SendBundleAsync(claimRequestJsonBundle);

            // The HTTP status code is not inspected; only the body decides between error and
            // success.
            var claimRequestResponseContent = await claimRequestResponse.Content.ReadAsStringAsync();

            // Check if the response contains an OperationOutcome
            if (claimRequestResponseContent.Contains("\"resourceType\": \"OperationOutcome\""))
            {
                // Detection needs the exact text "resourceType": "OperationOutcome" with one space
                // after the colon; a reply that matches is reported with the first issue's details
                // text, or "Unknown error" when it has none, and is not stored.
                var operationOutcome = JObject.Parse(claimRequestResponseContent);

                // Extract relevant fields
                var issueText = operationOutcome["issue"]?[0]?["details"]?["text"]?.ToString();

                return new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = $"PreAuth request processing error: {issueText ?? "Unknown error"}",
                    Errors = new List<string> { issueText ?? "Unknown error" }
                };
            }

            // The raw reply is stored under claimResponseId; SendPollRequestAsync later reads the
            // newest such row.
            var claimRequestRespose = new ClaimRequestRespose
            {
                ClaimRequestResponseJson = claimRequestResponseContent,
                claimResponseId = claimResponseId
            };

            // The reply is parsed before anything is saved, so a reply that is not a valid Bundle
            // throws and no row is stored.
            var simplifiedResponse = ExtractSimplifiedClaimResponse(claimRequestResponseContent);

            _context.ClaimRequestResposes.Add(claimRequestRespose);
            // The reply row is committed at once, separate from any other unit of work on this
            // context.
            await _context.SaveChangesAsync();

            // Success returns only the simplified view; the raw reply lives in the database row.
            return new BundleResponseDto
            {
                IsSuccess = true,
                SimplifiedResponse = simplifiedResponse
            };
        }

        /// <summary>
        /// Poll a claim request
        /// </summary>
        /// <param name="claimResponseId"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public async Task<SimplifiedClaimRequestResponseDto> SendPollRequestAsync(string claimResponseId)
        {
            // Exceptions from the lookup and profile checks pass straight through; everything
            // after parsing starts runs inside the inner try and is rewrapped there.
            try
            {
                // Retrieve the last ClaimRequestRespose based on claimResponseId
                var lastClaimRequestResponse = await _context.ClaimRequestResposes
                    .OrderByDescending(c => c.Id)
                    .FirstOrDefaultAsync(x => x.claimResponseId == claimResponseId);

                // Check if data was retrieved
                if (lastClaimRequestResponse == null)
                {
                    // Reached when no claim request reply was stored for this id; when several
                    // exist, the one with the highest Id is used.
                    throw new InvalidOperationException("No data found to construct the Poll Request Bundle.");
                }

                // Replace jsonData with the ClaimRequestResponseJson
                string jsonData = lastClaimRequestResponse.ClaimRequestResponseJson;

                // Parse the JSON string
                JObject jsonObject = JObject.Parse(jsonData);

                // Extract the Organization resources
                var preAuthProvider = jsonObject["entry"]?.FirstOrDefault(entry => entry["resource"]?["resourceType"]?.ToString() == "Organization" &&
                                                                entry["resource"]?["meta"]?["profile"]?.Any(p => p.ToObject<string>() == "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/provider-organization|1.0.0") == true)?["resource"];

                // Extract the provider identifier
                var providerIdentifier = preAuthProvider?["identifier"]?.FirstOrDefault(identifier => identifier["system"]?.ToString() == "http://dhamani.om/license/provider-license")?["value"]?.ToString();


                // Provider and insurer are found among the top-level entries by exact profile
                // string, including its version suffix; the provider license comes from the
                // provider-license identifier and roots every URL in the Task and bundle.
                var preAuthInsurer = jsonObject["entry"]?.FirstOrDefault(entry => entry["resource"]?["resourceType"]?.ToString() == "Organization" &&
                                                               entry["resource"]?["meta"]?["profile"]?.Any(p => p.ToObject<string>() == "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/insurer-organization|1.0.0") == true)?["resource"];


                // Ensure resources were found with correct profiles
                if (preAuthProvider == null || preAuthInsurer == null)
                {
                    // Both Organizations are required because they become the Task's requester and
                    // owner and are included in the poll bundle.
                    throw new InvalidOperationException("Could not find organizations with the correct profiles in the response JSON.");
                }


                // Convert the JToken to JSON string
                string providerJson = preAuthProvider.ToString();
                // The JTokens are turned back into JSON text so that the FHIR parser can build
                // typed Organization resources from them.
                string insurerJson = preAuthInsurer.ToString();

                var parser = new FhirJsonParser();
                // Every exception in this block, including the server calls and the database save,
                // is rethrown as InvalidOperationException with only the original message, so the
                // original type and stack are lost.
                try
                {
                    var organizationResourceProvider = parser.Parse<Organization>(providerJson);

                    var organizationResourceInsurer = parser.Parse<Organization>(insurerJson);

                    var identifier = organizationResourceInsurer.Identifier.FirstOrDefault(id => id.System == "http://dhamani.om/license/payer-license");

                    // The insurer's payer-license value is forced to a fixed literal, and the name
                    // below to another fixed literal, whatever the stored reply held.
                    if (identifier != null && identifier.Value != "DHAMANI")
                    {
                        identifier.Value = "DHAMANI";
                    }

                    if (organizationResourceInsurer.Name != "INS-FHIR")
                    {
                        organizationResourceInsurer.Name = "INS-FHIR";
                    }

                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    // A four-day window centred on the current UTC time, written with milliseconds
                    // and offset, tells the poll which messages to return.
                    var period = new Hl7.Fhir.Model.Period
                    {
                        StartElement = new FhirDateTime(now.AddDays(-2).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")),
                        EndElement = new FhirDateTime(now.AddDays(2).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"))
                    };

                    // The same GUID is the Task's resource id and its identifier value, so the two
                    // agree unless the server assigns another id.
                    var taskId = Guid.NewGuid().ToString();
                    // Create the Task using TaskBuilder
                    var pollTask = new TaskBuilder(taskId)
                        .SetIdentifier(
                            system: $"http://{providerIdentifier}.dhamani.om/identifier/Task",
                            value: taskId,
                            use: Identifier.IdentifierUse.Official)
                        .SetStatus(Hl7.Fhir.Model.Task.TaskStatus.Requested)
                        .SetIntent(Hl7.Fhir.Model.Task.TaskIntent.Order)
                        .SetPriority(RequestPriority.Stat)
                        .SetCode("http://dhamani.om/terminology/CodeSystem/task-code", "poll", "Poll")
                        .SetAuthoredOn(DateTime.Now)
                        .SetLastModified(DateTime.Now)
                        .SetRequester($"http://{providerIdentifier}.dhamani.om/Organization/{organizationResourceProvider.Id}")
                        .SetOwner($"http://{providerIdentifier}.dhamani.om/Organization/{organizationResourceInsurer.Id}")
                        .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "include-message-type", "Include Message Type", "priorauth-response")
                        .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "include-message-type", "Include Message Type", "claim-response")
                        .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "period", "Period", period)
                        .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "count", "Count", 10)
                        .Build();

                    // Send the Task to the FHIR server
                    var createdTask = await _fhirClient.CreateAsync(pollTask);

                    var taskID = createdTask.Id;

                    if (createdTask == null)
                    {
                        throw new InvalidOperationException($"Task with ID {taskID} not found.");
                    }

                    // Update the period parameter
                    foreach (var input in createdTask.Input)
                    {
                        // The period input on the server's copy is set back to the locally built
                        // Period before the Task is bundled.
                        if (input.Type?.Coding?.Any(coding => coding.Code == "period") == true)
                        {
                            input.Value = period;
                        }
                    }

                    // Ensure the Task has the correct identifier
                    bool identifierUpdated = false;
                    foreach (var taskIdentifier in createdTask.Identifier)
                    {
                        // Only identifiers with the provider's Task system are checked; if the
                        // server gave the Task an id other than the GUID sent, for example "17",
                        // the identifier no longer matches the id.
                        if (taskIdentifier.System == $"http://{providerIdentifier}.dhamani.om/identifier/Task" && taskIdentifier.Value != createdTask.Id)
                        {
                            identifierUpdated = true;

                            break;
                        }
                    }

                    if (identifierUpdated)
                    {
                        // All identifiers are replaced by one whose value is the server id, and
                        // the Task is updated on the server so that both copies agree.
                        createdTask.Identifier.Clear();
                        createdTask.Identifier.Add(new Identifier
                        {
                            System = $"http://{providerIdentifier}.dhamani.om/identifier/Task",
                            Value = createdTask.Id,
                            Use = Identifier.IdentifierUse.Official
                        });

                        createdTask = await _fhirClient.UpdateAsync(createdTask);
                    }

                    // Remove versionId from createdTask.Meta
                    if (createdTask.Meta != null)
                    {
                        // Version and last-updated metadata are cleared before the Task is placed
                        // in the message, as was done for the Claim.
                        createdTask.Meta.VersionId = null;
                        createdTask.Meta.LastUpdated = null;
                    }

                    // Specify the Task to include in the Bundle
                    var pollRequestBundle = new PollRequestBundleBuilder()
                        .SetId(Guid.NewGuid().ToString())
                        .AddMessageHeader(
                           Guid.NewGuid().ToString(),
                           $"http://{organizationResourceProvider.Id}.dhamani.om",
                           "http://dhamani.om/license/provider-license",
                           organizationResourceProvider.Identifier.First().Value,
                           "https://ah.stg.dhamani.om/integrator/$process-message",
                           "http://dhamani.om/license/dhamani",
                           "dhamani",
                           $"http://{providerIdentifier}.dhamani.om/Task/{createdTask.Id}",
                           providerIdentifier
                       )
                        .AddTask(createdTask, providerIdentifier)
                        .AddOrganization(organizationResourceProvider, providerIdentifier)
                        .AddOrganization(organizationResourceInsurer, providerIdentifier)
                        .Build();


                    // The bundle built just above has a message header from the provider's host to
                    // a fixed endpoint, focused on the Task; it reads the provider's first
                    // identifier with First, which throws when the provider has none.
                    var pollRequestBundleJson = await _fhirBundleService.SerializeBundleToJsonAsync(pollRequestBundle);

                    // Send the bundle to the $process-message endpoint
                    var pollResponse = await _fhirBundleService.SendBundleAsync(pollRequestBundleJson);

                    // As with the claim send, the HTTP status is not checked before the body is
                    // used.
                    var pollResponseContent = await pollResponse.Content.ReadAsStringAsync();

                    // Parsing here makes a reply that is not a valid Bundle throw before the row
                    // below is saved.
                    var pollResponseData = parser.Parse<Bundle>(pollResponseContent);

                    // The simplified view is built from the raw JSON rather than from the parsed
                    // Bundle.
                    var response = SimplifyClaimRequestResponse(pollResponseContent);
                    var claimPollRequest = new ClaimPollRequest
                    {
                        claimResponseId = claimResponseId,
                        JsonResponse = pollResponseContent
                    };
                    _context.ClaimPollRequests.Add(claimPollRequest);
                    // Each poll reply is kept as a new row, so repeated polls build up a history
                    // for the same claimResponseId.
                    await _context.SaveChangesAsync();

                    return response; // Return the simplified response
                }
                catch (Exception ex)
                {
                    // The wrapper message mentions deserialization even when the network call or
                    // the save failed.
                    throw new InvalidOperationException($"An error occurred during deserialization: {ex.Message}");
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged from the outer block.
                throw;
            }
        }

        /// <summary>
        /// Builds claim items by walking the ClaimResponse's items and keeping those the insurer
        /// approved, taking coded item details from stored rows with the same sequence and amounts
        /// from the insurer's adjudications.
        /// </summary>
        private async Task<ClaimRequestItemsDto> ExtractItemsFromClaimResponse(ClaimResponse claimResponse)
        {
            var authIdBuilder = claimResponse.Request?.Identifier?.Value;

            if (authIdBuilder == null)
            {
                // Without the request identifier the stored items cannot be found; a plain
                // Exception is thrown, which CreateClaimRequestAsync passes on to its caller.
                throw new Exception("AuthIdBuilder not found in the ClaimResponse.");
            }

            // All stored items for this authorization are loaded at once and matched in memory by
            // sequence.
            var claimResponseItems = await _context.ClaimItems
                .Where(x => x.AuthIdBuilder == authIdBuilder)
                .ToListAsync();

            var claimItems = new ClaimRequestItemsDto();

            // Items with no approved adjudication-outcome extension, or with no stored row, are
            // dropped silently, so the result may be empty and the Claim total then comes to 0.
            foreach (var item in claimResponse.Item)
            {
                var serializer = new FhirJsonSerializer();


                // Extract the relevant extension from the item
                var adjudicationOutcomeExtension = item.Extension?.FirstOrDefault(ext =>
                    ext.Url == "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-adjudication-outcome" &&
                    ext.Value is CodeableConcept concept &&
                    concept.Coding.Any(c => c.Code == "approved"));

                // If the extension is found, serialize it to a string
                if (adjudicationOutcomeExtension != null)
                {
                    // The approving extension is kept whole as FHIR JSON text in
                    // AdjudicationOutcome.
                    string adjudicationOutcomeExtensionString = serializer.SerializeToString(adjudicationOutcomeExtension);

                    // Find matching claim item from the database based on the item sequence
                    var claimItem = claimResponseItems.FirstOrDefault(x => x.Sequence == item.ItemSequence);

                    // The first stored row with the same sequence supplies codes, quantity, unit
                    // price and tax. NetValue and BenefitAmount both take the "benefit"
                    // adjudication amount, defaulting to 0; patient share falls back to the stored
                    // value; approved quantity defaults to 0.000 and Factor is fixed at 1.
                    if (claimItem != null)
                    {
                        // Populate properties from the database
                        var claimItemDto = new ClaimItemDto
                        {
                            Sequence = claimItem.Sequence,
                            NetValue = item.Adjudication?.FirstOrDefault(a => a.Category?.Coding?.Any(c => c.Code == "benefit") ?? false)?.Amount?.Value ?? default,
                            PatientShareValue = item.Adjudication?.FirstOrDefault(a => a.Category?.Coding?.Any(c => c.Code == "patientShare") ?? false)?.Amount?.Value ?? claimItem.PatientShareValue,
                            CareTeamSequence = claimItem.CareTeamSequence,
                            InternalCode = claimItem.InternalCode,
                            InternalCodeSystem = claimItem.InternalCodeSystem,
                            InternalDisplay = claimItem.InternalDisplay,
                            OslCode = claimItem.OslCode,
                            OslDisplay = claimItem.OslDisplay,
                            OslSystem = claimItem.OslSystem,
                            PackageValue = claimItem.PackageValue,
                            PayerCode = claimItem.PayerCode,
                            PayerCodeSystem = claimItem.PayerCodeSystem,
                            PayerDisplay = claimItem.PayerDisplay,
                            QuantityCode = claimItem.QuantityCode,
                            QuantitySystem = claimItem.QuantitySystem,
                            QuantityUnit = claimItem.QuantityUnit,
                            QuantityValue = claimItem.QuantityValue,
                            ServicedDate = claimItem.ServicedDate,
                            TaxValue = claimItem.TaxValue,
                            UnitPriceValue = claimItem.UnitPriceValue,


                            // Extract additional values from the item
                            Factor = 1,
                            BenefitAmount = item.Adjudication?.FirstOrDefault(a => a.Category?.Coding?.Any(c => c.Code == "benefit") ?? false)?.Amount?.Value ?? default,
                            CopayAmount = item.Adjudication?.FirstOrDefault(a => a.Category?.Coding?.Any(c => c.Code == "copay") ?? false)?.Amount?.Value ?? default,
                            ApprovedQuantity = item.Adjudication?.FirstOrDefault(a => a.Category?.Coding?.Any(c => c.Code == "approved-quantity") ?? false)?.Value ?? 0.000M,

                            // Add the serialized extension string
                            AdjudicationOutcome = adjudicationOutcomeExtensionString // Store the serialized extension string
                        };

                        claimItems.Items.Add(claimItemDto);
                    }
                }
            }
            // Returns the items in the ClaimResponse's item order.
            return claimItems;
        }

        /// <summary>
        /// Reads the top-level entries of a claim reply with the typed parser; when several entries
        /// share a type, the last one wins.
        /// </summary>
        private SimplifiedClaimResponseDto ExtractSimplifiedClaimResponse(string responseData)
        {
            var simplifiedResponse = new SimplifiedClaimResponseDto();

            var parser = new FhirJsonParser();
            // Parsing throws on malformed JSON, so the null check below only covers a parse that
            // succeeds with no entries.
            var bundle = parser.Parse<Bundle>(responseData);

            if (bundle == null || bundle.Entry == null)
            {
                simplifiedResponse.Message = "Invalid or empty response data.";
                return simplifiedResponse;
            }

            foreach (var entry in bundle.Entry)
            {
                // Entries are dispatched on their FHIR type name; other types are ignored.
                switch (entry.Resource.TypeName)
                {
                    case "ClaimResponse":
                        var claimResponse = (ClaimResponse)entry.Resource;
                        simplifiedResponse.ClaimResponseId = claimResponse.Id;
                        // Status and Outcome are enum names, and a missing one gives an empty
                        // string; the coverage id is the raw reference of the first insurance.
                        simplifiedResponse.Status = claimResponse.Status.ToString();
                        simplifiedResponse.Outcome = claimResponse.Outcome.ToString();
                        simplifiedResponse.Created = claimResponse.Created.ToString();
                        simplifiedResponse.CoverageId = claimResponse.Insurance.FirstOrDefault()?.Coverage.Reference;
                        break;

                    case "Patient":
                        var patient = (Patient)entry.Resource;
                        // Only the free-text form of the first name is used; a name given only in
                        // parts leaves PatientName null.
                        simplifiedResponse.PatientName = patient.Name.FirstOrDefault()?.Text;
                        break;

                    case "Organization":
                        var organization = (Organization)entry.Resource;
                        // An Organization with an "ins" type code supplies the insurer name.
                        if (organization.Type.Any(t => t.Coding.Any(c => c.Code == "ins")))
                            simplifiedResponse.InsurerName = organization.Name;
                        break;

                    case "SupportingInfo":
                        // These fixed messages are set whenever an entry of this type name is
                        // present.
                        simplifiedResponse.AdditionalInfo = "Additional information is required.";
                        simplifiedResponse.Message = "Please provide the necessary documents to proceed with your claim.";
                        break;
                }
            }

            // Fields whose resource types did not appear stay at their defaults.
            return simplifiedResponse;
        }

        /// <summary>
        /// Works on raw JSON: it scans the top-level entries for nested Bundles and fills the DTO
        /// from the first nested ClaimResponse found, including one entry per item.
        /// </summary>
        private SimplifiedClaimRequestResponseDto SimplifyClaimRequestResponse(string jsonResponse)
        {
            var simplifiedResponse = new SimplifiedClaimRequestResponseDto
            {
                ClaimResponse = new SimplifiedClaimRequestResponseDto.ClaimResponseDto
                {
                    ClaimItems = new List<SimplifiedClaimRequestResponseDto.ClaimItemDto>()
                }
            };

            // Parse the JSON response
            JObject responseObject = JObject.Parse(jsonResponse);

            // Extract the entries from the Bundle
            foreach (var entry in responseObject["entry"])
            {
                var resource = entry["resource"];
                // Only nested Bundle entries are searched; a ClaimResponse sitting directly at the
                // top level is not read.
                if ((string)resource["resourceType"] == "Bundle")
                {
                    // Only the first ClaimResponse in a nested bundle is taken.
                    var claimResponseEntry = resource["entry"]?.FirstOrDefault(e => (string)e["resource"]["resourceType"] == "ClaimResponse");
                    if (claimResponseEntry != null)
                    {
                        var claimResponse = claimResponseEntry["resource"];

                        // Populate ClaimResponseDto attributes
                        simplifiedResponse.ClaimResponse.ClaimResponseId = (string)claimResponse["id"];
                        simplifiedResponse.ClaimResponse.Status = (string)claimResponse["status"];
                        simplifiedResponse.ClaimResponse.Outcome = (string)claimResponse["outcome"];
                        // Extract TotalAmount if available
                        var totalEntry = claimResponse["total"]?.FirstOrDefault();
                        if (totalEntry != null)
                        {
                            // Uses the first total entry's amount; a null value becomes 0.
                            simplifiedResponse.ClaimResponse.TotalAmount = ((decimal?)totalEntry["amount"]["value"]).GetValueOrDefault();
                        }
                        // Insurer and patient are kept as reference strings, empty when missing.
                        simplifiedResponse.ClaimResponse.Payor = claimResponse["insurer"]?["reference"]?.ToString() ?? string.Empty;
                        simplifiedResponse.ClaimResponse.Patient = claimResponse["patient"]?["reference"]?.ToString() ?? string.Empty;

                        // Extract claim items
                        foreach (var item in claimResponse["item"] ?? new JArray())
                        {
                            // Each adjudication is matched on the first coding code of its
                            // category; missing amounts stay null, and the outcome falls back to
                            // "Unknown" when the extension or its display is absent.
                            var claimItem = new SimplifiedClaimRequestResponseDto.ClaimItemDto
                            {
                                ItemSequence = (int)item["itemSequence"],
                                AdjudicationOutcome = item["extension"]?
                                                        .FirstOrDefault(ext => (string)ext["url"] == "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-adjudication-outcome")?
                                                        ["valueCodeableConcept"]?["coding"]?
                                                        .FirstOrDefault()?["display"]?.ToString() ?? "Unknown",
                                ApprovedAmount = (decimal?)item["adjudication"]?.FirstOrDefault(adj => (string)adj["category"]["coding"]?.FirstOrDefault()?["code"] == "benefit")?["amount"]["value"],
                                CopayAmount = (decimal?)item["adjudication"]?.FirstOrDefault(adj => (string)adj["category"]["coding"]?.FirstOrDefault()?["code"] == "copay")?["amount"]["value"],
                                EligibleAmount = (decimal?)item["adjudication"]?.FirstOrDefault(adj => (string)adj["category"]["coding"]?.FirstOrDefault()?["code"] == "eligible")?["amount"]["value"],
                                ApprovedQuantity = (int?)item["adjudication"]?.FirstOrDefault(adj => (string)adj["category"]["coding"]?.FirstOrDefault()?["code"] == "approved-quantity")?["value"]
                            };

                            simplifiedResponse.ClaimResponse.ClaimItems.Add(claimItem);
                        }
                        // Stops after the first nested bundle holding a ClaimResponse, so later
                        // nested bundles are not read.
                        break;
                    }
                }
            }

            // When no nested ClaimResponse was found, the DTO has null fields and an empty item
            // list rather than being null.
            return simplifiedResponse;
        }

    }
}
