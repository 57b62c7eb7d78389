namespace FHIRPackage.Enums;

/// <summary>
/// Nine insurer names; declaration order sets their underlying values from zero.
/// </summary>
public enum Insurer
{
    OQIC,
    AXA,
    Mednet,
    Metlife,
    NewIndia,
    Daman,
    Nextcare,
    VIPUL,
    LIVA
}
