namespace FHIRPackage.Dtos;

/// <summary>
/// The provider and insurer of an eligibility request.
/// </summary>
public class EligibilityRequestPartiesDto
{
    /// <summary>
    /// Built from the request's own detail objects, so these are the same instances, not copies.
    /// </summary>
    public OrganizationDetailsDto Provider { get; set; }
    public OrganizationDetailsDto Insurer { get; set; }
}
