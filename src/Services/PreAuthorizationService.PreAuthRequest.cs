/*
 * Builds and submits a prior-authorization claim from a coverage eligibility result, then stores
 * the outcome. PreAuthRequest either reuses an eligibility bundle saved earlier for an encounter
 * or requests a new one through SendCoverageEligibilityRequestAsync. From that bundle it takes the
 * coverage, patient, payer and provider, creates a Practitioner, an Encounter and a Claim on the
 * FHIR server, and attaches four PDF documents. The bundle service builds the outgoing bundle from
 * the created ids and sends it. A ClaimResponse without errors goes to
 * SaveBundleFromPreAuthResponse, whose stored row keeps the eligibility JSON that a later call
 * with the same encounter id reads back.
 */
using FHIRPackage.DbContexts;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using FHIRPackage.Dtos;
using FHIRPackage.ModelsBuilder;
using FHIRPackage.Enums;
using Newtonsoft.Json;
using FHIRPackage.Interfaces;
using FHIRPackage.Extensions;
using Newtonsoft.Json.Linq;
using Hl7.Fhir.Utility;
using Microsoft.EntityFrameworkCore;
namespace FHIRPackage.Services
{

    public partial class PreAuthorizationService : IPreAuthorization
    {
        /// <summary>
        /// Most failure paths return a BundleResponseDto with IsSuccess false and a message instead
        /// of throwing; exceptions from called services, parsers or SaveBundleFromPreAuthResponse
        /// are not caught here. The order of the FHIR creates matters: the server ids of the
        /// practitioner and encounter are embedded in the claim, and the claim's server id goes
        /// into the outgoing bundle.
        /// </summary>
        public async System.Threading.Tasks.Task<BundleResponseDto> PreAuthRequest(
       CoverageEligibilityRequestDto requestDto, string requestType)
        {
        


            var bundleResponse = new BundleResponseDto();

            // The serializer writes the eligibility bundle to JSON for storage; the parser reads a
            // stored eligibility bundle and, later, the pre-authorization reply.
            var serializer = new FhirJsonSerializer();
            var parser = new FhirJsonParser();
            // With an encounter id the eligibility request is not sent again: the PreAuthReponses
            // row saved for that encounter by SaveBundleFromPreAuthResponse supplies the JSON it
            // stored as CovarageElegibilityResponse.
            if (requestDto.CurrentEncounterId != null)
            {
                var preAuth = await _context.PreAuthReponses
                    .Where(x => x.EncounterId == requestDto.CurrentEncounterId)
                    .FirstOrDefaultAsync();
                bundleResponse.Data = parser.Parse<Bundle>(preAuth.CovarageElegibilityResponse);

            }
            else
            {
                // Enum.Parse matches the member name case-sensitively and throws an
                // ArgumentException for an unknown name, so requestType must spell an
                // EligibilityRequestType member exactly; it is only read on this path.
                bundleResponse = await SendCoverageEligibilityRequestAsync(Enum.Parse<EligibilityRequestType>(requestType), requestDto);
            }

            // Only the upstream message is carried over; any Errors from the eligibility step are
            // dropped here.
            if (!bundleResponse.IsSuccess)
            {
                var response = new BundleResponseDto
                {
                    IsSuccess = false,
                    SimplifiedResponse = null,
                    Message = bundleResponse.Message,
                    Errors = null
                };
                return response;
            }


            // Serialized before anything below changes the coverage, so the stored eligibility
            // JSON still carries the coverage's policy holder that is cleared further down.
            var serializedBundle = serializer.SerializeToString(bundleResponse.Data);

            // The MessageHeader's first focus points at the eligibility resource, and its last
            // path segment becomes the focus id for the outgoing bundle; for example a reference
            // ending in CoverageEligibilityResponse/er-7 gives er-7, and a bundle without a header
            // or focus gives null.
            var messageHeaderFocus = bundleResponse.Data.Entry
                                .Where(entry => entry.Resource is MessageHeader)
                                .Select(entry => ((MessageHeader)entry.Resource).Focus.FirstOrDefault()?.Reference)
                                .FirstOrDefault();

            var eligibilityFocusId = messageHeaderFocus?.Split('/').LastOrDefault();

            // This entry is the source of the eligibility identifier that is checked and reused
            // below.
            var EligibilityResponseEntry = bundleResponse.Data.Entry
               .FirstOrDefault(entry => entry.Resource is Hl7.Fhir.Model.CoverageEligibilityResponse);

            // Defaults used when the coverage lacks a value; periodStart and periodEnd stay at
            // DateTime.MinValue unless the coverage has a period.
            string? coverageTypeDisplay = null;
            string? MemberId = null;
            DateTime periodStart = DateTime.MinValue;
            DateTime periodEnd = DateTime.MinValue;
            string? coverageType = null;
            string? coveragePlan = null;
            // Only the first Coverage in the bundle is used; it supplies the class values for the
            // encounter identifier and the coverage reference in the claim and in the outgoing
            // bundle.
            var coverage = bundleResponse.Data.Entry
                                .Where(entry => entry.Resource is Hl7.Fhir.Model.Coverage)
                                .Select(entry => entry.Resource as Hl7.Fhir.Model.Coverage)
                                .FirstOrDefault();
            // Without a coverage nothing can be built, so the request stops before any resource is
            // created on the server.
            if (coverage == null)
            {
                var response = new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = "Coverage response is null maybe patient not exist",
                    Errors = null,
                };
                return response;
            }
            if (coverage != null)
            {
                // The coverage object is the one inside the eligibility bundle, so clearing the
                // policy holder changes what is later passed to CreatePreAuthRequestBundle, while
                // the JSON serialized above keeps it.
                coverage.PolicyHolder = null;
            }

            if (coverage != null)
            {
                coverageTypeDisplay = coverage?.Type?.Coding?.FirstOrDefault()?.Display;
                // Convert.ToDateTime on a null string returns DateTime.MinValue, so a missing
                // period start or end leaves the default unchanged.
                periodStart = Convert.ToDateTime(coverage?.Period?.Start);
                periodEnd = Convert.ToDateTime(coverage?.Period?.End);
                // A class whose first coding code is group gives coverageType and one coded plan
                // gives coveragePlan; coverageType becomes the type code of the encounter
                // identifier, with EHCPOL used when it is absent.
                coverageType = coverage?.Class?.FirstOrDefault(c => c.Type.Coding.FirstOrDefault()?.Code == "group")?.Value;
                coveragePlan = coverage?.Class?.FirstOrDefault(c => c.Type.Coding.FirstOrDefault()?.Code == "plan")?.Value;
                // The first identifier whose system contains the text memberid, compared
                // case-sensitively, gives MemberId; later identifiers are not looked at.
                foreach (Identifier identifier in coverage.Identifier)
                {
                    if (identifier.System.Contains("memberid"))
                    {
                        MemberId = identifier.Value;
                        break;
                    }
                }


            }


            var eligibilityResponse = bundleResponse.Data.Entry.Select(entry => entry.Resource)
            .OfType<Hl7.Fhir.Model.CoverageEligibilityResponse>()
            .FirstOrDefault();


            // A Patient inside the eligibility bundle wins; otherwise the patient held in the
            // response's CoverageElegibility object is used. Its id goes into the Patient
            // references of the encounter, the claim and the outgoing bundle.
            var PatientResource = (bundleResponse.Data.Entry
            .Where(entry => entry.Resource is Hl7.Fhir.Model.Patient)
            .Select(entry => entry.Resource as Hl7.Fhir.Model.Patient)
            .FirstOrDefault() ?? bundleResponse.CoverageElegibility.PatientResource);

            // Payer and provider are both Organizations, so they are told apart by the predicates
            // supplied on the request DTO, each applied to the same list of Organization entries;
            // when no entry matches, the organization from CoverageElegibility is taken.
            var PayerResource = (bundleResponse.Data.Entry
            .Where(entry => entry.Resource is Hl7.Fhir.Model.Organization)
            .Select(entry => entry.Resource as Hl7.Fhir.Model.Organization)
            .FirstOrDefault(requestDto.isPayerResource) ?? bundleResponse.CoverageElegibility.PayerResource);

            var ProviderResource = (bundleResponse.Data.Entry
            .Where(entry => entry.Resource is Hl7.Fhir.Model.Organization)
            .Select(entry => entry.Resource as Hl7.Fhir.Model.Organization)
            .FirstOrDefault(requestDto.isProviderResource) ?? bundleResponse.CoverageElegibility.ProviderResource);

            // Of these three resources only a missing provider ends the request here, before the
            // practitioner is created.
            if (ProviderResource == null)
            {
                var response = new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = "Eligibility Response Provider Organization not found in the response.",
                    Errors = null
                };
                return response;
            }

            var providerResourceId = ProviderResource.Id;

            var eligibilityResponseResource = EligibilityResponseEntry?.Resource as Hl7.Fhir.Model.CoverageEligibilityResponse;
            var coverageEligibilityResponseIdentifier = eligibilityResponseResource?.Identifier.FirstOrDefault();
            // && binds tighter than ||, so this fails when there is no identifier at all, or when
            // the identifier has neither a value nor a system; an identifier with only one of the
            // two passes.
            if (coverageEligibilityResponseIdentifier == null || string.IsNullOrEmpty(coverageEligibilityResponseIdentifier.Value) && string.IsNullOrEmpty(coverageEligibilityResponseIdentifier.System))
            {
                var response = new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = "Eligibility Response Identifier not found in the response.",
                    Errors = null
                };
                return response;
            }

            // System and value are both stored on the saved pre-authorization row and added to the
            // claim as its eligibility-response extension.
            var coverageEligibilitySystem = coverageEligibilityResponseIdentifier.System;
            var coverageEligibilityValue = coverageEligibilityResponseIdentifier.Value;

            // Each call creates a new Practitioner from the request's licence, name and gender,
            // with a fresh GUID as its id.
            var practitionerId = Guid.NewGuid().ToString();
            var practitionerBuilder = new PractitionerBuilder()
                .SetId(practitionerId)
                .SetMetaProfile("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/practitioner|1.0.0")
                .SetIdentifier(
                 system: $"http://dhamani.om/license/practitioner-license",
                    value: requestDto.PractitionarLicense,
                    typeSystem: "http://terminology.hl7.org/CodeSystem/v2-0203",
                    typeCode: "MD",
                    typeDisplay: "Medical License number"
                )

                .SetActive(true)
                .SetName(requestDto.Practitionerfamily, requestDto.Practitionerarabicfamily, requestDto.PractitionerfirstName, requestDto.PractitionermiddleName)
                .SetGender(requestDto.PractitionerGender);

            var practitioner = practitionerBuilder.Build();

            // The id returned by the server, not practitionerId, is used in the claim's care team
            // and in the outgoing bundle; the licence goes into the practitioner extension.
            var createdPractitioner = await _fhirClient.CreateAsync(practitioner);


            var createdPractitionerId = createdPractitioner.Id;

            // The name's string form becomes the practitioner extension's display, with Not found
            // used when the created practitioner has no name.
            var practitionerName = createdPractitioner.Name.FirstOrDefault()?.ToString();
            // The encounter id is obtained before the encounter is built because it appears twice
            // in it: as the resource id and inside the identifier value.
            var encounterId = await _fhirClient.GetNextSequentialIdAsync<Encounter>("Encounter");


            var encounterRequestBuilder = new EncounterBuilder()
                         .SetId(encounterId)
                         .SetMetaProfile("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/encounter|1.0.0");


            // The identifier value joins prefix, provider licence and encounter id with
            // underscores, e.g. prefix CL, licence P12 and id 40 give CL_P12_40. Period start and
            // end are both today's date at midnight, since the parsed date string carries no time.
            // Subject and service provider are references whose host is built from the provider
            // licence.
            var encounter = encounterRequestBuilder
            .AddIdentifier($"http://{requestDto.ProviderDetails.License}.dhamani.om/identifier/Encounter", $"{requestDto.ClinicCodePreFix}_{requestDto.ProviderDetails.License}_{encounterId}", "http://dhamani.om/terminology/CodeSystem/coverage-type", coverageType ?? "EHCPOL", coverageTypeDisplay ?? "extended healthcare")
            .SetStatus(Encounter.EncounterStatus.InProgress)
            .SetClass("http://terminology.hl7.org/CodeSystem/v3-ActCode", requestDto.EncounterClassCode, requestDto.EncounterClassDisplay)
            .SetSubject($"http://{requestDto.ProviderDetails.License}.dhamani.om/Patient/" + PatientResource.Id)
            .SetPeriod(DateTime.Parse($"{DateTime.Now.Year}-{DateTime.Now.Month}-{DateTime.Now.Day}"), DateTime.Parse($"{DateTime.Now.Year}-{DateTime.Now.Month}-{DateTime.Now.Day}"))
           .SetServiceProvider($"http://{requestDto.ProviderDetails.License}.dhamani.om/Organization/" + "" + providerResourceId)
            .Build();


            // The created encounter's id is referenced by the claim's encounter extension and
            // passed on to the outgoing bundle and the saved row.
            var encounterResponse = await _fhirClient.CreateAsync(encounter);


            string encounterResponseId = encounterResponse.Id;

            // Define the path to the local File

            var DefaultPath = "wwwroot/files/CMA.pdf";

            // Each of the four documents comes from its uploaded file when one with content is
            // present, otherwise from the default PDF; the default path is relative, so
            // File.ReadAllBytes resolves it against the process's current directory. A read
            // failure returns a failed result before the claim is built, after the practitioner
            // and encounter already exist on the server.
            byte[] consentPdfData;
            byte[] correctionPdfData;
            byte[] attachmentPdfData;
            byte[] missingPdfData;
            // FileName is shared by all four blocks and overwritten in each, so every Attachment
            // has to be built right after its own block to get the matching title.
            string FileName;
            // Verify if the file was received

            if (requestDto.InformationCorrectionFile != null && requestDto.InformationCorrectionFile.Length > 0)
            {
                // The uploaded correction file is copied whole into memory; its bytes become
                // correctionAttachment, which is given to supporting infos with reason code cor.
                try
                {
                    // Read the uploaded file into a byte array
                    using (var memoryStream = new MemoryStream())
                    {
                        FileName = requestDto.InformationCorrectionFile.FileName;
                        await requestDto.InformationCorrectionFile.CopyToAsync(memoryStream);
                        correctionPdfData = memoryStream.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    // Handle the error if reading the uploaded file fails
                    var response = new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = $"Failed to process the uploaded file: {ex.Message}",
                        Errors = null
                    };
                    return response;

                }
            }
            else
            {
                // The default file is read again for each document that was not uploaded, so the
                // same bytes can end up in several attachments.
                try
                {
                    // Read the default file into a byte array
                    correctionPdfData = File.ReadAllBytes(DefaultPath);
                    FileName = Path.GetFileName(DefaultPath);
                }
                catch (Exception ex)
                {
                    // Handle the error if reading the default file fails
                    var response = new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = $"Failed to read the default file: {ex.Message}",
                        Errors = null
                    };
                    return response;

                }
            }

            // Create the Attachment resource
            var correctionAttachment = new Hl7.Fhir.Model.Attachment
            {
                ContentType = "application/pdf",
                Data = correctionPdfData,
                Title = FileName,
                Creation = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"),
            };

            // The missing-information upload becomes missingAttachment, which is later given to
            // supporting infos with reason code miss.
            if (requestDto.MissingInformation != null && requestDto.MissingInformation.Length > 0)
            {
                try
                {
                    // Read the uploaded file into a byte array
                    using (var memoryStream = new MemoryStream())
                    {
                        FileName = requestDto.MissingInformation.FileName;
                        await requestDto.MissingInformation.CopyToAsync(memoryStream);
                        missingPdfData = memoryStream.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    // Handle the error if reading the uploaded file fails
                    var response = new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = $"Failed to process the uploaded file: {ex.Message}",
                        Errors = null
                    };
                    return response;

                }
            }
            else
            {
                try
                {
                    // Read the default file into a byte array
                    missingPdfData = File.ReadAllBytes(DefaultPath);
                    FileName = Path.GetFileName(DefaultPath);
                }
                catch (Exception ex)
                {
                    // Handle the error if reading the default file fails
                    var response = new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = $"Failed to read the default file: {ex.Message}",
                        Errors = null
                    };
                    return response;

                }
            }

            // Create the Attachment resource
            var missingAttachment = new Hl7.Fhir.Model.Attachment
            {
                ContentType = "application/pdf",
                Data = missingPdfData,
                Title = FileName,
                Creation = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"),
            };
            // The MissingAttachment upload becomes additionalAttachment, which is later given to
            // supporting infos with reason code att.
            if (requestDto.MissingAttachment != null && requestDto.MissingAttachment.Length > 0)
            {
                try
                {
                    // Read the uploaded file into a byte array
                    using (var memoryStream = new MemoryStream())
                    {
                        FileName = requestDto.MissingAttachment.FileName;
                        await requestDto.MissingAttachment.CopyToAsync(memoryStream);
                        attachmentPdfData = memoryStream.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    // Handle the error if reading the uploaded file fails
                    var response = new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = $"Failed to process the uploaded file: {ex.Message}",
                        Errors = null
                    };
                    return response;

                }
            }
            else
            {
                try
                {
                    // Read the default file into a byte array
                    attachmentPdfData = File.ReadAllBytes(DefaultPath);
                    FileName = Path.GetFileName(DefaultPath);
                }
                catch (Exception ex)
                {
                    // Handle the error if reading the default file fails
                    var response = new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = $"Failed to read the default file: {ex.Message}",
                        Errors = null
                    };
                    return response;

                }
            }

            // Create the Attachment resource
            var additionalAttachment = new Hl7.Fhir.Model.Attachment
            {
                ContentType = "application/pdf",
                Data = attachmentPdfData,
                Title = FileName,
                Creation = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"),
            };

            // The consent file becomes attachment, used for the sandbox consent entry and for
            // non-sandbox infos with reason code consent.
            if (requestDto.ConsentFile != null && requestDto.ConsentFile.Length > 0)
            {
                try
                {
                    // Read the uploaded file into a byte array
                    using (var memoryStream = new MemoryStream())
                    {
                        FileName = requestDto.ConsentFile.FileName;
                        await requestDto.ConsentFile.CopyToAsync(memoryStream);
                        consentPdfData = memoryStream.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    // Handle the error if reading the uploaded file fails
                    var response = new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = $"Failed to process the uploaded file: {ex.Message}",
                        Errors = null
                    };
                    return response;

                }
            }
            else
            {
                try
                {
                    // Read the default file into a byte array
                    consentPdfData = File.ReadAllBytes(DefaultPath);
                    FileName = Path.GetFileName(DefaultPath);
                }
                catch (Exception ex)
                {
                    // Handle the error if reading the default file fails
                    var response = new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = $"Failed to read the default file: {ex.Message}",
                        Errors = null
                    };
                    return response;

                }
            }

            // Create the Attachment resource
            var attachment = new Hl7.Fhir.Model.Attachment
            {
                ContentType = "application/pdf",
                Data = consentPdfData,
                Title = FileName,
                Creation = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"),
            };

            // Two independent values of the form prefix-ATH-year-GUID with the GUID's dashes
            // removed, e.g. CL-ATH-<year>- followed by 32 hex digits; the first is the claim's
            // business identifier, also saved on the pre-authorization row, and the second its
            // resource id.
            var claimRequestIdentifier = $"{requestDto.ClinicCodePreFix}-ATH-{DateTime.Now.Year}-" + Guid.NewGuid().ToString().Replace("-", "");
            var claimResourceIdentifier = $"{requestDto.ClinicCodePreFix}-ATH-{DateTime.Now.Year}-" + Guid.NewGuid().ToString().Replace("-", "");

            // Each item adds NetValue times its quantity, a missing or non-positive quantity
            // counting as 1, and the sum is rounded to five decimals; for example 10.50 with
            // quantity 2 plus 4.00 with quantity 0 gives 21.00 + 4.00 = 25.00.
            var totalAmounts = Math.Round(requestDto.ClaimItems.Items.Sum(item => item.NetValue * (item.QuantityValue > 0 ? (decimal)item.QuantityValue : 1)), 5);

            // The first active DhamaniSettings row decides sandbox mode; with no active row the
            // request is treated as sandbox.
            var dhamaniSetting = await _context.DhamaniSettings.FirstOrDefaultAsync(x => x.IsActive == true);
            var isSandbox = true;
            if (dhamaniSetting != null)
            {
                isSandbox = dhamaniSetting.IsSandbox;
            }
            // These guarantee non-null lists, so the sandbox defaults and the attachment loops
            // below can add to and iterate them without further checks.
            requestDto.ClaimDto ??= new ClaimDto();
            requestDto.ClaimDto.SupportingInfos ??= new List<SupportingInfoDto>();
            requestDto.ClaimDto.DiagnosisList ??= new List<DiagnosisDto>();
            // In sandbox mode fixed supporting infos and a diagnosis fill in whatever the request
            // lacks.
            if (isSandbox)
            {
                var vitalSignInfo = new SupportingInfoDto
                {
                    Sequence = 1,
                    CategorySystem = "http://dhamani.om/terminology/CodeSystem/claim-information-category",
                    CategoryCode = ClaimInformationCategoryHelper.ToFriendlyString(ClaimInformationCategory.vitalSignSystolic),
                    ValueQuantity = new Hl7.Fhir.Model.Quantity
                    {
                        Value = 3,
                        Unit = "mm[Hg]",
                        System = "http://unitsofmeasure.org",
                        Code = "mm[Hg]"
                    }
                };
                var consentInfo = new SupportingInfoDto
                {
                    Sequence = 2,
                    CategorySystem = "http://dhamani.om/terminology/CodeSystem/claim-information-category",
                    CategoryCode = "attachment",
                    ValueAttachment = attachment,
                    ReasonSystem = "http://dhamani.om/terminology/CodeSystem/info-reason",
                    ReasonCode = "consent",
                    ReasonDisplay = "patient consent form"
                };
                var chiefComplaintInfo = new SupportingInfoDto
                {
                    Sequence = 3,
                    CategorySystem = "http://dhamani.om/terminology/CodeSystem/claim-information-category",
                    CategoryCode = "chief-complaint",
                    ValueCode = "E11.65",
                    ValueSystem = "http://hl7.org/fhir/sid/icd-10-cm",
                    ValueDisplay = "Type 2 Diabetes Mellitus With Hyperglycemia",
                    ReasonSystem = "http://dhamani.om/terminology/CodeSystem/info-reason",
                    ReasonCode = "symptom",
                    ReasonDisplay = "Reported patient symptom"
                };
                // The list is never null here, so the choice rests on its count: 0 or 1 existing
                // infos get the vital-sign and consent entries (giving 2 or 3), exactly 2 get the
                // chief complaint, and 3 or more stay unchanged. Added entries keep their fixed
                // sequence numbers whatever the existing ones use.
                if (requestDto.ClaimDto?.SupportingInfos == null || requestDto.ClaimDto.SupportingInfos.Count < 2)
                {
                    requestDto.ClaimDto.SupportingInfos.Add(vitalSignInfo);
                    requestDto.ClaimDto.SupportingInfos.Add(consentInfo);
                }
                else if (requestDto.ClaimDto.SupportingInfos.Count < 3)
                {
                    requestDto.ClaimDto.SupportingInfos.Add(chiefComplaintInfo);
                }

                var defaultDiagnosis = new DiagnosisDto
                {
                    Sequence = 1,
                    System = "http://hl7.org/fhir/sid/icd-10-cm",
                    Code = "A01.09",
                    TypeSystem = "http://dhamani.om/terminology/CodeSystem/diagnosis-type",
                    TypeCode = DiagnosisType.principal.ToString()
                };
                // The default principal diagnosis is added only when no diagnosis was supplied.
                if (requestDto.ClaimDto?.DiagnosisList == null || requestDto.ClaimDto.DiagnosisList.Count() == 0)
                {
                    requestDto.ClaimDto.DiagnosisList.Add(defaultDiagnosis);
                }
            }
            // supporting info
            if (!isSandbox && requestDto.ClaimDto.SupportingInfos.Count > 0)
            {
                // Outside sandbox mode, any supplied info whose reason code is consent, in any
                // letter case, receives the consent document.
                foreach (var item in requestDto.ClaimDto.SupportingInfos)
                {
                    if (item.ReasonCode?.ToLower() == "consent")
                    {
                        item.ValueAttachment = attachment;
                    }

                }
            }


            // With two or more infos, reason codes cor, att and miss, in any letter case, receive
            // the correction, additional and missing-information documents; a single-entry list
            // only gets the consent mapping above.
            if (!isSandbox && requestDto.ClaimDto.SupportingInfos.Count > 1)
            {
                foreach (var item in requestDto.ClaimDto.SupportingInfos)
                {
                    if (item.ReasonCode?.ToLower() == "cor") // Correction info
                    {
                        item.ValueAttachment = correctionAttachment;
                        continue;
                    }
                    else if (item.ReasonCode?.ToLower() == "att") // additional attachments
                    {
                        item.ValueAttachment = additionalAttachment;
                        continue;
                    }
                    else if (item.ReasonCode?.ToLower() == "miss") // missing info
                    {
                        item.ValueAttachment = missingAttachment;
                    }

                }
            }

            // The claim links everything gathered or created above: patient, provider and insurer
            // references use the provider licence as host prefix, the care team points at the new
            // practitioner's server id, insurance points at the coverage, and the extensions link
            // the encounter and the eligibility identifier. Claim type and priority codes are the
            // enum names lower-cased, with the names themselves as displays.
            var claim = new ClaimBuilder(claimRequestIdentifier)
            .SetId(claimResourceIdentifier)
            .SetMetaProfile("http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/professional-priorauth|1.0.0")
           .SetStatus(FinancialResourceStatusCodes.Active)
           .SetType("http://terminology.hl7.org/CodeSystem/claim-type", requestDto.ClaimType.ToString().ToLower(), requestDto.ClaimType.ToString())
           .SetSubType("http://dhamani.om/terminology/CodeSystem/claim-subtype", ClaimSubType.op.ToCode(), ClaimSubType.op.ToDisplay())
           .SetUse(ClaimUseCode.Preauthorization)
           .SetPatient($"http://{requestDto.ProviderDetails.License}.dhamani.om/Patient/" + PatientResource.Id)
           .SetBillablePeriod(DateTime.Now, DateTime.Now)
           .SetCreated(DateTime.Now)
            .SetProvider($"http://{requestDto.ProviderDetails.License}.dhamani.om/Organization/" + ProviderResource.Id)
            .SetInsurer($"http://{requestDto.ProviderDetails.License}.dhamani.om/Organization/" + PayerResource.Id)

            .SetPriority("http://terminology.hl7.org/CodeSystem/processpriority", requestDto.ClaimPriority.ToString().ToLower(), requestDto.ClaimPriority.ToString())
            .SetPayee("http://terminology.hl7.org/CodeSystem/payeetype", "provider", "provider")
            .AddCareTeam(sequence: 1, providerReference: $"http://{requestDto.ProviderDetails.License}.dhamani.om/Practitioner/" + createdPractitionerId,
            roleSystem: "http://dhamani.om/terminology/CodeSystem/practitioner-role", roleCode: requestDto.PractitionerRole,
                                           qualificationSystem: "http://dhamani.om/terminology/CodeSystem/practice-codes", requestDto.PractitonerQualification)
              .AddSupportingInfos(requestDto.ClaimDto.SupportingInfos)
             .AddDiagnosisList(requestDto.ClaimDto.DiagnosisList)
            .AddInsurance(sequence: 1, focal: true, coverageReference: $"http://{requestDto.ProviderDetails.License}.dhamani.om/Coverage/" + coverage.Id)
            .AddItems(requestDto.ClaimItems)

            .SetTotal(totalAmounts)
            .AddEncounterExtension($"http://{requestDto.ProviderDetails.License}.dhamani.om/Encounter/" + encounterResponse.Id)
            .AddEligibilityResponseExtension(system: coverageEligibilitySystem, identifierValue: coverageEligibilityValue)

            .AddPractitionerExtension(practitionerId: requestDto.PractitionarLicense, display: practitionerName ?? "Not found")
            .Build();


            // The server's claim id, not claimResourceIdentifier, is what the outgoing bundle
            // references.
            var createdClaim = await _fhirClient.CreateAsync(claim);

            string claimResourceId = createdClaim.Id;

            // The bundle service assembles the request bundle from the ids of everything created
            // above plus the licences on the request; IsTPA and the payer licence are passed
            // through unchanged.
            var preAuthRequestBundle = await _fhirBundleService.CreatePreAuthRequestBundle(
                PatientResource,
                coverage,
                requestDto.ClinicCodePreFix,
                eligibilityFocusId,
                requestDto.ProviderDetails.License,
                requestDto.InsurerDetails.License,
                claimResourceId,
                PatientResource.Id,
                providerId: providerResourceId,
                PayerResource.Id,
                encounterResponseId,
                coverageId: coverage.Id,
                createdPractitionerId, requestDto.PractitionarLicense,
                requestDto.IsTPA,
                requestDto.PayerDetails.License

                );

            var preAuthRequestBundleJson = await _fhirBundleService.SerializeBundleToJsonAsync(preAuthRequestBundle);
            // The bundle is serialized and sent, and the reply body is read as text without
            // checking the HTTP status here.
            var preAuthHttpResponse = await _fhirBundleService.SendBundleAsync(preAuthRequestBundleJson);
            var preAuthResponseJson = await preAuthHttpResponse.Content.ReadAsStringAsync();

            // An OperationOutcome reply is recognised by plain text search, so only JSON
            // containing exactly this key and value, with one space after the colon, takes this
            // path; the first issue's details text becomes both the message and the single error.
            if (preAuthResponseJson.Contains("\"resourceType\": \"OperationOutcome\""))
            {
                JObject operationOutcome = JObject.Parse(preAuthResponseJson);
                var diagnosticMessage = operationOutcome["issue"]?[0]?["details"]?["text"]?.ToString();

                var response = new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = $"PreAuth request processing error: {diagnosticMessage ?? "Unknown error"}",
                    Errors = new List<string> { diagnosticMessage ?? "Unknown error" },
                };
                return response;
            }

            // Any other reply is treated as a bundle and searched at the JSON level for the first
            // entry whose resource type is ClaimResponse.
            var preAuthResponseObject = JObject.Parse(preAuthResponseJson);

            var claimResponseEntry = preAuthResponseObject["entry"]
               ?.FirstOrDefault(entry => (string)entry["resource"]["resourceType"] == "ClaimResponse");


            var preAuthResponseBundle = new Hl7.Fhir.Model.Bundle();

            // Each element of the ClaimResponse's error array becomes a tuple of its first
            // coding's code and display and the valueString of that coding's error-expression
            // extension; absent parts become null.
            List<(string? Code, string? Display, string? Expression)>? errorDetails = null;
            if (claimResponseEntry != null)
            {
                var resource = claimResponseEntry["resource"];

                errorDetails = resource["error"]?.Select(error => (
                  Code: error["code"]?["coding"]?.FirstOrDefault()?["code"]?.ToString(),
                  Display: error["code"]?["coding"]?.FirstOrDefault()?["display"]?.ToString(),
                  Expression: error["code"]?["coding"]?.FirstOrDefault()?["extension"]?
                     .FirstOrDefault(ext => (string)ext["url"] == "http://dhamani.om/fhir/om/dhamani-fs/structuredefinition/extension-error-expression")?["valueString"]?.ToString()
                ))
                .ToList();

                // Any reported error stops the flow before anything is saved; the message has one
                // line per error, e.g. Error Code: E1, Display: Bad item, Expression:
                // Claim.item[0], and Trim drops the final newline.
                if (errorDetails != null && errorDetails.Any())
                {
                    var errorSummary = "Errors found while processing the response:\n";
                    foreach (var error in errorDetails)
                    {
                        errorSummary += $"Error Code: {error.Code}, Display: {error.Display}, Expression: {error.Expression}\n";
                    }

                    var response = new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = errorSummary.Trim() ?? "",
                        Errors = null,
                    };
                    return response;
                }


                // Only an error-free reply is parsed into a typed Bundle, which
                // SaveBundleFromPreAuthResponse needs to find the ClaimResponse and the
                // organizations.
                preAuthResponseBundle = parser.Parse<Hl7.Fhir.Model.Bundle>(preAuthResponseJson);

                // Creates the poll Task, saves the claim items and the pre-authorization row, and
                // returns the auth id from the ClaimResponse's request identifier; it throws
                // instead of returning a failure when those parts are missing.
                var authIdBuilder = await SaveBundleFromPreAuthResponse(requestDto.ClaimItems, coverageEligibilitySystem, coverageEligibilityValue, serializedBundle,
            preAuthResponseBundle, encounterResponseId, requestDto.ProviderDetails.License, requestDto.InsurerDetails.License, claimRequestIdentifier, preAuthResponseJson);

                // On success only the auth id is returned, wrapped in an anonymous object as
                // PreAuthResponse.
                var finalResponse = new BundleResponseDto
                {
                    IsSuccess = true,
                    SimplifiedResponse = new { PreAuthResponse = authIdBuilder },
                    Message = null,
                    Errors = null,
                };

                return finalResponse;

            }
            else
            {
                // A bundle reply without any ClaimResponse entry ends in failure with nothing
                // saved.
                var response = new BundleResponseDto
                {
                    IsSuccess = false,
                    SimplifiedResponse = null,
                    Message = "No ClaimResponse found to construct the Poll Request Bundle.",
                };
                return response;
            }


        }
    }
}
