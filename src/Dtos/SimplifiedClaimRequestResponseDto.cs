/*
 * Flattened claim response: id, status, outcome, total and parties, plus per-item adjudication
 * results.
 */
namespace FHIRPackage.Dtos;

public class SimplifiedClaimRequestResponseDto
{
    public ClaimResponseDto? ClaimResponse { get; set; }
    
    
    public class ClaimResponseDto
    {
        public string? ClaimResponseId { get; set; }
        public string? Status { get; set; }
        public string? Outcome { get; set; }
        public decimal TotalAmount { get; set; }
        public string? Payor { get; set; }
        public string? Patient { get; set; }
        public List<ClaimItemDto>? ClaimItems { get; set; }
    }
    
    
    /// <summary>
    /// This nested ClaimItemDto hides FHIRPackage.Dtos.ClaimItemDto inside the outer class, so
    /// ClaimResponseDto.ClaimItems uses this type; its nullable amounts tell a missing value from
    /// zero.
    /// </summary>
    public class ClaimItemDto
    {
        public int ItemSequence { get; set; }
        
        public string? AdjudicationOutcome { get; set; }
        public decimal? ApprovedAmount { get; set; }
        public decimal? CopayAmount { get; set; }
        public decimal? EligibleAmount { get; set; }
        public int? ApprovedQuantity { get; set; }
        

    }
}
