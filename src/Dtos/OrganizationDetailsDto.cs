using FHIRPackage.DbContexts;
using FHIRPackage.Enums;
using FHIRPackage.Extensions;

namespace FHIRPackage.Dtos
{
    /// <summary>
    /// Represents the details of an organization.
    /// </summary>
    public class OrganizationDetailsDto
    {
        /// <summary>
        /// Gets or sets the license of the organization.
        /// </summary>
        public string License { get; set; }

        /// <summary>
        /// Gets or sets the name of the organization.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public OrganizationDetailsDto()
        {
        }

        /// <summary>
        /// Constructor with license and name parameters.
        /// </summary>
        /// <param name="license">The license of the organization.</param>
        /// <param name="name">The name of the organization.</param>
        public OrganizationDetailsDto(string license, string name)
        {
            // The parameterless constructor leaves both License and Name null.
            License = license;
            Name = name;
        }

        /// <summary>
        /// Constructor with insurer parameter.
        /// </summary>
        /// <param name="insurer">The insurer.</param>
        public OrganizationDetailsDto(Insurer insurer, DhamaniSetting dhamaniSetting) : this(insurer.GetLicenseNumber(dhamaniSetting), insurer.GetName())
        {
        }

        /// <summary>
        /// Constructor with provider parameter.
        /// </summary>
        /// <param name="provider">The provider.</param>
        public OrganizationDetailsDto(Provider provider, DhamaniSetting dhamaniSetting) : this(provider.GetLicenseNumber(dhamaniSetting), provider.GetName())
        {
        }

        /// <summary>
        /// Constructor with payer parameter.
        /// </summary>
        /// <param name="payer">The payer.</param>
        public OrganizationDetailsDto(Payer payer, DhamaniSetting dhamaniSetting) : this(payer.GetLicenseNumber(dhamaniSetting), payer.GetName())
        {
        }

        /// <summary>
        /// Constructor with organization type parameter.
        /// </summary>
        /// <param name="organizationType">The organization type.</param>
        public OrganizationDetailsDto(object organizationType, DhamaniSetting dhamaniSetting)
        {
            // This overload is chosen only when the argument is typed as object. The enum type is
            // then matched at runtime. The licence is fixed at construction, so a later change to
            // the setting needs a new instance.
            switch (organizationType)
            {
                case Insurer insurer:
                    License = insurer.GetLicenseNumber(dhamaniSetting);
                    Name = insurer.GetName();
                    break;
                case Provider provider:
                    License = provider.GetLicenseNumber(dhamaniSetting);
                    Name = provider.GetName();
                    break;
                case Payer payer:
                    License = payer.GetLicenseNumber(dhamaniSetting);
                    Name = payer.GetName();
                    break;
                // Any other type, and null, lands here and throws ArgumentException.
                default:
                    throw new ArgumentException("Unsupported organization type", nameof(organizationType));
            }
        }
    }
}
