/*
 * Declares no members; its only named-free value is default, zero.
 */
namespace FHIRPackage.Enums;

public enum ClaimItemType
{
}
