/*
 * Keeps the state of one pre-authorization exchange as an Entity Framework row. The four FHIR
 * resources live only in JSON text columns. The [NotMapped] properties parse that text on every
 * get and serialize on every set, so changing a returned object changes nothing stored unless it
 * is assigned back. PollRequestDone and ClaimResponseProcessed are plain flags beside the stored
 * texts.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace FHIRPackage.DbContexts;

public class PreAuthReponse
{
    public int Id { get; set; }
    public string? ClaimIdBuilder { get; set; }
    public string? AuthIdBuilder { get; set; }
    public string? ProviderLicense { get; set; }
    public string? InsurerLicense { get; set; }
    public string? CreatedTaskId { get; set; }
    public string? TaskId { get; set; }
    public bool PollRequestDone { get; set; }
    public string? PreAuthResponse { get; set; }
    public string? EncounterId { get; set; }
    public string? coverageEligibilityResponseSystem { get; set; }
    public string? coverageEligibilityResponseValue { get; set; }
    public string? CovarageElegibilityResponse { get; set; }
    public string? CreatedClaimResponseId { get; set; }
    public bool ClaimResponseProcessed { get; set; }
    public string? PollResponse { get; set; }

    // The FHIR objects are stored as their JSON text.
    public string? CoveragePeriodJson { get; set; }
    public string? ClaimResponseJson { get; set; }
    public string? ProviderOrganizationJson { get; set; }
    public string? InsuranceOrganizationJson { get; set; }

    [NotMapped]
    public Period? CoveragePeriod
    {
        get => Parse<Period>(CoveragePeriodJson);
        // Assigning null stores null and clears the JSON column.
        set => CoveragePeriodJson = value?.ToJson();
    }

    [NotMapped]
    public ClaimResponse? ClaimResponse
    {
        get => Parse<ClaimResponse>(ClaimResponseJson);
        set => ClaimResponseJson = value?.ToJson();
    }

    [NotMapped]
    public Organization? ProviderOrganization
    {
        get => Parse<Organization>(ProviderOrganizationJson);
        set => ProviderOrganizationJson = value?.ToJson();
    }

    [NotMapped]
    public Organization? InsuranceOrganization
    {
        get => Parse<Organization>(InsuranceOrganizationJson);
        set => InsuranceOrganizationJson = value?.ToJson();
    }

    /// <summary>
    /// Parses anew on each call with a default FhirJsonParser, so every get returns a fresh object.
    /// Null text gives null, while text that is not valid FHIR JSON for T makes the parser throw.
    /// </summary>
    private static T? Parse<T>(string? json) where T : Base
    {
        return json == null ? null : new FhirJsonParser().Parse<T>(json);
    }
}
