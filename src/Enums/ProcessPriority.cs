namespace FHIRPackage.Enums;

/// <summary>
/// One member, stat, lowercase so ToString yields the text as written.
/// </summary>
public enum ProcessPriority
{
    stat
}
