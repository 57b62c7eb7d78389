/*
 * Contract for building, serializing and sending FHIR message bundles. The ten eligibility
 * builders share one parameter shape: clinic prefix, both licences, and the ids of the eligibility
 * request, coverage, patient, provider and insurer. They also take one identity number and the TPA
 * flag with payer. They are told apart by name, and the identity parameter is a civil id, passport
 * number or birth certificate id. CreatePreAuthRequestBundle also takes the Patient and Coverage
 * objects, and the last four methods carry a built bundle to text, out and back.
 */
using FHIRPackage.Enums;
using Hl7.Fhir.Model;

namespace FHIRPackage.Interfaces;
public interface IFhirBundleService
{
    Task<Bundle> CreateEligibilityRequestCivilIdBenefitsAndValidationsBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string civilId, bool isTPA, string payer);
    Task<Bundle> CreateEligibilityRequestCivilIdValidationsBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string civilId, bool isTPA, string payer);
    Task<Bundle> CreateEligibilityRequestPassportIdValidationBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string passportId, bool isTPA, string payer);
    Task<Bundle> CreateEligibilityRequestCivilIdDiscoveryBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string civilId, bool isTPA, string payer);
    Task<Bundle> CreateEligibilityRequestBirthCertificateValidationBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string birthCertificateId, bool isTPA, string payer);
    Task<Bundle> CreateEligibilityRequestBirthCertificateValidationAndBenefitsBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string birthCertificateId, bool isTPA, string payer);
    Task<Bundle> CreateEligibilityRequestBirthCertificateDiscoveryPurposeBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string birthCertificateId, bool isTPA, string payer);
    Task<Bundle> CreateEligibilityRequestPassportBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string passportNumber, bool isTPA, string payer);
    Task<Bundle> CreateEligibilityRequestPassportValidationAndBenefitsBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string passportNumber, bool isTPA, string payer);
    Task<Bundle> CreateEligibilityRequestPassportDiscoveryBundle(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string passportNumber, bool isTPA, string payer);
    Task<Bundle> CreatePreAuthRequestBundle(Patient patient, Coverage coverage, ClinicPreFix clinicCodePreFix, string eligibilityResponseIdentifier, string providerLicense, string insuranceLicense, string claimId, string patientId, string providerId, string insurerId, string encounterId, string coverageId, string practitionerId, string practitionerLicenseId, bool isTPA, string payer);
    /// <summary>
    /// SendBundleAsync takes a string, not a Bundle, so a built bundle has to pass through this
    /// method first.
    /// </summary>
    Task<string> SerializeBundleToJsonAsync(Bundle bundle);
    Task<HttpResponseMessage> SendBundleAsync(string jsonBundle);
    /// <summary>
    /// Spelled out because Hl7.Fhir.Model also defines a Task resource; with both namespaces
    /// imported the plain non-generic name would be ambiguous. Task&lt;T&gt; needs no such prefix,
    /// since its generic arity tells it apart.
    /// </summary>
    System.Threading.Tasks.Task HandledhamaniResponse(HttpResponseMessage response);
    System.Threading.Tasks.Task SaveClaimResponseAsync(Bundle response);
}
