/*
 * Describes one claim line item: its codes in three parallel system/code/display sets, pricing and
 * quantity, and fields for the adjudicated result. Defaults let a new item stand with a care-team
 * reference, a quantity and a unit already filled.
 */
using FHIRPackage.Enums;

namespace FHIRPackage.Dtos;

public class ClaimItemDto
{
    public int? Id { get; set; }
    public string? AuthIdBuilder { get; set; }
    public int Sequence { get; set; }
    public bool Teleconsultation { get; set; } = false;
    public ClaimItemType ClaimItemType { get; set; }

    /// <summary>
    /// Defaults to a single reference to care-team sequence 1, so a new item points at the first
    /// care-team entry unless replaced.
    /// </summary>
    public List<int?> CareTeamSequence { get; set; } = [1];

    public string? OslSystem { get; set; }
    public string? OslCode { get; set; }
    public string? OslDisplay { get; set; }
    public string InternalCodeSystem { get; set; }
    public string InternalCode { get; set; }
    public string InternalDisplay { get; set; }
    public string PayerCodeSystem { get; set; }
    public string PayerCode { get; set; }
    public string PayerDisplay { get; set; }
    /// <summary>
    /// Taken from local time when the object is built, so an item created ahead of use carries that
    /// earlier moment.
    /// </summary>
    public DateTime ServicedDate { get; set; } = DateTime.Now;
    public decimal UnitPriceValue { get; set; }
    public decimal NetValue { get; set; }

    private decimal _taxValue;

    /// <summary>
    /// Reads and writes _taxValue with no extra logic; PatientShareValue below works the same way
    /// with its own field.
    /// </summary>
    public decimal TaxValue
    {
        get
        {
            return _taxValue;
        }
        set { _taxValue = value; }
    }

    private decimal _patientShareValue;


    public decimal PatientShareValue
    {
        get
        {

            return _patientShareValue;
        }
        set => _patientShareValue = value;
    }

    /// <summary>
    /// Nullable, so callers can clear the quantity; it starts at 1.
    /// </summary>
    public int? QuantityValue { get; set; } = 1;
    public string QuantitySystem { get; set; } = "http://unitsofmeasure.org";
    public string QuantityCode { get; set; } = "cm";
    public string QuantityUnit { get; set; } = "cm";
    public int Factor { get; set; } = 1;
    public bool PackageValue { get; set; } = false;
    public decimal PayerShareValue { get; set; }
    public decimal BenefitAmount { get; set; }
    public decimal CopayAmount { get; set; }
    public decimal ApprovedQuantity { get; set; }
    public decimal TaxAmount { get; set; }
    public string? AdjudicationOutcome { get; set; }
}
