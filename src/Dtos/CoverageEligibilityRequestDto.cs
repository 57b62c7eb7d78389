/*
 * Holds the inputs of a coverage eligibility request: patient, coverage, claim and practitioner
 * data prefilled with defaults, optional uploaded documents, and the chosen provider, insurer and
 * payer. Each organization's detail object is built from the chosen entity together with the
 * active DhamaniSetting row. The constructors and the Update methods read that row from the
 * database every time. If no active row exists, they log an error and throw
 * InvalidOperationException. Two helpers classify FHIR Organization resources as payer or provider
 * by a type coding.
 */
using FHIRPackage.DbContexts;
using FHIRPackage.Enums;
using Hl7.Fhir.Model;
using Microsoft.AspNetCore.Http;
using Serilog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using static FHIRPackage.Dtos.OrganizationDetailsDto;

namespace FHIRPackage.Dtos
{
    public class CoverageEligibilityRequestDto
    {
        /// <summary>
        /// Used only to look up the active DhamaniSetting whenever provider, insurer or payer
        /// details are rebuilt.
        /// </summary>
        private readonly FHIRDbContext _context;
        private readonly ILogger _logger;


        public PatientDetailsDto PatientDetails { get; set; } = new PatientDetailsDto();

        public OrganizationDetailsDto ProviderDetails { get; set; } = new OrganizationDetailsDto();

        [Required]
        public bool IsTPA { get; set; } = false;
        public OrganizationDetailsDto InsurerDetails { get; set; } = new OrganizationDetailsDto();
        public OrganizationDetailsDto PayerDetails { get; set; } = new OrganizationDetailsDto();
        public CoverageDetailsDto CoverageDto { get; set; } = new CoverageDetailsDto();

        /// <summary>
        /// Requests default to stat priority unless the caller sets another value.
        /// </summary>
        public ProcessPriority ProcessPriority { get; set; } = ProcessPriority.stat;

        public CoverageEligibilityRequest.EligibilityRequestPurpose EligibilityRequestPurpose { get; set; } = Hl7.Fhir.Model.CoverageEligibilityRequest.EligibilityRequestPurpose.Benefits;

        public string BusinessArrangement { get; set; } = "BusinessArrangement123";
        [Required]
        public ClinicPreFix ClinicCodePreFix { get; set; } = ClinicPreFix.SFH;

        // benefit properties
        public string BeneficiaryCode { get; set; } = "deductible";
        public string BeneficiaryDisplay { get; set; } = "deductible";

        /// <summary>
        /// The default amount of 15000 goes with the unit held in BeneficiaryUnitAmount, which
        /// defaults to OMR.
        /// </summary>
        public decimal BeneficiaryAmount { get; set; } = 15000;

        public string BeneficiaryUnitAmount { get; set; } = "OMR";
        public  string BeneficiaryExceptionCode { get; set; } = "preventive";
        // practitioner properties
        public string PractitionarLicense { get; set; } = "PRV-21391023";

        public string Practitionerfamily { get; set; } = "SAMIR HADI NOURI"; // Family Name

        public string Practitionerarabicfamily { get; set; } = "سمير هادي نوري"; // Arabic Family Name

        public string PractitionerfirstName { get; set; } = "SAMIR"; // First Name

        public string PractitionermiddleName { get; set; } = "HADI"; // Middle Name

        public AdministrativeGender PractitionerGender { get; set; } = AdministrativeGender.Male;

        // Encounter Class properties
        public string EncounterClassCode { get; set; } = "AMB";

        public string EncounterClassDisplay { get; set; } = "ambulatory";

        public string BeneficiaryExceptionDisplay { get; set; } = "Preventive Care";

        // Add properties for file uploads
        public IFormFile ConsentFile { get; set; } = null;
        public IFormFile InformationCorrectionFile { get; set; } = null;
        public IFormFile MissingInformation { get; set; } = null;
        public IFormFile MissingAttachment { get; set; } = null;
        public IFormFile PatientAcknowledgementForm { get; set; } = null;
        public ClaimType ClaimType { get; set; } = ClaimType.Professional;
        public ClaimSubType ClaimSubType { get; set; } = ClaimSubType.op;

        public ClaimPriority ClaimPriority { get; set; } = ClaimPriority.Normal;

        public string PractitionerRole { get; set; } = "T13";
        public string PractitonerQualification { get; set; } = "GS01";

        // Claim Items Section
        public ClaimItemsDto ClaimItems { get; set; } = new ClaimItemsDto();

        public ClaimDto ClaimDto { get; set; } = new ClaimDto();
        public CoverageEligibilityRequestDto(FHIRDbContext context, ILogger logger)
        {
            _context = context;
            _logger = logger;
            // Only a row whose IsActive flag is true is accepted, and the lookup runs once per
            // constructed instance.
            var dhamaniSettings = _context.DhamaniSettings.FirstOrDefault(x => x.IsActive == true);
            if (dhamaniSettings == null)
            {
                _logger.Error("Dhamani settings are not found in the database.");
                throw new InvalidOperationException("Dhamani settings not found. Please ensure the settings are available in the database.");
            }
            else
            {
                // Initialize ProviderDetails and InsurerDetails
                ProviderDetails = new OrganizationDetailsDto(Provider, dhamaniSettings);
                // Both detail objects are built from the same settings row read above, so provider
                // and insurer details agree on the settings they use.
                InsurerDetails = new OrganizationDetailsDto(Insurer, dhamaniSettings);
            }
        }
        public CoverageEligibilityRequestDto(Provider selectedProvider, Insurer selectedInsurer)
        {
            var dhamaniSettings = _context.DhamaniSettings.FirstOrDefault(x => x.IsActive == true);
            if (dhamaniSettings == null)
            {
                _logger.Error("Dhamani settings are not found in the database.");
                throw new InvalidOperationException("Dhamani settings not found. Please ensure the settings are available in the database.");
            }
            else
            {
                // The selected entities are stored alongside their detail objects, so Provider and
                // ProviderDetails, and Insurer and InsurerDetails, describe the same organization.
                Provider = selectedProvider;
                Insurer = selectedInsurer;
                ProviderDetails = new OrganizationDetailsDto(selectedProvider, dhamaniSettings);
                InsurerDetails = new OrganizationDetailsDto(selectedInsurer, dhamaniSettings);
            }
        }
        /// <summary>
        /// Replaces the provider and rebuilds its details from fresh settings. The throw comes
        /// before any assignment, so a missing settings row leaves the previous Provider and
        /// ProviderDetails in place.
        /// </summary>
        public void UpdateProvider(Provider selectedProvider)
        {
            var dhamaniSettings = _context.DhamaniSettings.FirstOrDefault(x => x.IsActive == true);
            if (dhamaniSettings == null)
            {
                _logger.Error("Dhamani settings are not found in the database.");
                throw new InvalidOperationException("Dhamani settings not found. Please ensure the settings are available in the database.");
            }

            Provider = selectedProvider;
            ProviderDetails = new OrganizationDetailsDto(selectedProvider, dhamaniSettings);

        }

        /// <summary>
        /// Works like UpdateProvider: a missing settings row throws before Insurer or
        /// InsurerDetails is changed.
        /// </summary>
        public void UpdateInsurer(Insurer selectedInsurer)
        {
            var dhamaniSettings = _context.DhamaniSettings.FirstOrDefault(x => x.IsActive == true);
            if (dhamaniSettings == null)
            {
                _logger.Error("Dhamani settings are not found in the database.");
                throw new InvalidOperationException("Dhamani settings not found. Please ensure the settings are available in the database.");
            }
            Insurer = selectedInsurer;
            InsurerDetails = new OrganizationDetailsDto(selectedInsurer, dhamaniSettings);
        }
        #region Property Declaration

        /// <summary>
        /// The Required attribute takes effect only when model validation runs; constructing the
        /// object does not enforce it.
        /// </summary>
        [Required]
        public Provider Provider { get; set; }

        [Required]
        public Insurer Insurer { get; set; }
        public Payer Payer { get; set; }
        #endregion Property Declaration
        /// <summary>
        /// Works like the other Update methods: PayerDetails is rebuilt from freshly read settings,
        /// and a failed lookup leaves Payer unchanged.
        /// </summary>
        public void UpdatePayer(Payer selectedPayer)
        {
            var dhamaniSettings = _context.DhamaniSettings.FirstOrDefault(x => x.IsActive == true);
            if (dhamaniSettings == null)
            {
                _logger.Error("Dhamani settings are not found in the database.");
                throw new InvalidOperationException("Dhamani settings not found. Please ensure the settings are available in the database.");
            }
            Payer = selectedPayer;
            PayerDetails = new OrganizationDetailsDto(selectedPayer, dhamaniSettings);
        }
        #region New Bundle - Create
        // Define a property to store the encounter ID for the current instance
        public string CurrentEncounterId { get; set; }
        #endregion New Bundle - Create

        // The provider and insurer of this request, as held in ProviderDetails and InsurerDetails
        public EligibilityRequestPartiesDto CoverageEligibilityRequest => new() { Provider = ProviderDetails, Insurer = InsurerDetails };

        /// <summary>
        /// True when any type coding on the organization carries the code "ins"; an organization
        /// with no type codings yields false.
        /// </summary>
        public bool isPayerResource(Organization organization) => HasOrganizationType(organization, "ins");

        public bool isProviderResource(Organization organization) => HasOrganizationType(organization, "prov");

        /// <summary>
        /// A coding matches only when both its system and its code are equal to the expected
        /// values, so the same code under another system does not count.
        /// </summary>
        private static bool HasOrganizationType(Organization organization, string code) =>
            organization.Type.Any(t => t.Coding.Any(c => c.System == "http://dhamani.om/terminology/CodeSystem/organization-type" && c.Code == code));

    }
}
