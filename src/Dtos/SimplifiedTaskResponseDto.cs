/*
 * A simplified pre-authorization answer with its parties, claim items and task, authorization and
 * encounter ids; Program reads TaskId and PreAuthResponse from it.
 */
namespace FHIRPackage.Dtos;

public class SimplifiedTaskResponseDto
{
    public EligibilityRequestPartiesDto? CoverageEligibilityRequest { get; set; }
    public ClaimItemsDto? ClaimItems { get; set; }
    public string? CreatedTaskId { get; set; }
    public string? TaskId { get; set; }
    public string? PreAuthResponse { get; set; }
    public string? EncounterId { get; set; }
}
