namespace FHIRPackage.Enums;

/// <summary>
/// Single clinic prefix member, SFH, which is also the default value.
/// </summary>
public enum ClinicPreFix
{
    SFH
}
