namespace FHIRPackage.Enums;

/// <summary>
/// One member, principal, lowercase so ToString gives it as written.
/// </summary>
public enum DiagnosisType
{
    principal
}
