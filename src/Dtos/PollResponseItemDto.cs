/*
 * Holds one polled response line: its sequence, an item extension code, an adjudication amount and
 * the claim response id.
 */
namespace FHIRPackage.Dtos
{
    public class PollResponseItemDto
    {
        public int Sequence { get; set; }
        public string ItemExtensionCode { get; set; }
        public decimal AdjudicationAmount { get; set; }
        public string ClaimResponseId { get; set; }
    }
} // namespace FHIRPackage.Dtos
