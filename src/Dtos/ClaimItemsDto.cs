/*
 * Bundles a claim's line items and care-team entries with a dental flag; both lists start empty.
 */
namespace FHIRPackage.Dtos;

public class ClaimItemsDto
{
    public List<ClaimItemDto> AddItems()
    {
        var item = new List<ClaimItemDto>();
        return item;
    }

    public List<ClaimItemDto> Items { get; set; } = [];

    public List<CareTeamDto> CareTeams { get; set; } = [];

    public bool IsDental { get; set; } = false;
}
