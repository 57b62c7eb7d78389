/*
 * One supporting-information entry of a claim: a sequence and a required category. Its value
 * fields take a code, a FHIR Quantity, a FHIR Attachment or a string, and an optional reason code
 * can be added.
 */
using Hl7.Fhir.Model;

namespace FHIRPackage.Dtos;

public class SupportingInfoDto
{
    public int Sequence { get; set; }
    public string CategorySystem { get; set; }
    public string CategoryCode { get; set; }
    public string? ValueSystem { get; set; }
    public string? ValueCode { get; set; }
    public string? ValueDisplay { get; set; }
    public Quantity? ValueQuantity { get; set; }
    public Attachment? ValueAttachment { get; set; }
    public string? ValueString { get; set; }
    public string? ReasonSystem { get; set; }
    public string? ReasonCode { get; set; }
    public string? ReasonDisplay { get; set; }
}
