namespace FHIRPackage.Enums;

/// <summary>
/// Three provider names; the first declared is zero and the default.
/// </summary>
public enum Provider
{
    GoldenMedicalCenter,
    SyvelorHospital,
    EliteHospital
}
