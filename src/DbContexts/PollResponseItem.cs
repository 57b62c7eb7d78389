/*
 * One adjudicated amount for a claim item, matched by ItemSequence.
 */
namespace FHIRPackage.DbContexts;

public class PollResponseItem
{
    public int Id { get; set; }
    public int ItemSequence { get; set; }
    public decimal AdjudicationAmount { get; set; }
    public string? ItemExtensionCode { get; set; }
}
