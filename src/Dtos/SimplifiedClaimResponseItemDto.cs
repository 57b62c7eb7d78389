/*
 * A response item: its sequence as text and its adjudications.
 */
namespace FHIRPackage.Dtos;

public class SimplifiedClaimResponseItemDto
{
    public string? ItemSequence { get; set; }
    public List<SimplifiedAdjudicationDto>? Adjudication { get; set; }
}
