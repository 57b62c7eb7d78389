/*
 * Holds one care-team entry: a sequence, a provider reference, and role and qualification as
 * system-plus-code pairs.
 */
namespace FHIRPackage.Dtos
{
    public class CareTeamDto
    {
        public int Sequence { get; set; }
        public string ProviderReference { get; set; }
        public string RoleSystem { get; set; }
        public string RoleCode { get; set; }
        public string QualificationSystem { get; set; }
        public string QualificationCode { get; set; }
    }
} // namespace FHIRPackage.Dtos
