/*
 * Input for a coverage eligibility check: insurer, payer, patient details, TPA flag and request
 * purpose (Benefits by default).
 */
using FHIRPackage.Enums;
using Hl7.Fhir.Model;
using System.ComponentModel.DataAnnotations;

namespace FHIRPackage.Dtos;

public class EligibilityRequestDto
{
    [Required]
    public Insurer Insurer { get; set; }

    public Payer Payer { get; set; }
    public PatientDetailsDto PatientDetails { get; set; } = new PatientDetailsDto();

    /// <summary>
    /// A bool can never be null, so [Required] here always passes.
    /// </summary>
    [Required]
    public bool IsTPA { get; set; } = false;

    public CoverageEligibilityRequest.EligibilityRequestPurpose EligibilityRequestPurpose { get; set; } =
        CoverageEligibilityRequest.EligibilityRequestPurpose.Benefits;
}
