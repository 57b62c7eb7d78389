/*
 * Exposes six entity sets to Entity Framework Core. The database provider and connection come only
 * from the options passed to the constructor.
 */
using Microsoft.EntityFrameworkCore;

namespace FHIRPackage.DbContexts;

public class FHIRDbContext : DbContext
{
    public FHIRDbContext(DbContextOptions<FHIRDbContext> options) : base(options)
    {
    }

    public DbSet<DhamaniSetting> DhamaniSettings { get; set; }
    public DbSet<ClaimItem> ClaimItems { get; set; }
    public DbSet<PreAuthReponse> PreAuthReponses { get; set; }
    public DbSet<PollResponse> PollResponses { get; set; }
    public DbSet<ClaimRequestRespose> ClaimRequestResposes { get; set; }
    public DbSet<ClaimPollRequest> ClaimPollRequests { get; set; }
}
