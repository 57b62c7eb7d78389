/*
 * Carries the input for a preauthorization request: the eligibility fields (insurer, payer,
 * patient, TPA flag, purpose) plus practitioner, encounter, one optional file, claim settings, and
 * the claim's items and supporting data. Nested objects are created up front, so their lists can
 * be filled without null checks.
 */
using FHIRPackage.Enums;
using Hl7.Fhir.Model;
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace FHIRPackage.Dtos;

public class PreAuthRequestDto
{
    [Required]
    public Insurer Insurer { get; set; }

    public Payer Payer { get; set; }
    public PatientDetailsDto PatientDetails { get; set; } = new PatientDetailsDto();
    /// <summary>
    /// Stays null unless the caller supplies an existing encounter id.
    /// </summary>
    public string? CurrentEncounterId { get; set; } = null;

    /// <summary>
    /// Only Insurer and IsTPA carry [Required]; since a bool cannot be null, the check on IsTPA
    /// always passes.
    /// </summary>
    [Required]
    public bool IsTPA { get; set; } = false;

    public CoverageEligibilityRequest.EligibilityRequestPurpose EligibilityRequestPurpose { get; set; } =
        CoverageEligibilityRequest.EligibilityRequestPurpose.Benefits;

    public ProcessPriority ProcessPriority { get; set; } = ProcessPriority.stat;

    public string BusinessArrangement { get; set; } = "BusinessArrangement123";

    /// <summary>
    /// These practitioner fields lack [Required] but start with filled defaults, which stand unless
    /// a caller overwrites them.
    /// </summary>
    public string PractitionarLicense { get; set; } = "PRV-21391023";
    public string Practitionerfamily { get; set; } = "SAMIR NASSER HADDAD";
    public string Practitionerarabicfamily { get; set; } = "سمير ناصر حداد";
    public string PractitionerfirstName { get; set; } = "SAMIR";
    public string? PractitionermiddleName { get; set; } = "NASSER";

    public string PractitionerRole { get; set; } = "T13";

    public string PractitonerQualification { get; set; } = "GS01";

    public AdministrativeGender PractitionerGender { get; set; } = AdministrativeGender.Male;

    public string EncounterClassCode { get; set; } = "AMB";

    public string EncounterClassDisplay { get; set; } = "ambulatory";

    public IFormFile? File { get; set; } = null;

    public ClaimType ClaimType { get; set; } = ClaimType.Professional;

    public ClaimSubType ClaimSubType { get; set; } = ClaimSubType.op;

    public ClaimPriority ClaimPriority { get; set; } = ClaimPriority.Normal;

    public ClaimItemsDto ClaimItems { get; set; } = new ClaimItemsDto();

    public ClaimDto ClaimDto { get; set; } = new ClaimDto();
}
