/*
 * Reads claim data stored against an auth id and turns it into DTOs for callers. Claim items are
 * projected field by field inside the database query. Poll response items are copied from the
 * first matching poll response, each tagged with that response's ClaimResponseId, and wrapped in a
 * BundleResponseDto that reports whether a record was found.
 */
using FHIRPackage.DbContexts;
using FHIRPackage.Dtos;
using FHIRPackage.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FHIRPackage.Services
{
    public class ClaimItemService : IClaimItemService
    {
        private readonly FHIRDbContext _context;

        public ClaimItemService(FHIRDbContext context)
        {
            _context = context;
        }

        public async Task<IEnumerable<ClaimItemDto>> GetClaimItemsByAuthId(string authIdBuilder)
        {
            // The projection runs inside the query, so only the listed columns are read. A match
            // requires exact equality on AuthIdBuilder, and an auth id with no rows yields an
            // empty list, not null.
            var claimItems = await _context.ClaimItems
                .Where(c => c.AuthIdBuilder == authIdBuilder)
                .Select(c => new ClaimItemDto
                {
                    Id = c.Id,
                    AuthIdBuilder = c.AuthIdBuilder,
                    Sequence = c.Sequence,
                    OslSystem = c.OslSystem,
                    OslCode = c.OslCode,
                    OslDisplay = c.OslDisplay,
                    InternalCodeSystem = c.InternalCodeSystem,
                    InternalCode = c.InternalCode,
                    InternalDisplay = c.InternalDisplay,
                    PayerCodeSystem = c.PayerCodeSystem,
                    PayerCode = c.PayerCode,
                    PayerDisplay = c.PayerDisplay,
                    ServicedDate = c.ServicedDate,
                    QuantityValue = c.QuantityValue,
                    QuantitySystem = c.QuantitySystem,
                    QuantityCode = c.QuantityCode,
                    QuantityUnit = c.QuantityUnit,
                    UnitPriceValue = c.UnitPriceValue,
                    NetValue = c.NetValue,
                    PackageValue = c.PackageValue,
                    TaxValue = c.TaxValue,
                    PatientShareValue = c.PatientShareValue,
                    PayerShareValue = c.PayerShareValue,
                    CareTeamSequence = c.CareTeamSequence,
                    Factor = c.Factor
                })
                .ToListAsync();

            return claimItems;
        }
        public async Task<BundleResponseDto> GetPollResponseItems(string authIdBuilder)
        {
            // Fetch the PollResponse with its items
            var pollResponse = await _context.PollResponses
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.AuthIdBuilder == authIdBuilder);


            // This list is filled only after the early return below is ruled out.
            var pollItems = new List<PollResponseItemDto>();
            // Check if the record is found
            if (pollResponse == null || pollResponse.Items == null)
            {
                // Return a no-data response
                var noDataResponse = new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = "No poll response items found for the provided AuthIdBuilder.",
                    SimplifiedResponse = new List<BundleResponseDto>()
                };

                // This failure path covers only a missing record or a null Items collection; a
                // record with zero items goes on and returns IsSuccess true with an empty list.
                return noDataResponse;
            }

            // Iterate through the items and add them to the DTO
            foreach (var item in pollResponse.Items)
            {
                // Each item takes its ClaimResponseId from the parent poll response, so every item
                // in the result carries the same value.
                var pollItem = new PollResponseItemDto
                {
                    Sequence = item.ItemSequence,
                    AdjudicationAmount = item.AdjudicationAmount,
                    ItemExtensionCode = item.ItemExtensionCode,
                    ClaimResponseId = pollResponse.ClaimResponseId
                };

                pollItems.Add(pollItem);
            }

            // Return the DTO
            var bundleResponse = new BundleResponseDto
            {
                IsSuccess = true,
                SimplifiedResponse = pollItems
            };


            // SimplifiedResponse holds the list itself here, while the no-data branch puts an
            // empty list of BundleResponseDto there.
            return bundleResponse;
        }
    }
}
