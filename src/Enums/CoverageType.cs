namespace FHIRPackage.Enums;

/// <summary>
/// Two coverage type codes; EHCPOL is zero and the default.
/// </summary>
public enum CoverageType
{
    EHCPOL,
    PUBLICPOL
}
