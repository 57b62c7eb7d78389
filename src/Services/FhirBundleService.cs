/*
 * Builds FHIR message bundles for coverage eligibility checks and pre-authorization claims, turns
 * them into JSON, posts them to an endpoint read from the database, and interprets or stores what
 * comes back. Each eligibility builder loads the stored coverage, patient and organization
 * resources by id and feeds them into a CoverageEligibilityRequestBundleBuilder chain. The
 * builders differ only in the identifier system path and the purpose list they pass. The methods
 * chain by their types: a built Bundle goes to SerializeBundleToJsonAsync, that string goes to
 * SendBundleAsync, and the HttpResponseMessage goes to HandledhamaniResponse.
 * SaveClaimResponseAsync takes a parsed response bundle and stores its ClaimResponse. The injected
 * HttpClient, the one serializer created in the constructor and the DbContext are the state shared
 * across these calls.
 */
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using System.Text;
using System.Net.Http.Headers;
using FHIRPackage.ModelsBuilder;
using FHIRPackage.Interfaces;
using Identifier = Hl7.Fhir.Model.Identifier;
using FHIRPackage.DbContexts;
using FHIRPackage.Enums;
using HttpClientToCurl;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Task = System.Threading.Tasks.Task;

namespace FHIRPackage.Services
{
    public class FhirBundleService : IFhirBundleService
    {
        /// <summary>
        /// Used twice in SendBundleAsync: once to render the request as a curl command string, and
        /// once to actually send it.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Created once in the constructor and shared by SerializeBundleToJsonAsync and
        /// SaveClaimResponseAsync. CreatePreAuthRequestBundle and SendBundleAsync create their own
        /// serializer and parser instances instead.
        /// </summary>
        private readonly FhirJsonSerializer _fhirJsonSerializer;
        /// <summary>
        /// Source of every stored resource fetched by id. Each builder awaits these lookups before
        /// the bundle chain starts, so a failed lookup aborts the build.
        /// </summary>
        private readonly IFhirDataService _fhirDataService;
        /// <summary>
        /// Checks the bundle in SendBundleAsync before anything goes over the wire.
        /// </summary>
        private readonly FhirValidation _fhirValidation;
        private readonly ILogger _logger;
        /// <summary>
        /// Read for the active endpoint settings in SendBundleAsync, and written to in
        /// SaveClaimResponseAsync.
        /// </summary>
        private readonly FHIRDbContext _context;


        /// <summary>
        /// Takes every dependency from the caller except the JSON serializer, which is created
        /// here.
        /// </summary>
        public FhirBundleService(HttpClient httpClient, IFhirDataService fhirDataService, FhirValidation fhirValidation, ILogger logger, FHIRDbContext context)
        {
            _httpClient = httpClient;
            _fhirJsonSerializer = new FhirJsonSerializer();
            _fhirDataService = fhirDataService;
            _fhirValidation = fhirValidation;
            _logger = logger;
            _context = context;
        }

        /// <summary>
        /// Builds an eligibility request bundle whose purposes are "benefits" and "validation",
        /// using the CoverageEligibilityRequest identifier system path. Any failure in a lookup or
        /// in the builder is logged and rethrown with `throw;`, so callers get the original
        /// exception and stack trace.
        /// </summary>
        public async Task<Bundle> CreateEligibilityRequestCivilIdBenefitsAndValidationsBundle(
            ClinicPreFix clinicCodePreFix,
            string providerLicense,
            string insuranceLicense,
            string coverageEligibilityRequestId,
            string coverageId,
            string patientId,
            string providerId,
            string insurerId,
            string civilId,
            bool isTPA,
            string payer)
        {
            try
            {
                // The lookups run one after another, each awaited before the next starts. An
                // exception from any of them jumps straight to the catch block, and no bundle is
                // built.
                var coverageEligibilityRequest = await _fhirDataService.GetCoverageEligibilityRequest(coverageEligibilityRequestId);
                var coverage = await _fhirDataService.GetCoverage(coverageId);
                var patient = await _fhirDataService.GetPatient(patientId);
                var provider = await _fhirDataService.GetOrganization(providerId);
                var insurer = await _fhirDataService.GetOrganization(insurerId);
                // Strips every hyphen from the request id for use in the business identifier, so
                // "a1-b2-c3" becomes "a1b2c3".
                string requestIdWithoutHyphens = coverageEligibilityRequestId.Replace("-", "");

                // The references inside the request are built from patientId, providerId and
                // insurerId under a host named by providerLicense. The same ids are passed to the
                // entry methods further down, so each reference and its entry name the same
                // resource. The identifier value is the enum name of clinicCodePreFix, then a
                // fixed UAT-ELG segment, then the year from the local clock, then the hyphen-less
                // id. For example, prefix X and id "a1-b2" give "X-UAT-ELG-<year>-a1b2". Because
                // the year comes from DateTime.Now, the server's local time zone decides it around
                // the turn of the year.
                var bundle = new CoverageEligibilityRequestBundleBuilder()
                    .AddMessageHeader(coverageEligibilityRequestId, 
                                    providerLicense, 
                                    insuranceLicense,
                                    "LICNS-00014",
                                    true)
                    .AddCoverageEligibilityRequest(
                        coverageEligibilityRequestId,
                        coverageId,
                        $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
                        $"http://{providerLicense}.dhamani.om/identifier/CoverageEligibilityRequest", 
                        $"{clinicCodePreFix}-UAT-ELG-{DateTime.Now.Year}-{requestIdWithoutHyphens}",
                        providerLicense,
                        new List<string> {"benefits", "validation"})
                    .AddCoverage(coverageId, 
                                coverage,
                                providerLicense)
                    .AddProviderOrganization(providerId, 
                                            provider,
                                            providerLicense)
                    .AddPatient(patientId, 
                                patient,
                                providerLicense)
                    .AddInsurerOrganization(insurerId, 
                                            insurer,
                                            providerLicense)
                    .Build();

                return bundle;
            }
            catch (Exception ex)
            {
                // Logs the exception with its context before the bare rethrow, so the failure is
                // both recorded and passed on to the caller.
                _logger.Error(ex, "An error occurred while creating the EligibilityRequest bundle for Civil ID.");
                throw;
            }
        }

        /// <summary>
        /// Builds the same eligibility bundle as the benefits-and-validation builder above, but
        /// with "validation" as the only purpose. Loading, identifier construction and error
        /// handling are unchanged.
        /// </summary>
        public async Task<Bundle> CreateEligibilityRequestCivilIdValidationsBundle(
            ClinicPreFix clinicCodePreFix,
            string providerLicense,
            string insuranceLicense,
            string coverageEligibilityRequestId,
            string coverageId,
            string patientId,
            string providerId,
            string insurerId,
            string civilId,
            bool isTPA,
            string payer)
        {
            try
            {
                // Same sequential lookups as the other builders; a missing resource surfaces as
                // whatever exception the data service throws.
                var coverageEligibilityRequest = await _fhirDataService.GetCoverageEligibilityRequest(coverageEligibilityRequestId);
                var coverage = await _fhirDataService.GetCoverage(coverageId);
                var patient = await _fhirDataService.GetPatient(patientId);
                var provider = await _fhirDataService.GetOrganization(providerId);
                var insurer = await _fhirDataService.GetOrganization(insurerId);
                // The hyphen-less id ends the business identifier, so two request ids that differ
                // only in hyphens give the same identifier value.
                string requestIdWithoutHyphens = coverageEligibilityRequestId.Replace("-", "");

                // The chain mirrors the benefits builder. The only difference is the
                // single-element purpose list.
                var bundle = new CoverageEligibilityRequestBundleBuilder()
                    .AddMessageHeader(coverageEligibilityRequestId, 
                                    providerLicense, 
                                    insuranceLicense,
                                    "LICNS-00014",
                                    true)
                    .AddCoverageEligibilityRequest(
                        coverageEligibilityRequestId,
                        coverageId,
                        $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
                        $"http://{providerLicense}.dhamani.om/identifier/CoverageEligibilityRequest", 
                        $"{clinicCodePreFix}-UAT-ELG-{DateTime.Now.Year}-{requestIdWithoutHyphens}",
                        providerLicense,
                        new List<string> {"validation"})
                    .AddCoverage(coverageId, 
                                coverage,
                                providerLicense)
                    .AddProviderOrganization(providerId, 
                                            provider,
                                            providerLicense)
                    .AddPatient(patientId, 
                                patient,
                                providerLicense)
                    .AddInsurerOrganization(insurerId, 
                                            insurer,
                                            providerLicense)
                    .Build();

                return bundle;
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so the caller still sees the failure.
                _logger.Error(ex, "An error occurred while creating the EligibilityRequest bundle for Civil ID.");
                throw;
            }
        }

        /// <summary>
        /// Takes a passportId but builds the same bundle as the civil ID validation builder. It
        /// uses the CoverageEligibilityRequest identifier system path and "validation" as the
        /// purpose.
        /// </summary>
        public async Task<Bundle> CreateEligibilityRequestPassportIdValidationBundle(
            ClinicPreFix clinicCodePreFix,
            string providerLicense,
            string insuranceLicense,
            string coverageEligibilityRequestId,
            string coverageId,
            string patientId,
            string providerId,
            string insurerId,
            string passportId,
            bool isTPA,
            string payer)
        {
             try
            {
                // Sequential lookups. The passport value is not part of any of them.
                var coverageEligibilityRequest = await _fhirDataService.GetCoverageEligibilityRequest(coverageEligibilityRequestId);
                var coverage = await _fhirDataService.GetCoverage(coverageId);
                var patient = await _fhirDataService.GetPatient(patientId);
                var provider = await _fhirDataService.GetOrganization(providerId);
                var insurer = await _fhirDataService.GetOrganization(insurerId);
                // As in the other builders, e.g. "x-y-z" becomes "xyz" for the identifier suffix.
                string requestIdWithoutHyphens = coverageEligibilityRequestId.Replace("-", "");


                // The same request, coverage, provider, patient and insurer entries as the other
                // eligibility builders, tied to the same ids.
                var bundle = new CoverageEligibilityRequestBundleBuilder()
                    .AddMessageHeader(coverageEligibilityRequestId, 
                                    providerLicense, 
                                    insuranceLicense,
                                    "LICNS-00014", true)
                    .AddCoverageEligibilityRequest(
                        coverageEligibilityRequestId,
                        coverageId,
                        $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
                        $"http://{providerLicense}.dhamani.om/identifier/CoverageEligibilityRequest", 
                        $"{clinicCodePreFix}-UAT-ELG-{DateTime.Now.Year}-{requestIdWithoutHyphens}",
                        providerLicense,
                        new List<string> {"validation"})
                    .AddCoverage(coverageId, 
                                coverage,
                                providerLicense)
                    .AddProviderOrganization(providerId, 
                                            provider,
                                            providerLicense)
                    .AddPatient(patientId, 
                                patient,
                                providerLicense)
                    .AddInsurerOrganization(insurerId, 
                                            insurer,
                                            providerLicense)
                    .Build();

                return bundle;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occurred while creating the EligibilityRequest bundle for Civil ID.");
                throw;
            }
        }

        /// <summary>
        /// Builds a discovery-purpose eligibility bundle. It uses the nationalid identifier system
        /// path in place of the CoverageEligibilityRequest one.
        /// </summary>
        public async Task<Bundle> CreateEligibilityRequestCivilIdDiscoveryBundle(
            ClinicPreFix clinicCodePreFix,
            string providerLicense,
            string insuranceLicense,
            string coverageEligibilityRequestId,
            string coverageId,
            string patientId,
            string providerId,
            string insurerId,
            string civilId,
            bool isTPA,
            string payer)
        {
                try
            {
                // The same five awaited lookups as every eligibility builder, in the same order.
                var coverageEligibilityRequest = await _fhirDataService.GetCoverageEligibilityRequest(coverageEligibilityRequestId);
                var coverage = await _fhirDataService.GetCoverage(coverageId);
                var patient = await _fhirDataService.GetPatient(patientId);
                var provider = await _fhirDataService.GetOrganization(providerId);
                var insurer = await _fhirDataService.GetOrganization(insurerId);
                // The hyphen-less request id is reused only in the business identifier.
                string requestIdWithoutHyphens = coverageEligibilityRequestId.Replace("-", "");

                // Differs from the validation builders in two arguments only: the identifier
                // system ends in nationalid, and the purpose list holds just "discovery".
                var bundle = new CoverageEligibilityRequestBundleBuilder()
                    .AddMessageHeader(coverageEligibilityRequestId, 
                                    providerLicense, 
                                    insuranceLicense,
                                    "LICNS-00014", true)
                    .AddCoverageEligibilityRequest(
                        coverageEligibilityRequestId,
                        coverageId,
                        $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
                        $"http://{providerLicense}.dhamani.om/identifier/nationalid", 
                        $"{clinicCodePreFix}-UAT-ELG-{DateTime.Now.Year}-{requestIdWithoutHyphens}",
                        providerLicense,
                        new List<string> {"discovery"})
                    .AddCoverage(coverageId, 
                                coverage,
                                providerLicense)
                    .AddProviderOrganization(providerId, 
                                            provider,
                                            providerLicense)
                    .AddPatient(patientId, 
                                patient,
                                providerLicense)
                    .AddInsurerOrganization(insurerId, 
                                            insurer,
                                            providerLicense)
                    .Build();

                return bundle;
            }
            catch (Exception ex)
            {
                // Logs and rethrows without wrapping, so the exception type stays the same for
                // callers.
                _logger.Error(ex, "An error occurred while creating the EligibilityRequest bundle for Civil ID.");
                throw;
            }
        }

        /// <summary>
        /// Builds a validation-purpose eligibility bundle under the birthcertificateid identifier
        /// system path.
        /// </summary>
        public async Task<Bundle> CreateEligibilityRequestBirthCertificateValidationBundle(
            ClinicPreFix clinicCodePreFix,
            string providerLicense,
            string insuranceLicense,
            string coverageEligibilityRequestId,
            string coverageId,
            string patientId,
            string providerId,
            string insurerId,
            string birthCertificateId,
            bool isTPA,
            string payer)
        {
            try
            {
                // Resources are fetched one at a time. Total latency is the sum of the five calls.
                var coverageEligibilityRequest = await _fhirDataService.GetCoverageEligibilityRequest(coverageEligibilityRequestId);
                var coverage = await _fhirDataService.GetCoverage(coverageId);
                var patient = await _fhirDataService.GetPatient(patientId);
                var provider = await _fhirDataService.GetOrganization(providerId);
                var insurer = await _fhirDataService.GetOrganization(insurerId);
                // Hyphens are removed so the identifier suffix is one unbroken token.
                string requestIdWithoutHyphens = coverageEligibilityRequestId.Replace("-", "");

                // Same chain shape as the other builders. The identifier system path and the
                // purpose list are the only variable parts.
                var bundle = new CoverageEligibilityRequestBundleBuilder()
                    .AddMessageHeader(coverageEligibilityRequestId, 
                                    providerLicense, 
                                    insuranceLicense,
                                    "LICNS-00014",
                                    true)
                    .AddCoverageEligibilityRequest(
                        coverageEligibilityRequestId,
                        coverageId,
                        $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
                        $"http://{providerLicense}.dhamani.om/identifier/birthcertificateid", 
                        $"{clinicCodePreFix}-UAT-ELG-{DateTime.Now.Year}-{requestIdWithoutHyphens}",
                        providerLicense,
                        new List<string> {"validation"})
                    .AddCoverage(coverageId, 
                                coverage,
                                providerLicense)
                    .AddProviderOrganization(providerId, 
                                            provider,
                                            providerLicense)
                    .AddPatient(patientId, 
                                patient,
                                providerLicense)
                    .AddInsurerOrganization(insurerId, 
                                            insurer,
                                            providerLicense)
                    .Build();

                return bundle;
            }
            catch (Exception ex)
            {
                // The log text names the birth certificate path, so these failures can be told
                // apart in the logs.
                _logger.Error(ex, "An error occurred while creating the EligibilityRequest bundle for BirthDate Certificate.");
                throw;
            }
        }

        /// <summary>
        /// Birth-certificate variant that requests both "validation" and "benefits". The list order
        /// here is the reverse of the civil ID benefits builder.
        /// </summary>
        public async Task<Bundle> CreateEligibilityRequestBirthCertificateValidationAndBenefitsBundle(
            ClinicPreFix clinicCodePreFix,
            string providerLicense,
            string insuranceLicense,
            string coverageEligibilityRequestId,
            string coverageId,
            string patientId,
            string providerId,
            string insurerId,
            string birthCertificateId,
            bool isTPA,
            string payer)
        {
            try
            {
                // Each lookup is awaited in turn; the first exception stops the method.
                var coverageEligibilityRequest = await _fhirDataService.GetCoverageEligibilityRequest(coverageEligibilityRequestId);
                var coverage = await _fhirDataService.GetCoverage(coverageId);
                var patient = await _fhirDataService.GetPatient(patientId);
                var provider = await _fhirDataService.GetOrganization(providerId);
                var insurer = await _fhirDataService.GetOrganization(insurerId);
                // For example, "11-22" becomes "1122".
                string requestIdWithoutHyphens = coverageEligibilityRequestId.Replace("-", "");
                
                // Passes the birthcertificateid system and the two-element purpose list.
                // Everything else matches the other builders.
                var bundle = new CoverageEligibilityRequestBundleBuilder()
                .AddMessageHeader(coverageEligibilityRequestId, 
                                providerLicense, 
                                insuranceLicense,
                                "LICNS-00014",
                                true)
                .AddCoverageEligibilityRequest(
                    coverageEligibilityRequestId,
                    coverageId,
                    $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
                    $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
                    $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
                    $"http://{providerLicense}.dhamani.om/identifier/birthcertificateid", 
                    $"{clinicCodePreFix}-UAT-ELG-{DateTime.Now.Year}-{requestIdWithoutHyphens}",
                    providerLicense,
                    new List<string> {"validation", "benefits"})
                .AddCoverage(coverageId, 
                                coverage,
                                providerLicense)
                .AddProviderOrganization(providerId, 
                                        provider,
                                        providerLicense)
                .AddPatient(patientId, 
                            patient,
                            providerLicense)
                .AddInsurerOrganization(insurerId, 
                                        insurer,
                                        providerLicense)
                .Build();

                return bundle;
            }
            catch (Exception ex)
            {
                // Rethrows after logging so the caller decides how to report the failure.
                _logger.Error(ex, "An error occurred while creating the EligibilityRequest bundle for BirthDate Certificate.");
                throw;
            }
        }

        /// <summary>
        /// Birth-certificate variant with "discovery" as the only purpose.
        /// </summary>
        public async Task<Bundle> CreateEligibilityRequestBirthCertificateDiscoveryPurposeBundle(
            ClinicPreFix clinicCodePreFix,
            string providerLicense,
            string insuranceLicense,
            string coverageEligibilityRequestId,
            string coverageId,
            string patientId,
            string providerId,
            string insurerId,
            string birthCertificateId,
            bool isTPA,
            string payer)
        {
            try
            {
                // Same lookup sequence as the sibling builders.
                var coverageEligibilityRequest = await _fhirDataService.GetCoverageEligibilityRequest(coverageEligibilityRequestId);
                var coverage = await _fhirDataService.GetCoverage(coverageId);
                var patient = await _fhirDataService.GetPatient(patientId);
                var provider = await _fhirDataService.GetOrganization(providerId);
                var insurer = await _fhirDataService.GetOrganization(insurerId);
                // Used only inside the business identifier string.
                string requestIdWithoutHyphens = coverageEligibilityRequestId.Replace("-", "");

                // The birthcertificateid system combined with the discovery purpose is what sets
                // this bundle apart.
                var bundle = new CoverageEligibilityRequestBundleBuilder()
                    .AddMessageHeader(coverageEligibilityRequestId, 
                                    providerLicense, 
                                    insuranceLicense,
                                    "LICNS-00014", true)
                    .AddCoverageEligibilityRequest(
                        coverageEligibilityRequestId,
                        coverageId,
                        $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
                        $"http://{providerLicense}.dhamani.om/identifier/birthcertificateid", 
                        $"{clinicCodePreFix}-UAT-ELG-{DateTime.Now.Year}-{requestIdWithoutHyphens}",
                        providerLicense,
                        new List<string> {"discovery"})
                    .AddCoverage(coverageId, 
                                coverage,
                                providerLicense)
                    .AddProviderOrganization(providerId, 
                                            provider,
                                            providerLicense)
                    .AddPatient(patientId, 
                                patient,
                                providerLicense)
                    .AddInsurerOrganization(insurerId, 
                                            insurer,
                                            providerLicense)
                    .Build();

                return bundle;
            }
            catch (Exception ex)
            {
                // Logged with the exception object, so the stack trace is kept in the log entry.
                _logger.Error(ex, "An error occurred while creating the EligibilityRequest bundle for BirthDate Certificate.");
                throw;
            }
        }

        /// <summary>
        /// Passport variant that uses the passportnumber identifier system path, with "validation"
        /// as the only purpose.
        /// </summary>
        public async Task<Bundle> CreateEligibilityRequestPassportBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string passportNumber, bool isTPA, string payer)
        {
            try
            {
                // The lookups happen before any builder call, so a failing lookup leaves no
                // partial bundle.
                var coverageEligibilityRequest = await _fhirDataService.GetCoverageEligibilityRequest(coverageEligibilityRequestId);
                var coverage = await _fhirDataService.GetCoverage(coverageId);
                var patient = await _fhirDataService.GetPatient(patientId);
                var provider = await _fhirDataService.GetOrganization(providerId);
                var insurer = await _fhirDataService.GetOrganization(insurerId);
                // Hyphen removal, e.g. "p-1" becomes "p1".
                string requestIdWithoutHyphens = coverageEligibilityRequestId.Replace("-", "");


                // The passportnumber system path and the single validation purpose are the only
                // arguments that differ from the civil ID builders.
                var bundle = new CoverageEligibilityRequestBundleBuilder()
                    .AddMessageHeader(coverageEligibilityRequestId, 
                                    providerLicense, 
                                    insuranceLicense,
                                    "LICNS-00014",
                                    true)
                    .AddCoverageEligibilityRequest(
                        coverageEligibilityRequestId,
                        coverageId,
                        $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
                        $"http://{providerLicense}.dhamani.om/identifier/passportnumber", 
                        $"{clinicCodePreFix}-UAT-ELG-{DateTime.Now.Year}-{requestIdWithoutHyphens}",
                        providerLicense,
                        new List<string> {"validation"})
                    .AddCoverage(coverageId, 
                                coverage,
                                providerLicense)
                    .AddProviderOrganization(providerId, 
                                            provider,
                                            providerLicense)
                    .AddPatient(patientId, 
                                patient,
                                providerLicense)
                    .AddInsurerOrganization(insurerId, 
                                            insurer,
                                            providerLicense)
                    .Build();

                return bundle;
            }
            catch (Exception ex)
            {
                // Failure is logged and then propagated unchanged.
                _logger.Error(ex, "An error occurred while creating the EligibilityRequest bundle for Passport Id.");
                throw;
            }
        }


        /// <summary>
        /// Passport variant that requests "validation" and "benefits" in that order.
        /// </summary>
        public async Task<Bundle> CreateEligibilityRequestPassportValidationAndBenefitsBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string passportNumber, bool isTPA, string payer)
        {
            try
            {
                // Same five sequential lookups as every eligibility builder.
                var coverageEligibilityRequest = await _fhirDataService.GetCoverageEligibilityRequest(coverageEligibilityRequestId);
                var coverage = await _fhirDataService.GetCoverage(coverageId);
                var patient = await _fhirDataService.GetPatient(patientId);
                var provider = await _fhirDataService.GetOrganization(providerId);
                var insurer = await _fhirDataService.GetOrganization(insurerId);
                // Feeds the identifier suffix only.
                string requestIdWithoutHyphens = coverageEligibilityRequestId.Replace("-", "");


                // The passportnumber system with the two-element purpose list.
                var bundle = new CoverageEligibilityRequestBundleBuilder()
                    .AddMessageHeader(coverageEligibilityRequestId, 
                                    providerLicense, 
                                    insuranceLicense,
                                    "LICNS-00014", true)
                    .AddCoverageEligibilityRequest(
                        coverageEligibilityRequestId,
                        coverageId,
                        $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
                        $"http://{providerLicense}.dhamani.om/identifier/passportnumber", 
                        $"{clinicCodePreFix}-UAT-ELG-{DateTime.Now.Year}-{requestIdWithoutHyphens}",
                        providerLicense,
                        new List<string> {"validation", "benefits"})
                    .AddCoverage(coverageId, 
                                coverage,
                                providerLicense)
                    .AddProviderOrganization(providerId, 
                                            provider,
                                            providerLicense)
                    .AddPatient(patientId, 
                                patient,
                                providerLicense)
                    .AddInsurerOrganization(insurerId, 
                                            insurer,
                                            providerLicense)
                    .Build();

                return bundle;
            }
            catch (Exception ex)
            {
                // Rethrown after the log entry.
                _logger.Error(ex, "An error occurred while creating the EligibilityRequest bundle for Passport Id.");
                throw;
            }
        }

        /// <summary>
        /// Passport variant with "discovery" as the only purpose.
        /// </summary>
        public async Task<Bundle> CreateEligibilityRequestPassportDiscoveryBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string passportNumber, bool isTPA, string payer)
        {
            try
            {
                // Sequential lookups as in the other builders.
                var coverageEligibilityRequest = await _fhirDataService.GetCoverageEligibilityRequest(coverageEligibilityRequestId);
                var coverage = await _fhirDataService.GetCoverage(coverageId);
                var patient = await _fhirDataService.GetPatient(patientId);
                var provider = await _fhirDataService.GetOrganization(providerId);
                var insurer = await _fhirDataService.GetOrganization(insurerId);
                // Used for the business identifier, as elsewhere.
                string requestIdWithoutHyphens = coverageEligibilityRequestId.Replace("-", "");

                // The passportnumber system with the discovery purpose.
                var bundle = new CoverageEligibilityRequestBundleBuilder()
                    .AddMessageHeader(coverageEligibilityRequestId, 
                                    providerLicense, 
                                    insuranceLicense,
                                    "LICNS-00014", true)
                    .AddCoverageEligibilityRequest(
                        coverageEligibilityRequestId,
                        coverageId,
                        $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
                        $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
                        $"http://{providerLicense}.dhamani.om/identifier/passportnumber", 
                        $"{clinicCodePreFix}-UAT-ELG-{DateTime.Now.Year}-{requestIdWithoutHyphens}",
                        providerLicense,
                        new List<string> {"discovery"})
                    .AddCoverage(coverageId, 
                                coverage,
                                providerLicense)
                    .AddProviderOrganization(providerId, 
                                            provider,
                                            providerLicense)
                    .AddPatient(patientId, 
                                patient,
                                providerLicense)
                    .AddInsurerOrganization(insurerId, 
                                            insurer,
                                            providerLicense)
                    .Build();

                return bundle;
            }
            catch (Exception ex)
            {
                // The exception is logged, then rethrown as is.
                _logger.Error(ex, "An error occurred while creating the EligibilityRequest bundle for Passport Id.");
                throw;
            }
        }

        /// <summary>
        /// Builds a pre-authorization claim bundle. Unlike the eligibility builders, the patient
        /// and coverage arrive as objects rather than ids. The stored claim's money amounts are
        /// rounded to five decimals, and the practitioner's identifiers are replaced with a single
        /// license identifier built from practitionerLicenseId. The loaded claim and practitioner
        /// objects are modified in place before they go into the bundle.
        /// </summary>
        public async Task<Bundle> CreatePreAuthRequestBundle(Patient patient, Coverage coverage, ClinicPreFix clinicCodePreFix, string eligibilityResponseIdentifier, string providerLicense, string insuranceLicense, string claimId, string patientId, string providerId, string insurerId, string encounterId, string coverageId, string practitionerId, string practitionerLicenseId, bool isTPA, string payer)
        {
            try
            {
                // The claim is loaded first because its amounts are adjusted before the bundle is
                // built.
                var claim = await _fhirDataService.GetClaim(claimId);

                // Total and its Value are read without null checks, unlike the item amounts below,
                // so the stored claim must carry a total amount.
                var total = claim.Total.Value;
                // Math.Round with five digits uses banker's rounding by default. For example,
                // 100.1234567 becomes 100.12346, and a value that is exactly halfway goes to the
                // even last digit.
                decimal totalUpdated = Math.Round(total.Value, 5);
                // Rounding a value that already has five or fewer decimals returns the same
                // number, so in that case the total is left untouched.
                if(total != totalUpdated)
                {
                    claim.Total.Value = totalUpdated;
                }

                // An empty item list skips the whole loop. Each item's unit price, net amount and
                // money-valued extensions are rounded the same way as the total.
                foreach (var item in claim.Item)
                {
                    // The null-conditional read skips items with no UnitPrice or no value, so only
                    // amounts that are present get rounded.
                    var unitPriceValue = item.UnitPrice?.Value;
                    if (unitPriceValue.HasValue)
                    {
                        decimal unitPriceUpdated = Math.Round(unitPriceValue.Value, 5);
                        if (unitPriceValue != unitPriceUpdated)
                        {
                            item.UnitPrice.Value = unitPriceUpdated;
                        }
                    }

                    // Same treatment as the unit price: missing net amounts are skipped, present
                    // ones are rounded to five decimals. For example, 7.0000049 becomes 7.
                    var netValue = item.Net?.Value;
                    if (netValue.HasValue)
                    {
                        decimal netValueUpdated = Math.Round(netValue.Value, 5);
                        if (netValue != netValueUpdated)
                        {
                            item.Net.Value = netValueUpdated;
                        }
                    }

                    // Extensions are scanned only when the list exists. Only those whose value is
                    // Money with a number get rounded.
                    if (item.Extension != null)
                    {
                        foreach(var extension in item.Extension)
                        {
                            // The pattern match excludes non-Money extension values, and Money
                            // values with no number.
                            if (extension.Value is Money valueMoney && valueMoney.Value.HasValue)
                            {
                                var moneyValue = valueMoney.Value.Value; 
                                var roundedMoneyValue = Math.Round(moneyValue, 5);
                                if (moneyValue != roundedMoneyValue)
                                {
                                    valueMoney.Value = roundedMoneyValue;
                                }
                            }
                        }
                    }
                }

                // The provider and insurer are both Organization lookups, one per id.
                var provider = await _fhirDataService.GetOrganization(providerId);
                var insurer = await _fhirDataService.GetOrganization(insurerId);

                // The encounter and practitioner are loaded so they can be added as bundle entries
                // referenced by the claim.
                var encounter = await _fhirDataService.GetEncounter(encounterId);
                var practitioner = await _fhirDataService.GetPractitioner(practitionerId);

                // Removes every identifier the stored practitioner carried, so only the license
                // identifier added below is sent.
                practitioner.Identifier.Clear();

                // The list was just emptied, so this lookup finds nothing, and the license
                // identifier below is always added.
                var existingLicenseIdentifier = practitioner.Identifier
                    .FirstOrDefault(id => id.System == "http://dhamani.om/license/practitioner-license");

                if (existingLicenseIdentifier == null)
                {
                    // The identifier is typed with code MD from the HL7 v2 identifier-type table
                    // 0203, and its value is the supplied license id.
                    practitioner.Identifier.Add(new Identifier
                    {
                        System = "http://dhamani.om/license/practitioner-license",
                        Value = practitionerLicenseId,
                        Type = new CodeableConcept
                        {
                            Coding = new List<Coding>
                            {
                                new Coding
                                {
                                    System = "http://terminology.hl7.org/CodeSystem/v2-0203",
                                    Code = "MD",
                                    Display = "Medical License number"
                                }
                            }
                        }
                    });
                }

                // A separate serializer writes the practitioner JSON to standard output. That
                // string is not used in the bundle.
                var serializer = new FhirJsonSerializer();
                string practitionerJson = serializer.SerializeToString(practitioner);
                System.Console.WriteLine(practitionerJson);

                // The claim entry references the encounter and practitioner by the same ids later
                // passed to AddEncounter and AddPractitioner, and it carries the eligibility
                // response identifier. The coverage entry is keyed by coverage.Id taken from the
                // passed object, not by the coverageId parameter.
                var preAuthBundle = new PreAuthRequestBundleBuilder()
                    .AddMessageHeader(claimId, providerLicense, insuranceLicense)
                    .AddClaim(clinicCodePreFix, claimId, claim, providerLicense, $"http://{providerLicense}.dhamani.om/Encounter/{encounterId}",
                    eligibilityResponseIdentifier, $"http://{providerLicense}.dhamani.om/Practitioner/{practitionerId}")
                    .AddPatient(patientId, patient, providerLicense)
                    .AddProviderOrganization(providerId, provider, providerLicense)
                    .AddInsurerOrganization(insurerId, insurer, providerLicense)
                    .AddEncounter(encounterId, encounter, providerLicense)
                    .AddCoverage(coverage.Id, coverage, providerLicense)
                    .AddPractitioner(practitionerId, practitioner, providerLicense)
                    .Build();

                return preAuthBundle;
            }
            catch (Exception ex)
            {
                // Logs and rethrows, matching the eligibility builders.
                _logger.Error(ex, "An error occurred while creating the PreAuth Request bundle.");
                throw;
            }
        }

        /// <summary>
        /// Runs the synchronous serialization on a thread-pool thread via Task.Run. It uses the
        /// serializer created in the constructor.
        /// </summary>
        public async Task<string> SerializeBundleToJsonAsync(Bundle bundle)
        {
            return await Task.Run(() => _fhirJsonSerializer.SerializeToString(bundle));
        }

        /// <summary>
        /// Posts a JSON bundle to the endpoint given by the active settings row, with two custom
        /// headers carrying the certificate subject CN and the access key. The bundle is validated
        /// first, and the request is sent only if validation passes. The raw response is returned
        /// whatever its status, so a non-success status does not throw here.
        /// </summary>
        public async Task<HttpResponseMessage> SendBundleAsync(string jsonBundle)
        {
            // Takes the first row with IsActive set to true. No ordering is applied, so if several
            // rows are active, the database decides which one is used.
            DhamaniSetting dhamaniSetting = await _context.DhamaniSettings.FirstOrDefaultAsync(x => x.IsActive == true);
            // With no active settings row there is no address to post to, so the method logs and
            // stops with an InvalidOperationException.
            if (dhamaniSetting == null)
            {
                _logger.Error("Dhamani settings are not found in the database.");
                throw new InvalidOperationException("Dhamani settings not found. Please ensure the settings are available in the database.");
            }

            string apiUrl = dhamaniSetting.ApiAddress;
            string clientCertSubjectCN = dhamaniSetting.ClientCertSubjectCN;
            string accessKey = dhamaniSetting.AccessKey;

            // Replace lower-case instances of the client certificate subject CN with their uppercase equivalents
            var modifiedJsonBundle = jsonBundle.Replace(clientCertSubjectCN.ToLower(), clientCertSubjectCN.ToUpper());

            // The request body carries the case-adjusted text, but the validation below parses the
            // original jsonBundle. String.Replace is ordinal and case-sensitive, so only the fully
            // lower-case form of the CN is rewritten. For example, CN "Ab" turns "ab" into "AB"
            // and leaves "Ab" as it is.
            var content = new StringContent(modifiedJsonBundle, Encoding.UTF8, "application/fhir+json");
            // Replaces the content type StringContent set, which includes "; charset=utf-8", so
            // the header goes out as the bare media type.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/fhir+json");

            // A fresh request message is built for each call, because an HttpRequestMessage cannot
            // be sent twice.
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, apiUrl);
            httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/fhir+json"));
            // Headers.Add checks the header values, so a CN or access key that is not a valid
            // header value throws here, before any validation or sending.
            httpRequestMessage.Headers.Add("Clientcertsubjectcn", clientCertSubjectCN);
            httpRequestMessage.Headers.Add("Accesskey", accessKey);

            httpRequestMessage.Content = content;

            var curlScript = _httpClient.GenerateCurlInString(httpRequestMessage);

            // Parses the unmodified JSON back into a Bundle and runs it through the validator. A
            // ValidationException is logged and rethrown; parse errors and other exceptions leave
            // without this log entry.
            try
            {
                var parser = new FhirJsonParser();
                var bundle = parser.Parse<Bundle>(jsonBundle);
                _fhirValidation.ValidateResource(bundle);
            }
            catch (ValidationException ex)
            {
                _logger.Error(ex, "Error occurred while sending bundle to Dhamani");
                throw;
            }

            // SendAsync completes for any HTTP status. Status checks are left to
            // HandledhamaniResponse.
            HttpResponseMessage response = await _httpClient.SendAsync(httpRequestMessage);
            System.Console.WriteLine("response: {0}", response);

            return response;

        }

        /// <summary>
        /// Stores the first ClaimResponse found in a response bundle as a PollResponse row.
        /// </summary>
        public async Task SaveClaimResponseAsync(Bundle response)
        {
            // First() throws InvalidOperationException when the bundle has no ClaimResponse entry,
            // so nothing is saved in that case.
            var claimResponse = response.Entry.Select(entry => entry.Resource).OfType<ClaimResponse>().First();
            // The request identifier is read with null-conditionals and may be stored as null. The
            // whole response bundle, not just the ClaimResponse, is serialized into the JSON
            // column.
            _context.PollResponses.Add(new PollResponse
            {
                AuthIdBuilder = claimResponse.Request?.Identifier?.Value,
                ClaimResponseId = claimResponse.Id,
                PollResponseJson = _fhirJsonSerializer.SerializeToString(response)
            });
            // The row is written only here; the Add above only tracks it in the context.
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Turns a response into an exception when it signals a failure. A non-success status
        /// throws with the reason phrase. A success whose first CoverageEligibilityResponse lists
        /// errors throws with all of them joined. Any other response returns normally.
        /// </summary>
        public async Task HandledhamaniResponse(HttpResponseMessage response)
        {
            // The body is read before the status check, in both branches.
            var responseContent = await response.Content.ReadAsStringAsync();

            var responseParser = new FhirJsonParser();
            // The body is parsed only for success statuses. Otherwise the bundle stays null and is
            // never touched.
            var responseBundle = response.IsSuccessStatusCode ? responseParser.Parse<Bundle>(responseContent) : null;

            if (response.IsSuccessStatusCode)
            {
                // Only the first CoverageEligibilityResponse is looked at. If there is none, the
                // method returns without error.
                var eligibilityResponse = responseBundle.Entry
                    .Select(entry => entry.Resource)
                    .OfType<CoverageEligibilityResponse>()
                    .FirstOrDefault();

                // A response with a null or empty error list counts as success.
                if (eligibilityResponse != null && eligibilityResponse.Error != null && eligibilityResponse.Error.Count > 0)
                {
                    var errorsList = new List<string>();

                    foreach (var error in eligibilityResponse.Error)
                    {
                        // Code, display and detail all come from the first coding of each error.
                        // Any missing link yields null, which shows up as empty text in the
                        // message.
                        var errorCode = error.Code?.Coding?.FirstOrDefault()?.Code;
                        var errorDisplay = error.Code?.Coding?.FirstOrDefault()?.Display;
                        // The detail is the string form of the first extension value on that
                        // coding.
                        var errorDetail = error.Code?.Coding?.FirstOrDefault()?.Extension?.FirstOrDefault()?.Value.ToString();

                        string errorInfo = $"Error Code: {errorCode}, Display: {errorDisplay}, Detail: {errorDetail}";
                        errorsList.Add(errorInfo);

                        // For code BV-00392, a second entry with a fixed queued message is added
                        // after the generic one. That error therefore appears twice in the list.
                        if (errorCode == "BV-00392")
                        {
                            errorInfo = $"Error Code: {errorCode}, Display: process with this Civil Id Queued.";
                            errorsList.Add(errorInfo);
                        }

                        // Each error is also logged as a structured warning before the method
                        // throws.
                        _logger.Warning("Dhamani Error - Code: {ErrorCode}, Display: {ErrorDisplay}, Detail: {ErrorDetail}",
                            errorCode, errorDisplay, errorDetail);
                    }

                    // Entries are joined with "; ". Two errors A and B give "...errors = Error
                    // Code: A, ...; Error Code: B, ...". The result is thrown as a plain
                    // Exception.
                    string logMessage = $"Eligibility request processing error. errors = {string.Join("; ", errorsList)}";
                    throw new Exception(logMessage);
                }
            }
            else
            {
                // The non-success branch logs only the status code and reason phrase. The
                // exception message carries just the reason phrase.
                _logger.Error("Dhamani responded with error: {StatusCode} - {ReasonPhrase}",
                    response.StatusCode, response.ReasonPhrase);

                string errorMessage = $"Error sending eligibility request: {response.ReasonPhrase}";
                throw new Exception(errorMessage);
            }
        }
    }
}
