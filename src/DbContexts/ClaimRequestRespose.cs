/*
 * Keeps claim request and response JSON text beside its claimResponseId.
 */
namespace FHIRPackage.DbContexts;

public class ClaimRequestRespose
{
    public int Id { get; set; }
    public string? claimResponseId { get; set; }
    public string? ClaimRequestResponseJson { get; set; }
}
