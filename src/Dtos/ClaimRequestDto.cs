/*
 * Carries the input for submitting a claim: target insurer, practitioner and encounter details,
 * optional uploaded documents, and claim type, subtype and priority.
 */
using FHIRPackage.Enums;
using Hl7.Fhir.Model;
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace FHIRPackage.Dtos;

public class ClaimRequestDto
{
    /// <summary>
    /// Has no default, so a request must supply it to pass [Required].
    /// </summary>
    [Required]
    public string claimResponseId { get; set; }

    [Required]
    public Insurer Insurer { get; set; }

    /// <summary>
    /// The practitioner and encounter strings start with filled defaults, so [Required] only fails
    /// on them if a caller sets one to null or empty.
    /// </summary>
    [Required]
    public string PractitionarLicense { get; set; } = "PRV-21391023";
    [Required]
    public string Practitionerfamily { get; set; } = "SAMIR NASSER HADDAD";
    [Required]
    public string Practitionerarabicfamily { get; set; } = "سمير ناصر حداد";

    [Required]
    public string PractitionerfirstName { get; set; } = "SAMIR";
    public string? PractitionermiddleName { get; set; } = "NASSER";
    [Required]
    public AdministrativeGender PractitionerGender { get; set; } = AdministrativeGender.Male;

    [Required]
    public string EncounterClassCode { get; set; } = "AMB";
    [Required]
    public string EncounterClassDisplay { get; set; } = "ambulatory";

    /// <summary>
    /// Uploaded files, bound from a multipart form in ASP.NET Core; each stays null when not sent.
    /// </summary>
    public IFormFile? ConsentFile { get; set; } = null;

    public IFormFile? InformationCorrectionFile { get; set; } = null;

    public IFormFile? MissingInformation { get; set; } = null;

    public IFormFile? MissingAttachment { get; set; } = null;

    public IFormFile? PatientAcknowledgementForm { get; set; } = null;


    public ClaimType ClaimType { get; set; } = ClaimType.Professional;
    public ClaimSubType ClaimSubType { get; set; } = ClaimSubType.op;
    public ClaimPriority ClaimPriority { get; set; } = ClaimPriority.Normal;

}
