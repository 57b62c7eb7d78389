namespace FHIRPackage.DbContexts;

public class DhamaniSetting
{
    public int Id { get; set; }
    public bool IsActive { get; set; }
    public bool IsSandbox { get; set; }
    public string? FhirServer { get; set; }
    public string? ApiAddress { get; set; }
    public string? ClientCertSubjectCN { get; set; }
    public string? AccessKey { get; set; }

    /// <summary>
    /// The insurer $process-message endpoint; when empty it is built from the insurer licence.
    /// </summary>
    public string? InsurerEndpoint { get; set; }
}
