/*
 * Sixteen supporting-information categories in camel case, so ToString yields each exactly as
 * written.
 */
namespace FHIRPackage.Enums;

public enum ClaimInformationCategory
{
    icuHours,
    employmentImpacted,
    vitalSignSystolic,
    missingTooth,
    attachment,
    daysSupply,
    info,
    vitalSignDiastolic,
    reasonForVisit,
    chiefComplaint,
    labTest,
    ventilationHours,
    vitalSignHeight,
    onset,
    vitalSignWeight,
    hospitalized
}
