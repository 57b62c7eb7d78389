using FHIRPackage.Enums;
using FHIRPackage.DbContexts;

namespace FHIRPackage.Extensions;

/// <summary>
/// Provides extension methods for the Payer enum.
/// </summary>
public static class PayerExtensions
{
    /// <summary>
    /// Gets the license number associated with a payer.
    /// </summary>
    /// <param name="payer">The payer enum value.</param>
    /// <param name="dhamaniSetting">The Dhamani setting.</param>
    /// <returns>The license number of the payer.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the payer value is not recognized.</exception>
    /// <exception cref="ArgumentException">Thrown when the Dhamani setting is not found.</exception>
    public static string GetLicenseNumber(this Payer payer, DhamaniSetting dhamaniSetting)
    {
        // A missing setting raises ArgumentException, not ArgumentNullException, and the message
        // names the payer.
        if (dhamaniSetting == null)
        {
            throw new ArgumentException($"Dhamani setting not found for insurer {payer}");
        }

        // The sandbox flag picks which table is used. Both tables must list every payer that can
        // reach this method in that environment.
        var isSandbox = dhamaniSetting.IsSandbox;
        if (isSandbox)
        {
            // Several members share one number here, so a license number cannot be turned back
            // into a single payer.
            return payer switch
            {
                Payer.AlMadina => "NI/34",
                Payer.Orient => "FI/34",
                Payer.Dhofar => "NI/21",
                Payer.Cigna => "FI/33",
                Payer.Americanlife => "FI/15",
                Payer.OmanUnited => "NI/20",
                Payer.Vision => "NI/35",
                Payer.OmanInsurance => "FI/32",
                Payer.Sukoon => "FI/32",
                Payer.ShahlaaInsuranceCompany => "INS90000004",
                Payer.AmanPayerCompany => "INS9900001",
                Payer.NewIndiaAssurance => "FI/9",
                Payer.ArabiaFalconInsurance => "NI/33",
                Payer.SukoonInsurance => "FI/32",
                Payer.MuscatInsurance => "NI/38",
                Payer.TakafulOmanInsurance => "LICNS-2023157",
                Payer.OrientInsurance => "FI/34",
                Payer.DhofarInsurance => "NI/21",
                Payer.AlMadinaInsurance => "NI/34",
                Payer.OmanUnitedInsurance => "NI/20",
                _ => throw new ArgumentOutOfRangeException(nameof(payer), payer, null)
            };
        }
        else
        {
            return payer switch
            {
                Payer.AlMadina => "NI/34",
                Payer.Orient => "FI/34",
                Payer.Dhofar => "NI/21",
                Payer.Cigna => "FI/33",
                Payer.Americanlife => "FI/15",
                Payer.OmanUnited => "NI/20",
                Payer.Vision => "NI/35",
                Payer.OmanInsurance => "FI/32",
                Payer.Sukoon => "FI/32",
                Payer.NewIndiaAssurance => "FI/9",
                Payer.ArabiaFalconInsurance => "NI/33",
                Payer.SukoonInsurance => "FI/32",
                Payer.MuscatInsurance => "NI/38",
                Payer.TakafulOmanInsurance => "NI/37",
                Payer.OrientInsurance => "FI/34",
                Payer.DhofarInsurance => "NI/21",
                Payer.AlMadinaInsurance => "NI/34",
                Payer.OmanUnitedInsurance => "NI/20",
                _ => throw new ArgumentOutOfRangeException(nameof(payer), payer, null)
            };
        }
    }

    /// <summary>
    /// Gets the name of the payer enum value.
    /// </summary>
    /// <param name="payer">The payer enum value.</param>
    /// <returns>The name of the enum value.</returns>
    public static string GetName(this Payer payer)
    {
            // Enum.GetName returns null for a value that is not a defined member.
            return Enum.GetName(typeof(Payer), payer);
    }
}
