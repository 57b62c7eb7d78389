/*
 * Declares a claim sub-type enumeration with three members.
 */
namespace FHIRPackage.Enums;

public enum ClaimSubType
{
    /// <summary>
    /// Values are implicit, so op is 0, ip is 1 and emr is 2.
    /// </summary>
    op,
    ip,
    emr
}
