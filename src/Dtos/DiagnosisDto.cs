/*
 * One diagnosis of a claim: a sequence, a condition code and a type code, each as system plus
 * code, with optional displays.
 */
namespace FHIRPackage.Dtos;

public class DiagnosisDto
{
    public int Sequence { get; set; }
    public string System { get; set; }
    public string Code { get; set; }
    public string? Display { get; set; }
    public string TypeSystem { get; set; }
    public string TypeCode { get; set; }
    public string? TypeDisplay { get; set; }
    public string? OnAdmissionCode { get; set; }
}
