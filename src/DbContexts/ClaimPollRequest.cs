/*
 * Stores raw JSON text against a claim response id string.
 */
namespace FHIRPackage.DbContexts;

public class ClaimPollRequest
{
    public int Id { get; set; }
    public string? claimResponseId { get; set; }
    public string? JsonResponse { get; set; }
}
