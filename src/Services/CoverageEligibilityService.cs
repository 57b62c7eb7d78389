using FHIRPackage.Dtos;
using FHIRPackage.Interfaces;
using FHIRPackage.ModelsBuilder;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Hl7.Fhir.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using FHIRPackage.Enums;
using Task = System.Threading.Tasks.Task;

namespace FHIRPackage.Services
{
    public class CoverageEligibilityService : ICoverageEligibilityService
    {
        /// <summary>
        /// Persists each built resource; the resource it returns, not the one passed in, supplies
        /// the Id used in later references.
        /// </summary>
        private readonly IFhirClient _fhirClient;
        /// <summary>
        /// Builds the request-type-specific bundle, serializes it to JSON and sends it.
        /// </summary>
        private readonly IFhirBundleService _fhirBundleService;

        public CoverageEligibilityService(IFhirClient fhirClient, IFhirBundleService fhirBundleService)
        {
            _fhirClient = fhirClient;
            _fhirBundleService = fhirBundleService;
        }

        /// <summary>
        /// Every failure path returns a result with IsSuccess false rather than throwing.
        /// Validation errors give their own messages. Any exception from the resource creates,
        /// bundle selection or response parsing is caught below and reported as "Internal server
        /// error: " plus the exception message. Resources created on the server before a later step
        /// fails are not removed here.
        /// </summary>
        public async Task<BundleResponseDto> HandleEligibilityRequestAsync(EligibilityRequestType requestType, CoverageEligibilityRequestDto requestDto)
        {
            // The passport check can run before the null check: with a null requestDto the ?.
            // chain yields null, so it falls through to the null-request return. A non-null DTO
            // with null PatientDetails throws and ends up in the catch.
            try
            {
                // Perform validation checks
                if (requestDto?.PatientDetails.PassportNumber != null && requestDto?.PatientDetails.CountryCode == null)
                {
                    return new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = "Country Code on Eligibility with Passport is required"
                    };
                }

                if (requestDto == null)
                    return new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = "Eligibility request is required"
                    };

                   // Only medical-record request types need a policy number, which doubles as the
                   // patient's identifier in CreatePatientAsync.
                   if (requestType == EligibilityRequestType.MRValidation ||
                    requestType == EligibilityRequestType.MRValidationAndBenefits ||
                    requestType == EligibilityRequestType.MRDiscovery)
                {
                    // The literal "1" is rejected the same way as a missing value.
                    if ( requestDto.PatientDetails.PolicyNumber == null || requestDto.PatientDetails.PolicyNumber =="1")
                    {
                        return new BundleResponseDto
                        {
                            IsSuccess = false,
                            Message = "Policy Number is required"
                        };
                    }
                    // For MR types the policy number becomes the Coverage member identifier; other
                    // types keep whatever IdentifierValue the caller set.
                    requestDto.CoverageDto.IdentifierValue = requestDto.PatientDetails.PolicyNumber;
                }

                Patient patient = await CreatePatientAsync(requestDto.PatientDetails, requestType);
                // The provider and insurer creates run one after another, each awaited before the
                // next starts.
                Organization provider = await CreateOrganizationAsync(requestDto.ProviderDetails, false);
                Organization insurer = await CreateOrganizationAsync(requestDto.InsurerDetails, true);
                // With a TPA the payer organization is created as well and replaces the insurer
                // for every later reference; the Organization from InsurerDetails still exists on
                // the server but is no longer referenced.
                if (requestDto.IsTPA == true)
                {
                    insurer = await CreateOrganizationAsync(requestDto.PayerDetails, true);
                }
                // These three assignments must precede CreateCoverageAsync, which builds its
                // identifier system, patient references and payor from them.
                requestDto.CoverageDto.PatientId = patient.Id;
                requestDto.CoverageDto.InsurerId = insurer.Id;
                requestDto.CoverageDto.ProviderLicense = requestDto.ProviderDetails.License;
                Coverage coverage = await CreateCoverageAsync(requestDto.CoverageDto);
                CoverageEligibilityRequest coverageEligibilityRequest = await CreateCoverageEligibilityRequestAsync(requestDto.BusinessArrangement, requestDto.EligibilityRequestPurpose, requestDto.ProcessPriority, patient.Id, provider.Id, insurer.Id, coverage.Id, requestDto.ProviderDetails.License);
                // Identifier wins when set; otherwise the national ID is passed to the bundle
                // factory, even for passport or birth certificate requests.
                string identifier = requestDto.PatientDetails.Identifier ?? requestDto.PatientDetails.NationalId;
                // PayerDetails.License is read regardless of IsTPA, so PayerDetails must be
                // non-null or the catch reports an internal error.
                Bundle bundle = await CreateBundleAsync(requestDto.ClinicCodePreFix, requestDto.ProviderDetails.License, requestDto.InsurerDetails.License, requestDto.IsTPA, requestDto.PayerDetails.License, requestType, coverageEligibilityRequest.Id, coverage.Id, patient.Id, provider.Id, insurer.Id, identifier);

                // Network and server-side errors are reported inside the returned DTO; only
                // unexpected exceptions reach the catch.
                BundleResponseDto bundleResponse = await ProcessBundleResponseAsync(bundle);
                var coverageElegibilityResourceDto = new CoverageElegibilityResourceDto
                {
                    PatientResource=patient,
                    PayerResource=insurer,
                    ProviderResource=provider,
                };
                // The created resources are attached before the success check, but the failure
                // branch below returns a fresh DTO, so they reach the caller only on success.
                bundleResponse.CoverageElegibility= coverageElegibilityResourceDto;
                var providerEntry = new Bundle.EntryComponent
                {
                    FullUrl = "http://" + requestDto.ProviderDetails.License + ".dhamani.om/Organization/" + provider.Id,
                    Resource = provider
                };

                // On failure only the message is kept; the Errors list from the parsed response is
                // not copied.
                if (bundleResponse.IsSuccess == false)
                {
                    return new BundleResponseDto
                    {
                        IsSuccess = false,
                        Message = bundleResponse.Message
                    };
                }

                // Data is set only in the success branch of ProcessBundleResponseAsync, so it is
                // non-null here.
                bundleResponse.Data.Entry.Add(providerEntry);

                return bundleResponse;
            }
            catch (Exception ex)
            {
                return new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = "Internal server error: " + ex.Message
                };
            }
        }







        /// <summary>
        /// Chooses which patient identifier to send from the request type. For example,
        /// PassportDiscovery uses PassportNumber with type code "PPN". Civil ID types and any type
        /// not listed fall to the national ID branch. The built Patient is persisted and the
        /// server's copy is returned.
        /// </summary>
        public async Task<Patient> CreatePatientAsync(PatientDetailsDto patientDetails, EligibilityRequestType requestType)
        {
            // Each tuple is value, identifier system URL, v2-0203 type code and display; they feed
            // AddIdentifier below together with the country code.
            var (identifierValue, identifierSystem, identifierCode, identifierDisplay) = requestType switch
            {
                // Medical Record identifiers
                EligibilityRequestType.MRValidation or
                EligibilityRequestType.MRValidationAndBenefits or
                EligibilityRequestType.MRDiscovery =>
                    (patientDetails.PolicyNumber, "http://dhamani.om/identifier/medicalrecord", "MR", "Medical record number"),

                // Passport identifiers
                EligibilityRequestType.PassportValidation or
                EligibilityRequestType.PassportValidationAndBenefits or
                EligibilityRequestType.PassportDiscovery =>
                (patientDetails.PassportNumber, "http://dhamani.om/identifier/passportnumber", "PPN", "Passport number"),

                // Birth Certificate identifiers
                EligibilityRequestType.BirthCertificateValidation or
                EligibilityRequestType.BirthCertificateValidationAndBenefits or
                EligibilityRequestType.BirthCertificateDiscovery =>
                    (patientDetails.BirthDateCertificate, "http://dhamani.om/identifier/birthcertificate", "BCT", "Birth Certificate"),

                // Default national ID identifier
                _ => (patientDetails.NationalId, "http://dhamani.om/identifier/nationalid", "NI", "National unique individual identifier")
            };

            // Handle passport state
            if (requestType == EligibilityRequestType.PassportValidation ||
                       requestType == EligibilityRequestType.PassportValidationAndBenefits ||
                       requestType == EligibilityRequestType.PassportDiscovery)
            {
                // Writes back to the caller's DTO. It is only ever set to true here, so a DTO
                // reused for a non-passport request keeps an earlier true.
                patientDetails.IsPassport = true;
            }

            // Build patient resource
            var patient = new PatientBuilder()
                .SetId(patientDetails.Identity)
                .SetActive(true)
                .AddIdentifier(identifierSystem, identifierValue, "urn:iso:std:iso:3166", patientDetails.CountryCode, "http://terminology.hl7.org/CodeSystem/v2-0203", identifierCode, identifierDisplay, patientDetails.IsPassport)
                .AddName(patientDetails.FamilyName, new[] { patientDetails.GivenName, patientDetails.MiddleName }, new[] { patientDetails.Prefix }, new[] { patientDetails.Suffix }, HumanName.NameUse.Official, DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffK"))
                .AddTelecom(ContactPoint.ContactPointSystem.Phone, patientDetails.MobileNumber, ContactPoint.ContactPointUse.Mobile, DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffK"))
                .SetGender(patientDetails.Gender)
                .SetBirthDate(patientDetails.BirthDate)
                .Build();

            // Create patient resource in FHIR server
            return await _fhirClient.CreateAsync(patient);
        }



        /// <summary>
        /// isInsurer decides three things: the license identifier system, the identifier type code
        /// ("ins-pay" or "prov") and the organization type code ("ins" or "prov"). It is also
        /// passed to the builder's constructor. The provider and insurer share this path and differ
        /// only in that flag.
        /// </summary>
        public async Task<Organization> CreateOrganizationAsync(OrganizationDetailsDto orgDetails, bool isInsurer)
        {
            var identifierSystem = isInsurer ? "http://dhamani.om/license/payer-license" : "http://dhamani.om/license/provider-license";
            var organization = new OrganizationBuilder(isInsurer)
                .AddIdentifier(
                    identifierSystem,
                    orgDetails.License,
                    "http://dhamani.om/terminology/ValueSet/organization-identifier-type",
                    isInsurer ? "ins-pay" : "prov"
                )
                .SetActive(true)
                .AddType("http://dhamani.om/terminology/CodeSystem/organization-type", isInsurer ? "ins" : "prov")
                .SetName(orgDetails.Name)
                .Build();
            // The returned Organization's Id is what the coverage, eligibility request and bundle
            // reference.
            return await _fhirClient.CreateAsync(organization);
        }



        /// <summary>
        /// Expects PatientId, InsurerId and ProviderLicense to be filled in by the caller first,
        /// since every URL below is built from them.
        /// </summary>
        public async Task<Coverage> CreateCoverageAsync(CoverageDetailsDto coverageDto)
        {
            // Runs on the DTO before any of its fields are read by the builder chain.
            coverageDto.SetCoverageType(coverageDto.TypeCode);
            var coverage = new CoverageBuilder()
                .SetIdentifier("http://" + coverageDto.InsurerId + ".dhamani.om/memberid", coverageDto.IdentifierValue, coverageDto.IdentifierUse, coverageDto.IdentifierTypeCode, coverageDto.IdentifierTypeDisplay)
                .SetStatus(coverageDto.Status)
                .SetType("http://dhamani.om/terminology/CodeSystem/coverage-type", coverageDto.TypeCode.ToString(), coverageDto.TypeDisplay)
                .SetPolicyHolder("http://" + coverageDto.ProviderLicense + ".dhamani.om/Patient/" + coverageDto.PatientId)

                .SetSubscriberId(coverageDto.PatientId)
                .SetSubscriber("http://" + coverageDto.ProviderLicense + ".dhamani.om/Patient/" + coverageDto.PatientId)

                .SetBeneficiary("http://" + coverageDto.ProviderLicense + ".dhamani.om/Patient/" + coverageDto.PatientId)

                .AddPayor("http://" + coverageDto.ProviderLicense + ".dhamani.om/Organization", coverageDto.InsurerId)

                .SetRelationship("http://terminology.hl7.org/CodeSystem/subscriber-relationship", coverageDto.RelationshipCode, coverageDto.RelationshipDisplay)
                .SetPeriod(coverageDto.PeriodStart, coverageDto.PeriodEnd)
                .AddClassComponent("http://terminology.hl7.org/CodeSystem/coverage-class", coverageDto.ClassCode, coverageDto.ClassValue, coverageDto.ClassDisplay)
                .Build();
            // The server's copy is returned; its Id goes into the eligibility request's insurance
            // reference and into the bundle.
            return await _fhirClient.CreateAsync(coverage);
        }

        /// <summary>
        /// All references are rooted at the provider license host, so the patient, provider,
        /// insurer and coverage ids must be those returned by the earlier creates.
        /// </summary>
        public async Task<CoverageEligibilityRequest> CreateCoverageEligibilityRequestAsync(string BusinessArrangement, CoverageEligibilityRequest.EligibilityRequestPurpose requestPurpose, ProcessPriority priority, string patientId, string providerId, string insurerId, string coverageId, string providerLicense)
        {
            // The priority code is the enum name and the display its upper-case form. A value
            // named Normal, for example, gives code "Normal" and display "NORMAL".
            var coverageEligibilityRequest = new CoverageEligibilityRequestBuilder()
                .SetStatus(FinancialResourceStatusCodes.Active)
                .SetPriority("http://terminology.hl7.org/CodeSystem/processpriority", priority.ToString(), priority.ToString().ToUpper())
                .AddPurpose(requestPurpose)
                .SetPatient("http://" + providerLicense + ".dhamani.om/Patient/" + patientId)
                .SetCreated(DateTimeOffset.Now)
                .SetProvider("http://" + providerLicense + ".dhamani.om/Organization/" + providerId)
                .SetInsurer("http://" + providerLicense + ".dhamani.om/Organization/" + insurerId)

                .AddInsurance(true, "http://" + providerLicense + ".dhamani.om/Coverage/" + coverageId, BusinessArrangement)
                .Build();
            // The returned request's Id is passed to CreateBundleAsync as
            // coverageEligibilityRequestId.
            return await _fhirClient.CreateAsync(coverageEligibilityRequest);
        }

        /// <summary>
        /// Maps each request type to a bundle factory on the bundle service with identical
        /// arguments. The three MR types reuse the civil ID factories, so MR and civil ID bundles
        /// differ only in the data passed in. Any other type throws ArgumentException after all
        /// resources have already been created; HandleEligibilityRequestAsync turns that into an
        /// internal error result.
        /// </summary>
        public async Task<Bundle> CreateBundleAsync(ClinicPreFix clinicCodePreFix,
             string providerLicense, string insuranceLicense, bool IsTPA, string Payer,
            EligibilityRequestType requestType,
            string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId,
            string identifier)
        {
            switch (requestType)
            {
                case EligibilityRequestType.CivilIdValidations:
                    return await _fhirBundleService.CreateEligibilityRequestCivilIdValidationsBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);

                case EligibilityRequestType.CivilIdBenefitsAndValidations:
                    return await _fhirBundleService.CreateEligibilityRequestCivilIdBenefitsAndValidationsBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);

                case EligibilityRequestType.CivilIdDiscovery:
                    return await _fhirBundleService.CreateEligibilityRequestCivilIdDiscoveryBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);

                case EligibilityRequestType.MRValidation:
                    return await _fhirBundleService.CreateEligibilityRequestCivilIdValidationsBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);

                case EligibilityRequestType.MRValidationAndBenefits:
                    return await _fhirBundleService.CreateEligibilityRequestCivilIdBenefitsAndValidationsBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);

                case EligibilityRequestType.MRDiscovery:
                    return await _fhirBundleService.CreateEligibilityRequestCivilIdDiscoveryBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);

                case EligibilityRequestType.BirthCertificateValidation:
                    return await _fhirBundleService.CreateEligibilityRequestBirthCertificateValidationBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);

                case EligibilityRequestType.BirthCertificateValidationAndBenefits:
                    return await _fhirBundleService.CreateEligibilityRequestBirthCertificateValidationAndBenefitsBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);

                case EligibilityRequestType.BirthCertificateDiscovery:
                    return await _fhirBundleService.CreateEligibilityRequestBirthCertificateDiscoveryPurposeBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);

                case EligibilityRequestType.PassportValidation:
                    return await _fhirBundleService.CreateEligibilityRequestPassportBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);

                case EligibilityRequestType.PassportValidationAndBenefits:
                    return await _fhirBundleService.CreateEligibilityRequestPassportValidationAndBenefitsBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);

                case EligibilityRequestType.PassportDiscovery:
                    return await _fhirBundleService.CreateEligibilityRequestPassportDiscoveryBundle(clinicCodePreFix, providerLicense, insuranceLicense,
                        coverageEligibilityRequestId, coverageId, patientId, providerId, insurerId, identifier, IsTPA, Payer);


                // Reached for any enum value not listed above.
                default:
                    throw new ArgumentException("Invalid EligibilityRequestType");
            }
        }

        /// <summary>
        /// Serializes and sends the bundle, then classifies the reply as an OperationOutcome, an
        /// HTTP failure, a missing eligibility response, a response carrying errors, or a success
        /// with a flattened summary.
        /// </summary>
        public async Task<BundleResponseDto> ProcessBundleResponseAsync(Bundle bundle)
        {
            string jsonBundle = await _fhirBundleService.SerializeBundleToJsonAsync(bundle);
            // Send the bundle
            HttpResponseMessage response = await _fhirBundleService.SendBundleAsync(jsonBundle);
            // The body is read before the status is checked, because an OperationOutcome is
            // detected from the text whatever the status code.
            string responseContent = await response.Content.ReadAsStringAsync();

            // Parse the FHIR JSON response
            var parser = new FhirJsonParser();

            // Check if the response content indicates an OperationOutcome
            if (responseContent.Contains("\"resourceType\": \"OperationOutcome\""))
            {
                // Parse the content as a JObject if you want to extract specific details
                JObject operationOutcome = JObject.Parse(responseContent);
                // Only the first issue's details.text is used; each ?. step yields null when that
                // part is absent, and the message then falls back to "Unknown error".
                string issueText = operationOutcome["issue"]?[0]?["details"]?["text"]?.ToString();

                return new BundleResponseDto
                {

                    IsSuccess = false,
                    Message = "Eligibility request processing error: " + (issueText ?? "Unknown error"),
                    Errors = new List<string> { issueText ?? "Unknown error" }
                };
            }

            // responseData stays null on a non-success status and is read only in the branch
            // below.
            Bundle responseData = response.IsSuccessStatusCode ? parser.Parse<Bundle>(responseContent) : null;
            if (response.IsSuccessStatusCode)
            {
                // Only the first CoverageEligibilityResponse entry is examined; other entries are
                // read later by ExtractSimplifiedResponse.
                var eligibilityResponse = responseData.Entry.Select(entry => entry.Resource).OfType<CoverageEligibilityResponse>().FirstOrDefault();
                if (eligibilityResponse != null)
                {
                    var dispositionMessage = eligibilityResponse.Disposition ?? "No disposition message available.";

                    if (eligibilityResponse.Error != null && eligibilityResponse.Error.Count > 0)
                    {
                        // Each error becomes one string from its first coding. For example, code
                        // "E1" with display "Bad id" gives "Error Code: E1, Display: Bad id", and
                        // a missing coding leaves both parts empty.
                        var errors = eligibilityResponse.Error.Select(error => "Error Code: " + error.Code?.Coding?.FirstOrDefault()?.Code + ", Display: " + error.Code?.Coding?.FirstOrDefault()?.Display).ToList();
                        return new BundleResponseDto
                        {

                            IsSuccess = false,
                            Message = "Eligibility request processing error: " + dispositionMessage,
                            Errors = errors
                        };
                    }
                    else
                    {
                        // Runs only when the response has no errors; the full parsed bundle is
                        // returned alongside the summary.
                        var simplifiedData = ExtractSimplifiedResponse(responseData);
                        return new BundleResponseDto
                        {
                            IsSuccess = true,
                            Message = "Eligibility request processed successfully: " + dispositionMessage,
                            Errors = null,
                            Data = responseData,
                            SimplifiedResponse = simplifiedData
                        };
                    }
                }
                else
                {
                    return new BundleResponseDto
                    {

                        IsSuccess = false,
                        Message = "Eligibility Response is null",
                        Errors = null
                    };
                }
            }
            else
            {
                // The reason phrase comes from the HTTP status line, not from the response body.
                return new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = "Error sending eligibility request: " + response.ReasonPhrase
                };
            }
        }



        /// <summary>
        /// Walks every bundle entry and copies selected fields by resource type into one DTO. When
        /// several entries share a type, the later one overwrites the earlier scalar fields, while
        /// benefits accumulate. Entry types not listed are ignored.
        /// </summary>
        private SimplifiedResponseDto ExtractSimplifiedResponse(Bundle responseData)
        {
            var simplifiedResponse = new SimplifiedResponseDto();

            foreach (var entry in responseData.Entry)
            {
                switch (entry.Resource.TypeName)
                {
                    case "CoverageEligibilityResponse":
                        var eligibilityResponse = (CoverageEligibilityResponse)entry.Resource;
                        simplifiedResponse.EligibilityResponseId = eligibilityResponse.Id;
                        // ToString on a null nullable enum gives an empty string, not an
                        // exception.
                        simplifiedResponse.Status = eligibilityResponse.Status.ToString();
                        simplifiedResponse.Outcome = eligibilityResponse.Outcome.ToString();
                        simplifiedResponse.Created = eligibilityResponse.Created?.ToString();
                        simplifiedResponse.Disposition = eligibilityResponse.Disposition;                          

                            // Only the first insurance element is summarized.
                            var insurance = eligibilityResponse.Insurance.FirstOrDefault();

                            if (insurance != null)
                            {
                        simplifiedResponse.CoverageReference = insurance.Coverage?.Reference;
                        simplifiedResponse.CoverageInForce = insurance.Inforce ?? false;

                        // Extract benefit information
                        if (insurance.Item != null && insurance.Item.Any())
                        {
                            // One BenefitDto is added per benefit of every item. Each carries its
                            // item's category code, name and description.
                            foreach (var item in insurance.Item)
                            {
                                var categoryNumber = item.Category?.Coding?.FirstOrDefault()?.Code;
                                var categoryName = item.Category?.Coding?.FirstOrDefault()?.Code;
                                var itemName = item.Name;
                                var itemDescription = item.Description;

                                // Loop through the benefit components to extract in-network and out-of-network benefits
                                foreach (var benefit in item.Benefit)
                                {
                                    // A non-Money allowed value gives 0 and "N/A". A Money with no
                                    // currency gives an empty currency string, because ToString on
                                    // the null nullable enum returns "".
                                    var benefitDto = new BenefitDto
                                    {
                                        BenefitType = benefit.Type?.Coding?.FirstOrDefault()?.Code,
                                        AllowedValue = (benefit.Allowed as Money)?.Value ?? 0,
                                        Currency = (benefit.Allowed as Money)?.Currency.ToString() ?? "N/A",
                                        CategoryNumber=categoryNumber,
                                        CategoryName=itemName,
                                 CategoryDescription=itemDescription

                                    };

                                    simplifiedResponse.Benefits.Add(benefitDto);

                                }

                            }
                        }
                    }
                        

                        break;

                    case "Patient":
                        var patient = (Patient)entry.Resource;
                        simplifiedResponse.PatientId = patient.Id;
                        // Uses the name's Text; a name sent only as family and given parts yields
                        // null here.
                        simplifiedResponse.PatientName = patient.Name.FirstOrDefault()?.Text;
                        simplifiedResponse.PatientGender = patient.Gender.ToString();
                        simplifiedResponse.PatientBirthDate = patient.BirthDate;
                        // Takes the first phone contact, whatever its use.
                        simplifiedResponse.PatientContact = patient.Telecom.FirstOrDefault(t => t.System == ContactPoint.ContactPointSystem.Phone)?.Value;
                        simplifiedResponse.PatientIdentifier = patient.Identifier.FirstOrDefault()?.Value;
                        break;

                    case "Organization":
                        var organization = (Organization)entry.Resource;
                        simplifiedResponse.OrganizationName = organization.Name;
                        // The first identifier is taken as the license; with provider, insurer and
                        // payer organizations in one bundle, the last organization entry wins.
                        simplifiedResponse.OrganizationLicense = organization.Identifier.FirstOrDefault()?.Value;
                        break;

                    case "Coverage":
                        var coverage = (Coverage)entry.Resource;
                        simplifiedResponse.CoverageId = coverage.Id;
                        // Display comes from the first coding of the coverage type.
                        simplifiedResponse.CoverageType = coverage.Type?.Coding.FirstOrDefault()?.Display;
                        simplifiedResponse.SubscriberId = coverage.Subscriber?.Reference;
                        // Reads Period without a null check, so a Coverage entry with no period
                        // throws and surfaces through the caller's catch.
                        simplifiedResponse.CoveragePeriodStart = coverage.Period.Start;
                        simplifiedResponse.CoveragePeriodEnd = coverage.Period.End;
                        simplifiedResponse.CoverageClass = coverage.Class.FirstOrDefault()?.Value;
                        break;



                }
            }

            return simplifiedResponse;
        }

    }
    }
