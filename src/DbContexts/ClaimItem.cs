/*
 * An Entity Framework row for one claim line. The same service is kept under three code, system
 * and display sets, with a quantity, a service date and five money values. AuthIdBuilder is plain
 * text with no navigation property, so rows are grouped by authorization only by matching that
 * string.
 */
namespace FHIRPackage.DbContexts;

public class ClaimItem
{
    public int Id { get; set; }
    public string? AuthIdBuilder { get; set; }
    public int Sequence { get; set; }
    /// <summary>
    /// Care team sequence numbers for this line; the list starts empty and may hold null entries.
    /// </summary>
    public List<int?> CareTeamSequence { get; set; } = [];
    public string? OslSystem { get; set; }
    public string? OslCode { get; set; }
    public string? OslDisplay { get; set; }
    public string? InternalCodeSystem { get; set; }
    public string? InternalCode { get; set; }
    public string? InternalDisplay { get; set; }
    public string? PayerCodeSystem { get; set; }
    public string? PayerCode { get; set; }
    public string? PayerDisplay { get; set; }
    /// <summary>
    /// Not nullable, so an unset date is saved as DateTime.MinValue rather than null.
    /// </summary>
    public DateTime ServicedDate { get; set; }
    public int? QuantityValue { get; set; }
    public string? QuantitySystem { get; set; }
    public string? QuantityCode { get; set; }
    public string? QuantityUnit { get; set; }
    public int Factor { get; set; }
    public bool PackageValue { get; set; }
    public decimal UnitPriceValue { get; set; }
    public decimal NetValue { get; set; }
    public decimal TaxValue { get; set; }
    public decimal PatientShareValue { get; set; }
    public decimal PayerShareValue { get; set; }
}
