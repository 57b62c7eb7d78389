namespace FHIRPackage.Enums;

/// <summary>
/// Twelve request kinds: validation, validation with benefits, and discovery, for each of four
/// identity documents.
/// </summary>
public enum EligibilityRequestType
{
    CivilIdValidations,
    CivilIdBenefitsAndValidations,
    CivilIdDiscovery,
    MRValidation,
    MRValidationAndBenefits,
    MRDiscovery,
    BirthCertificateValidation,
    BirthCertificateValidationAndBenefits,
    BirthCertificateDiscovery,
    PassportValidation,
    PassportValidationAndBenefits,
    PassportDiscovery
}
