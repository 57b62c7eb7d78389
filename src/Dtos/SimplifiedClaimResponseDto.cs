/*
 * A flat copy of a claim response in which every member is nullable. It holds the ids, use, type,
 * status, the created time as text and the outcome, along with the request reference, the provider
 * identifier, per-item adjudications and money totals. It also has room for coverage, patient and
 * insurer names, a code, display and expression, and free text. Any part left unfilled stays null.
 */
namespace FHIRPackage.Dtos;

public class SimplifiedClaimResponseDto
{
    public string? Id { get; set; }
    public string? ClaimResponseId { get; set; }
    public string? Use { get; set; }
    public string? Type { get; set; }
    public string? Status { get; set; }
    public string? Created { get; set; }
    public SimplifiedRequestDto? Request { get; set; }
    public string? Outcome { get; set; }
    public SimplifiedIdentifierDto? Provider { get; set; }
    public List<SimplifiedClaimResponseItemDto>? Items { get; set; }
    public decimal? TotalAmount { get; set; }
    public decimal? ProviderPayable { get; set; }
    public string? Code { get; set; }
    public string? Display { get; set; }
    public string? Expression { get; set; }
    public string? CoverageId { get; set; }
    public string? PatientName { get; set; }
    public string? InsurerName { get; set; }
    public string? AdditionalInfo { get; set; }
    public string? Message { get; set; }
}
