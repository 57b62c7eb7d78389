namespace FHIRPackage.Dtos
{
    /// <summary>
    /// One benefit line of an eligibility response, collected in SimplifiedResponseDto.Benefits.
    /// AllowedValue is a bare decimal, so read it together with Currency.
    /// </summary>
    public class BenefitDto
    {
        /// <summary>
        /// Gets or sets the type of benefit.
        /// </summary>
        public string BenefitType { get; set; }

        /// <summary>
        /// Gets or sets the allowed value.
        /// </summary>
        public decimal AllowedValue { get; set; }

        /// <summary>
        /// Gets or sets the currency.
        /// </summary>
        public string Currency { get; set; }

        /// <summary>
        /// Gets or sets the category number.
        /// </summary>
        public string CategoryNumber { get; set; }

        /// <summary>
        /// Gets or sets the category name.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Gets or sets the category description.
        /// </summary>
        public string CategoryDescription { get; set; }
    }
} // namespace FHIRPackage.Dtos
