using Hl7.Fhir.Model;

namespace FHIRPackage.Dtos;

/// <summary>
/// Represents the data transfer object for the eligibility resource, including patient, provider, and payer details.
/// </summary>
public class CoverageElegibilityResourceDto
{
    /// <summary>
    /// Holds FHIR resource objects directly. All three are null until assigned.
    /// </summary>
    public Hl7.Fhir.Model.Patient PatientResource { get; set; }
    public Hl7.Fhir.Model.Organization ProviderResource { get; set; }
    public Hl7.Fhir.Model.Organization PayerResource { get; set; }
}
