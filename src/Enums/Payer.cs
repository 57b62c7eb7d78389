namespace FHIRPackage.Enums;

/// <summary>
/// Twenty payer names. Several appear in both a short and a long form, as distinct members with
/// different underlying values.
/// </summary>
public enum Payer
{
    AlMadina,
    Orient,
    Dhofar,
    Cigna,
    Americanlife,
    OmanUnited,
    Vision,
    OmanInsurance,
    Sukoon,
    ShahlaaInsuranceCompany,
    AmanPayerCompany,
    NewIndiaAssurance,
    ArabiaFalconInsurance,
    SukoonInsurance,
    MuscatInsurance,
    TakafulOmanInsurance,
    OrientInsurance,
    DhofarInsurance,
    AlMadinaInsurance,
    OmanUnitedInsurance
}
