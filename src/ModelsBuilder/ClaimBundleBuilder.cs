/*
 * A fluent builder whose methods return the same instance. AddClaim must run before the other
 * claim methods and Build, because it creates the ClaimBuilder they call and sets the base URL
 * they read. Without it, calls that reach the ClaimBuilder throw NullReferenceException. Resources
 * from AddResource and AddCoverage collect in a list, and Build puts the message header first and
 * the claim last. Build then returns the builder's own Bundle instance, not a copy.
 */
using FHIRPackage.Dtos;
using Hl7.Fhir.Model;

namespace FHIRPackage.ModelsBuilder;

/// <summary>
/// Builds the pre-authorization message bundle sent to the insurer from an eligibility response:
/// a Claim (use preauthorization) for the patient, insurer, provider and coverage of that response.
/// </summary>
public class ClaimBundleBuilder
{
    private readonly Bundle _bundle;
    private readonly List<Bundle.EntryComponent> _entries;
    /// <summary>
    /// Stays null unless AddMessageHeader runs, and then Build adds no header entry.
    /// </summary>
    private MessageHeader _messageHeader;
    private ClaimBuilder _claimBuilder;
    /// <summary>
    /// Scheme and authority of the patient reference, set in AddClaim. It prefixes the header and
    /// claim fullUrls, the encounter extension and the authorization identifier system.
    /// </summary>
    private string _providerBaseUrl;

    public ClaimBundleBuilder()
    {
        // The timestamp is taken when the builder is created, not when Build runs.
        _bundle = new Bundle
        {
            Meta = new Meta
            {
                Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/bundle|1.0.0" }
            },
            Type = Bundle.BundleType.Message,
            Timestamp = DateTimeOffset.Now
        };
        _entries = new List<Bundle.EntryComponent>();
    }

    public ClaimBundleBuilder SetId(string id)
    {
        _bundle.Id = id;
        return this;
    }

    public ClaimBundleBuilder AddMessageHeader(string eventCoding, string destinationEndpoint, string destinationName, string destinationSystem, string destinationValue,
        string senderEndpoint, string senderName, string senderReference, string focusReference, string responseIdentifier)
    {
        // Each call replaces any earlier header. A new Guid is its id and later part of its
        // fullUrl. The sender identifier takes senderReference as system and senderName as value,
        // and senderName also names the source.
        _messageHeader = new MessageHeader
        {
            Id = Guid.NewGuid().ToString(),
            Meta = new Meta
            {
                Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/message-header|1.0.0" }
            },
            Event = new FhirUri(eventCoding),
            Destination = new List<MessageHeader.MessageDestinationComponent>
            {
                new MessageHeader.MessageDestinationComponent
                {
                    Endpoint = destinationEndpoint,
                    Name = destinationName,
                    Receiver = new ResourceReference
                    {
                        Type = "Organization",
                        Identifier = new Identifier(destinationSystem, destinationValue)
                    }
                }
            },
            Sender = new ResourceReference
            {
                Type = "Organization",
                Identifier = new Identifier(senderReference, senderName)
            },
            Source = new MessageHeader.MessageSourceComponent
            {
                Name = senderName,
                Endpoint = senderEndpoint
            },
            Focus = new List<ResourceReference> { new ResourceReference(focusReference) }
        };
        // A null responseIdentifier leaves Response unset; any other value, even empty, adds a
        // response with code ok.
        if (responseIdentifier != null)
        {
            _messageHeader.Response = new MessageHeader.ResponseComponent
            {
                Identifier = responseIdentifier,
                Code = MessageHeader.ResponseType.Ok
            };
        }
        return this;
    }

    /// <summary>
    /// The fullUrl here is relative, Type/Id, so a Coverage with id c1 becomes Coverage/c1. The
    /// header and claim get absolute fullUrls in Build.
    /// </summary>
    public ClaimBundleBuilder AddResource(Resource resource)
    {
        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"{resource.TypeName}/{resource.Id}",
            Resource = resource
        });
        return this;
    }

    public ClaimBundleBuilder AddClaim(CoverageEligibilityResponse coverageEligibilityResponse, ClaimItemsDto claimItems)
    {
        var patientReference = coverageEligibilityResponse.Patient.Reference;
        _providerBaseUrl = new Uri(patientReference).GetLeftPart(UriPartial.Authority);
        // Profile and claim-type code both follow IsDental: oral for dental, professional
        // otherwise. The claim id is a fresh Guid. Insurer must be present, while Requestor may be
        // null. Insurance sequence 1 is focal and takes the first insurance's coverage reference,
        // or null when the response lists none.
        _claimBuilder = new ClaimBuilder(Guid.NewGuid().ToString())
            .SetMetaProfile(claimItems.IsDental
                ? "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/oral-priorauth|1.0.0"
                : "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/professional-priorauth|1.0.0")
            .SetStatus(FinancialResourceStatusCodes.Active)
            .SetType("http://terminology.hl7.org/CodeSystem/claim-type", claimItems.IsDental ? "oral" : "professional", claimItems.IsDental ? "Oral" : "Professional")
            .SetUse(ClaimUseCode.Preauthorization)
            .SetPatient(patientReference)
            .SetCreated(DateTimeOffset.Now)
            .SetInsurer(coverageEligibilityResponse.Insurer.Reference)
            .SetProvider(coverageEligibilityResponse.Requestor?.Reference)
            .SetPriority("http://terminology.hl7.org/CodeSystem/processpriority", "normal", "Normal")
            .SetPayee("http://terminology.hl7.org/CodeSystem/payeetype", "provider", "provider")
            .AddInsurance(1, true, coverageEligibilityResponse.Insurance.FirstOrDefault()?.Coverage?.Reference);
        // Only the first identifier of the response is carried over; with none, the claim gets no
        // eligibility-response extension.
        var eligibilityIdentifier = coverageEligibilityResponse.Identifier.FirstOrDefault();
        if (eligibilityIdentifier != null)
        {
            _claimBuilder.AddEligibilityResponseExtension(eligibilityIdentifier.System, eligibilityIdentifier.Value);
        }
        return this;
    }

    public ClaimBundleBuilder AddCoverage(string coverageId, string subscriberReference, string beneficiaryReference, string payorReference,
        string classGroupCode, string classGroupName, string classPlanCode, string classPlanName)
    {
        // The reference is split at its last slash, so Organization/123 gives Organization and 123
        // to AddPayor. With no slash, LastIndexOf gives -1 and Substring(0, -1) throws
        // ArgumentOutOfRangeException.
        var payorSeparator = payorReference.LastIndexOf('/');
        var coverage = new CoverageBuilder()
            .SetStatus(FinancialResourceStatusCodes.Active)
            .SetSubscriber(subscriberReference)
            .SetBeneficiary(beneficiaryReference)
            .AddPayor(payorReference.Substring(0, payorSeparator), payorReference.Substring(payorSeparator + 1))
            .AddClassComponent("http://terminology.hl7.org/CodeSystem/coverage-class", "group", classGroupCode, classGroupName)
            .AddClassComponent("http://terminology.hl7.org/CodeSystem/coverage-class", "plan", classPlanCode, classPlanName)
            .Build();
        // Set after Build, so it overrides any id CoverageBuilder gave. It then forms the entry's
        // fullUrl in AddResource.
        coverage.Id = coverageId;
        return AddResource(coverage);
    }

    public ClaimBundleBuilder AddSupportingInfos(List<SupportingInfoDto> supportingInfos)
    {
        _claimBuilder.AddSupportingInfos(supportingInfos);
        return this;
    }

    public ClaimBundleBuilder AddDiagnoses(List<DiagnosisDto> diagnoses)
    {
        _claimBuilder.AddDiagnosisList(diagnoses);
        return this;
    }

    public ClaimBundleBuilder AddCareTeams(List<CareTeamDto> careTeams)
    {
        // Each DTO becomes one care team entry in list order. Sequence numbers pass through as
        // given, not renumbered, and an empty list adds nothing.
        foreach (var careTeam in careTeams)
        {
            _claimBuilder.AddCareTeam(careTeam.Sequence, careTeam.ProviderReference, careTeam.RoleSystem, careTeam.RoleCode, careTeam.QualificationSystem, careTeam.QualificationCode);
        }
        return this;
    }

    // The claim type and profile of a dental claim were set by AddClaim from ClaimItemsDto.IsDental.
    public ClaimBundleBuilder AddItems(List<ClaimItemDto> items, bool isDental)
    {
        // Wraps the list in a new ClaimItemsDto with only Items set before handing it to the
        // ClaimBuilder.
        _claimBuilder.AddItems(new ClaimItemsDto { Items = items });
        return this;
    }

    public ClaimBundleBuilder AddEncounterId(string encounterId)
    {
        // A null or empty id adds nothing. Otherwise the extension points under the patient's
        // base, so E1 gives base/Encounter/E1.
        if (!string.IsNullOrEmpty(encounterId))
        {
            _claimBuilder.AddEncounterExtension($"{_providerBaseUrl}/Encounter/{encounterId}");
        }
        return this;
    }

    public ClaimBundleBuilder AddTotal(decimal total)
    {
        _claimBuilder.SetTotal(total);
        return this;
    }

    public Bundle Build()
    {
        // The claim is finished only here. Its id is the Guid from AddClaim, and without dashes it
        // becomes the authorization identifier value: 36 characters shrink to 32 hex digits under
        // the system base/Authorization.
        var claim = _claimBuilder.Build();
        // The insurer answers this identifier back as the authorization id.
        claim.Identifier.Add(new Identifier($"{_providerBaseUrl}/Authorization", claim.Id.Replace("-", "")));
        // Index 0 because a FHIR message bundle must start with its MessageHeader.
        if (_messageHeader != null)
        {
            _entries.Insert(0, new Bundle.EntryComponent { FullUrl = $"{_providerBaseUrl}/MessageHeader/{_messageHeader.Id}", Resource = _messageHeader });
        }
        // Appended after every resource added earlier, so the claim is the last entry.
        _entries.Add(new Bundle.EntryComponent { FullUrl = $"{_providerBaseUrl}/Claim/{claim.Id}", Resource = claim });
        // The bundle takes the builder's own list, not a copy.
        _bundle.Entry = _entries;
        return _bundle;
    }
}
