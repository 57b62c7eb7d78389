/*
 * Maps each ClaimInformationCategory value to the code string sent for it, which is mostly a
 * hyphenated lower-case form of the member name.
 */
using FHIRPackage.Enums;

namespace FHIRPackage.Extensions;

public static class ClaimInformationCategoryHelper
{
    public static string ToFriendlyString(this ClaimInformationCategory category)
    {
        // The strings are not one uniform rewrite of the names: employmentImpacted keeps its camel
        // case and missingTooth becomes "missingtooth" with no hyphen. Any value not listed falls
        // back to Enum.ToString, which gives the member name, or the number's digits for an
        // undefined value.
        return category switch
        {
            ClaimInformationCategory.icuHours => "icu-hours",
            ClaimInformationCategory.employmentImpacted => "employmentImpacted",
            ClaimInformationCategory.vitalSignSystolic => "vital-sign-systolic",
            ClaimInformationCategory.missingTooth => "missingtooth",
            ClaimInformationCategory.attachment => "attachment",
            ClaimInformationCategory.daysSupply => "days-supply",
            ClaimInformationCategory.info => "info",
            ClaimInformationCategory.vitalSignDiastolic => "vital-sign-diastolic",
            ClaimInformationCategory.reasonForVisit => "reason-for-visit",
            ClaimInformationCategory.chiefComplaint => "chief-complaint",
            ClaimInformationCategory.labTest => "lab-test",
            ClaimInformationCategory.ventilationHours => "ventilation-hours",
            ClaimInformationCategory.vitalSignHeight => "vital-sign-height",
            ClaimInformationCategory.onset => "onset",
            ClaimInformationCategory.vitalSignWeight => "vital-sign-weight",
            ClaimInformationCategory.hospitalized => "hospitalized",
            _ => category.ToString()
        };
    }
}
