using FHIRPackage.Enums;
using FHIRPackage.DbContexts;

namespace FHIRPackage.Extensions
{
    /// <summary>
    /// Provides extension methods for the Provider enum.
    /// </summary>
    public static class ProviderExtensions
    {
        /// <summary>
        /// Gets the license number associated with a provider.
        /// </summary>
        /// <param name="provider">The provider.</param>
        /// <returns>The license number of the provider.</returns>
        public static string GetLicenseNumber(this Provider provider, DhamaniSetting dhamaniSetting)
        {
            // A missing setting raises ArgumentException and names the provider.
            if (dhamaniSetting == null)
            {
                throw new ArgumentException($"Dhamani setting not found for provider {provider}");
            }  

            var isSandbox = dhamaniSetting.IsSandbox;

            // Only the first provider has the same number in both environments; the other two
            // differ, so the sandbox flag must be right.
            if (isSandbox)
            {
                return provider switch
                {
                    Provider.GoldenMedicalCenter => "PRV-PROV0002",
                    Provider.SyvelorHospital => "PRV-939099",
                    Provider.EliteHospital => "PRV-159099",
                    _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null)
                };
            }
            else
            {
                return provider switch
                {
                    Provider.GoldenMedicalCenter => "PRV-PROV0002",
                    Provider.SyvelorHospital => "PRV-3224",
                    Provider.EliteHospital => "PRV-4103",
                    _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null)
                };
            }
        }

        /// <summary>
        /// Gets the name of the provider enum value.
        /// </summary>
        /// <param name="provider">The provider.</param>
        /// <returns>The name of the enum value.</returns>
        public static string GetName(this Provider provider)
        {
            // Returns null for a value that is not a defined member of Provider.
            return Enum.GetName(typeof(Provider), provider);
        }
    }
}
