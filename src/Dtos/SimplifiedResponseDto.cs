/*
 * Flattens an eligibility response into plain fields: response status, coverage state and period,
 * benefits, and patient and organization details, with dates kept as strings.
 */
namespace FHIRPackage.Dtos;

public class SimplifiedResponseDto
{
    /// <summary>
    /// Unlike most fields here, this and CoverageReference are non-nullable strings with no
    /// default.
    /// </summary>
    public string EligibilityResponseId { get; set; }
    public string? Status { get; set; }
    public string? Outcome { get; set; }
    public string? Created { get; set; }
    public string? Disposition { get; set; }
    public string CoverageReference { get; set; }
    public bool CoverageInForce { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add benefits or iterate without a null check.
    /// </summary>
    public List<BenefitDto> Benefits { get; set; } = new();
    public string? PatientId { get; set; }
    public string? PatientName { get; set; }
    public string? PatientGender { get; set; }
    public string? PatientBirthDate { get; set; }
    public string? PatientContact { get; set; }
    public string? PatientIdentifier { get; set; }
    public string? OrganizationName { get; set; }
    public string? OrganizationLicense { get; set; }
    public string? CoverageId { get; set; }
    public string? CoverageType { get; set; }
    public string? SubscriberId { get; set; }
    public string? CoveragePeriodStart { get; set; }
    public string? CoveragePeriodEnd { get; set; }
    public string? CoverageClass { get; set; }
}
