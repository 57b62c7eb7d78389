/*
 * Turns a ClaimSubType into either its short code or its readable label.
 */
using FHIRPackage.Enums;

namespace FHIRPackage.Extensions;

public static class ClaimSubTypeExtensions
{
    /// <summary>
    /// Only op, ip and emr are accepted. Any other value, such as one cast from an int, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string ToCode(this ClaimSubType subType)
    {
        return subType switch
        {
            ClaimSubType.op => "op",
            ClaimSubType.ip => "ip",
            ClaimSubType.emr => "emr",
            _ => throw new ArgumentOutOfRangeException(nameof(subType), subType, null)
        };
    }

    /// <summary>
    /// Uses the same three cases as ToCode, so a new ClaimSubType member needs an arm in both
    /// switches.
    /// </summary>
    public static string ToDisplay(this ClaimSubType subType)
    {
        return subType switch
        {
            ClaimSubType.op => "OutPatient",
            ClaimSubType.ip => "InPatient",
            ClaimSubType.emr => "Emergency",
            _ => throw new ArgumentOutOfRangeException(nameof(subType), subType, null)
        };
    }
}
