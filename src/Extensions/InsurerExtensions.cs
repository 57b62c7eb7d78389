/*
 * Looks up the license code for an insurer, with separate tables for sandbox and production
 * settings, and gives the insurer's enum member name.
 */
using FHIRPackage.DbContexts;
using FHIRPackage.Enums;

namespace FHIRPackage.Extensions;

public static class InsurerExtensions
{
    public static string GetLicenseNumber(this Insurer insurer, DhamaniSetting dhamaniSetting)
    {
        // A null setting is rejected up front with ArgumentException, because IsSandbox is read
        // next.
        if (dhamaniSetting == null)
        {
            throw new ArgumentException($"Dhamani setting not found for insurer {insurer}");
        }
        var isSandbox = dhamaniSetting.IsSandbox;
        if (isSandbox)
        {
            // Sandbox table. Every insurer listed here has a code, Daman included.
            return insurer switch
            {
                Insurer.OQIC => "LICNS-00007",
                Insurer.AXA => "LICNS-00001",
                Insurer.Mednet => "LICNS-00014",
                Insurer.Metlife => "LICNS-202314",
                Insurer.NewIndia => "LICNS-202315",
                Insurer.Daman => "LICNS-2023156",
                Insurer.Nextcare => "LICNS-00013",
                Insurer.VIPUL => "LICNS-202329",
                Insurer.LIVA => "NI/23",
                _ => throw new ArgumentOutOfRangeException(nameof(insurer), insurer, null)
            };
        }
        else
        {
            // Production table. Daman has no arm here, so in production it reaches the default arm
            // and throws ArgumentOutOfRangeException. LIVA maps to "NI/23" in both tables.
            return insurer switch
            {
                Insurer.OQIC => "NI/32",
                Insurer.AXA => "FI/6",
                Insurer.Mednet => "TPA/004",
                Insurer.Metlife => "FI/15",
                Insurer.NewIndia => "FI/9",
                Insurer.Nextcare => "TPA/002",
                Insurer.VIPUL => "TPA/003",
                Insurer.LIVA =>"NI/23",
                _ => throw new ArgumentOutOfRangeException(nameof(insurer), insurer, null)
            };
        }
    }


    public static string GetName(this Insurer insurer)
    {
        // Returns the declared member name, for example "AXA" for Insurer.AXA.
        return Enum.GetName(typeof(Insurer), insurer)!;
    }
}
