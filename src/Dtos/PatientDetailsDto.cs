
using Hl7.Fhir.Model;
using System.ComponentModel.DataAnnotations;

namespace FHIRPackage.Dtos;

public class PatientDetailsDto
{
    /// <summary>
    /// Optional, since passport and MR requests identify the patient otherwise. The example passes
    /// "" to get a refused answer.
    /// </summary>
    public string? NationalId { get; set; }
    public string? BirthDateCertificate { get; set; }
    public string? PolicyNumber { get; set; }
    
    public string? PassportNumber { get; set; }
    /// <summary>
    /// Sent together with PassportNumber. Job 2 also clears it to see the answer without it.
    /// </summary>
    public string? CountryCode { get; set; }

    [Required]
    public string FamilyName { get; set; }

    [Required]
    public string GivenName { get; set; }
    public string? MiddleName { get; set; }
    [Required]
    public string Prefix { get; set; } 
    [Required]
    public string Suffix { get; set; }
    [Required]
    public string MobileNumber { get; set; }
    /// <summary>
    /// Kept as a string. The example passes it in yyyy-MM-dd form.
    /// </summary>
    [Required]
    public string BirthDate { get; set; }    
    [Required]
    public AdministrativeGender Gender { get; set; } = AdministrativeGender.Male;

    /// <summary>
    /// Not set by filling in PassportNumber. The passport requests in the example leave this false.
    /// </summary>
    public bool IsPassport { get; set; } = false;
    
    /// <summary>
    /// This is used to tell me what the identity was at the time the object was created/returned
    /// (as opposed to something I may generate using this DTO object AFTER it has been created/returned
    /// </summary>
    public string? Identity { get; set; } = Guid.NewGuid().ToString();
    public string? Identifier { get; set; } 
}
