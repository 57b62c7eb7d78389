/*
 * Holds one insurance entry of a claim: sequence, focal flag, coverage reference and
 * preauthorization references.
 */
namespace FHIRPackage.Dtos
{
    public class InsuranceDto
    {
        public int Sequence { get; set; }
        public bool Focal { get; set; }
        public string CoverageReference { get; set; }
        public List<string> PreAuthRef { get; set; }
    }
} // namespace FHIRPackage.Dtos
