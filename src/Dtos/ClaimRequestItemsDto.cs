/*
 * Wraps a list of claim items, empty rather than null by default.
 */
namespace FHIRPackage.Dtos;

public class ClaimRequestItemsDto
{
    public List<ClaimItemDto> Items { get; set; } = [];
}
