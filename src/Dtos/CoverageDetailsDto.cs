/*
 * Describes a coverage to be built for a patient, insurer and provider, with defaults for status,
 * type, relationship, period, class and identifier. TypeCode and TypeDisplay are kept in step
 * through SetCoverageType.
 */
using FHIRPackage.Enums;
using Hl7.Fhir.Model;

namespace FHIRPackage.Dtos
{
    /// <summary>
    /// Represents the details of a coverage.
    /// </summary>
    public class CoverageDetailsDto
    {
        public string PatientId { get; set; }
        public string InsurerId { get; set; }
        public string ProviderLicense { get; set; }
        public FinancialResourceStatusCodes Status { get; set; } = FinancialResourceStatusCodes.Active;
        public CoverageType TypeCode { get; set; } = CoverageType.EHCPOL;
        public string RelationshipCode { get; set; } = "self";
        public string RelationshipDisplay { get; set; } = "Self";
        /// <summary>
        /// The period defaults to one fixed calendar year, not one derived from the current date.
        /// </summary>
        public DateTime PeriodStart { get; set; } = new DateTime(2023, 1, 1);
        public DateTime PeriodEnd { get; set; } = new DateTime(2023, 12, 31);
        public string ClassCode { get; set; } = "plan"; // Example: "plan"
        public string ClassValue { get; set; } = "656663"; // Example: "656663"
        public string ClassDisplay { get; set; } = "plan"; // Example: "plan"

        public string IdentifierValue { get; set; } = "1";
        public string IdentifierUse { get; set; } = "official";
        public string IdentifierTypeCode { get; set; } = "MR";
        public string IdentifierTypeDisplay { get; set; } = "Medical Record Number";

        /// <summary>
        /// Has no default, so it stays null until SetCoverageType runs, even though TypeCode
        /// already starts at EHCPOL.
        /// </summary>
        public string TypeDisplay { get; set; }

        /// <summary>
        /// Sets TypeCode and its display text together; for example PUBLICPOL gives TypeCode
        /// PUBLICPOL and TypeDisplay "Public healthcare".
        /// </summary>
        public void SetCoverageType(CoverageType coverageType)
        {
            switch (coverageType)
            {
                case CoverageType.EHCPOL:
                    TypeCode = CoverageType.EHCPOL;
                    TypeDisplay = "Extended healthcare";
                    break;
                case CoverageType.PUBLICPOL:
                    TypeCode = CoverageType.PUBLICPOL;
                    TypeDisplay = "Public healthcare";
                    break;
                // Any other value, including an integer cast to the enum, throws instead of
                // leaving the pair half set.
                default:
                    throw new ArgumentOutOfRangeException(nameof(coverageType), "Unknown coverage type");
            }
        }
    }
}
