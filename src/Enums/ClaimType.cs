namespace FHIRPackage.Enums;

/// <summary>
/// Two claim types; Institutional is zero and therefore the default.
/// </summary>
public enum ClaimType
{
    Institutional,
    Professional
}
