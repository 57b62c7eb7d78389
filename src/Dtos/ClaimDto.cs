/*
 * Groups a claim's supporting-info and diagnosis lists, both starting empty rather than null.
 */
namespace FHIRPackage.Dtos
{
    public class ClaimDto
    {
        public List<SupportingInfoDto> SupportingInfos { get; set; } = [];

        public List<DiagnosisDto> DiagnosisList { get; set; } = [];
    }
}
