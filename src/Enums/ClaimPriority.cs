namespace FHIRPackage.Enums;

/// <summary>
/// Single member Normal, with value zero, which is also the default.
/// </summary>
public enum ClaimPriority
{
    Normal
}
