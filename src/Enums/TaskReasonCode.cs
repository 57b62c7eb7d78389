namespace FHIRPackage.Enums;

/// <summary>
/// Single member NP, which is zero and so also the default.
/// </summary>
public enum TaskReasonCode
{
    NP
}
