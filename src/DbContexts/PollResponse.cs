/*
 * Flattens one polled answer into a row. The raw JSON stays in PollResponseJson, and task, claim
 * response, claim and coverage fields sit beside it as text. Only the two amounts are typed as
 * decimal. Items holds the amount for each item.
 */
namespace FHIRPackage.DbContexts;

public class PollResponse
{
    public int Id { get; set; }
    public string? AuthIdBuilder { get; set; }
    public string? PollResponseJson { get; set; }
    public string? ResourceType { get; set; }
    public string? BundleId { get; set; }
    public string? ResponseCode { get; set; }
    public string? TaskStatus { get; set; }
    public string? TaskIntent { get; set; }
    public string? TaskPriority { get; set; }
    public string? TaskCode { get; set; }
    /// <summary>
    /// Times such as TaskAuthoredOn are strings, so database ordering or comparison works on their
    /// text, not on time values.
    /// </summary>
    public string? TaskAuthoredOn { get; set; }
    public string? TaskLastModified { get; set; }
    public string? TaskOwner { get; set; }
    public string? TaskRequester { get; set; }
    public string? PeriodStart { get; set; }
    public string? PeriodEnd { get; set; }
    public string? TaskCount { get; set; }
    public string? ClaimResponseId { get; set; }
    public string? ClaimResponseStatus { get; set; }
    public string? ClaimResponseOutcome { get; set; }
    public string? ClaimType { get; set; }
    public string? ClaimSubType { get; set; }
    public string? ClaimUse { get; set; }
    public string? ClaimPatientReference { get; set; }
    public string? ClaimInsurerReference { get; set; }
    public string? ClaimRequestorReference { get; set; }
    public string? ClaimCreated { get; set; }
    public string? ClaimOutcome { get; set; }
    public string? AdjudicationOutcome { get; set; }
    public decimal BenefitAmount { get; set; }
    public decimal CopayAmount { get; set; }
    public string? ClaimCoverageReference { get; set; }
    public string? ClaimSubscriberId { get; set; }
    public string? CoverageStatus { get; set; }
    public string? CoverageType { get; set; }
    public string? CoveragePeriodStart { get; set; }
    public string? CoveragePeriodEnd { get; set; }
    public string? CoverageRelationship { get; set; }
    public string? CoverageClass { get; set; }
    public string? RejectionReason { get; set; }
    /// <summary>
    /// PollResponseItem has no DbSet of its own. EF Core finds it through this navigation and by
    /// convention gives it a shadow foreign key to PollResponse. The list starts empty rather than
    /// null.
    /// </summary>
    public List<PollResponseItem> Items { get; set; } = [];
}
