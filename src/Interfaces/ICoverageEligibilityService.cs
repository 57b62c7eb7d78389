/*
 * Contract for the eligibility flow. Separate steps create the patient, the organization (insurer
 * or provider, chosen by isInsurer), the coverage and the eligibility request. Another step makes
 * a bundle that joins those resources by their ids, and a last step turns a bundle into a
 * BundleResponseDto. HandleEligibilityRequestAsync takes only the request type and one DTO for the
 * whole flow.
 */
using FHIRPackage.Dtos;
using FHIRPackage.Enums;
using Hl7.Fhir.Model;

namespace FHIRPackage.Interfaces;
public interface ICoverageEligibilityService
{
    Task<BundleResponseDto> HandleEligibilityRequestAsync(EligibilityRequestType requestType, CoverageEligibilityRequestDto requestDto);
    Task<Patient> CreatePatientAsync(PatientDetailsDto patientDetails, EligibilityRequestType requestType);
    Task<Organization> CreateOrganizationAsync(OrganizationDetailsDto orgDetails, bool isInsurer);
    Task<Coverage> CreateCoverageAsync(CoverageDetailsDto coverageDto);
    Task<CoverageEligibilityRequest> CreateCoverageEligibilityRequestAsync(string BusinessArrangement, CoverageEligibilityRequest.EligibilityRequestPurpose requestPurpose, ProcessPriority priority, string patientId, string providerId, string insurerId, string coverageId, string providerLicense);
    Task<Bundle> CreateBundleAsync(ClinicPreFix clinicCodePreFix, string providerLicense, string insuranceLicense, bool IsTPA, string Payer, EligibilityRequestType requestType, string coverageEligibilityRequestId, string coverageId, string patientId, string providerId, string insurerId, string identifier);
    Task<BundleResponseDto> ProcessBundleResponseAsync(Bundle bundle);
}
