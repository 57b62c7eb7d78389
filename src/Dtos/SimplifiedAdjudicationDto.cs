/*
 * One adjudication of a response item: its category code and amount.
 */
namespace FHIRPackage.Dtos;

public class SimplifiedAdjudicationDto
{
    public string? CategoryCode { get; set; }
    public decimal? AmountValue { get; set; }
}
