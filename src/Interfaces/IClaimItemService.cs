/*
 * Reads stored claim items and poll response items by their authIdBuilder string.
 */
using FHIRPackage.Dtos;

namespace FHIRPackage.Interfaces;
public interface IClaimItemService
{
    Task<IEnumerable<ClaimItemDto>> GetClaimItemsByAuthId(string authIdBuilder);
    Task<BundleResponseDto> GetPollResponseItems(string authIdBuilder);
}
