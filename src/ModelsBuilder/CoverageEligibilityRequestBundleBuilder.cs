/*
 * Assembles a FHIR message Bundle for an eligibility check. Chained Add calls collect entries in a
 * private list, and Build attaches that list to the bundle. The constructor fixes the bundle id,
 * profile, message type and timestamp. Each Add method tags its resource with a profile, wraps it
 * in an entry whose FullUrl comes from a provider license and an id, and returns the builder.
 * Entries keep call order, so AddMessageHeader should run first, since FHIR message bundles start
 * with their header. References between entries are plain URL strings, so they only line up when
 * the same license and ids are passed to every call.
 */
using Hl7.Fhir.Model;

namespace FHIRPackage.ModelsBuilder;


public class CoverageEligibilityRequestBundleBuilder
{
    private readonly Bundle _bundle;
    /// <summary>
    /// Entries wait here until Build assigns them to the bundle, so the bundle carries no entries
    /// before Build is called.
    /// </summary>
    private readonly List<Bundle.EntryComponent> _entries;

    public CoverageEligibilityRequestBundleBuilder()
    {
        // The id is a fresh GUID per builder. The timestamp is the local time formatted to
        // milliseconds with its offset and then parsed back with Convert.ToDateTime, so ticks
        // finer than a millisecond are dropped.
        _bundle = new Bundle
        {
            Id = Guid.NewGuid().ToString(),
            Meta = new Meta
            {
                Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/bundle|1.0.0" }
            },
            Type = Bundle.BundleType.Message,
            Timestamp = Convert.ToDateTime(DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffK")),
        };

        _entries = new List<Bundle.EntryComponent>();
    }

    /// <summary>
    /// Builds the header with the eligibility-request event. The receiver identifier and
    /// destination endpoint come from insuranceLicense, and the sender identifier and source
    /// endpoint come from providerLicense. Focus is the CoverageEligibilityRequest URL built from
    /// providerLicense and coverageEligibilityRequestId, so it matches that request's FullUrl only
    /// when both calls get the same license and request id.
    /// </summary>
    public CoverageEligibilityRequestBundleBuilder AddMessageHeader(string coverageEligibilityRequestId,
        string providerLicense = "PRV-PROV0002",
        string insuranceLicense = "LICNS-00014",
        string tpaLicense = "LICNS-00014",
        bool isTpa = true)
    {
        // A new GUID per call, so calling this twice adds two headers with different ids.
        var messageHeaderId = Guid.NewGuid().ToString();
        var messageHeader = new MessageHeader
        {
            Id = messageHeaderId,
            Meta = new Meta
            {
                Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/message-header|1.0.0" }
            },
            Event = new Coding("http://dhamani.om/terminology/CodeSystem/om-message-events", "eligibility-request"),
            Destination = new List<MessageHeader.MessageDestinationComponent>
            {
                new MessageHeader.MessageDestinationComponent
                {
                    Endpoint = $"http://{insuranceLicense}.dhamani.om/$process-message",
                    Receiver = new ResourceReference
                    {
                        Type = "Organization",
                        Identifier = new Identifier
                        {
                            System = "http://dhamani.om/license/payer-license",
                            Value = insuranceLicense,
                        }
                    }
                }
            },
            Sender = new ResourceReference()
            {
                Type = "Organization",
                Identifier = new Identifier
                {
                    System = "http://dhamani.om/license/provider-license",
                    Value = providerLicense,
                    
                }
            },
            Source = new MessageHeader.MessageSourceComponent()
            {
                Endpoint = $"http://{providerLicense}.dhamani.om",
            },
            Focus = new List<ResourceReference>()
            {
                new ResourceReference($"http://{providerLicense}.dhamani.om/CoverageEligibilityRequest/{coverageEligibilityRequestId}")
            }
        };

        // The entry's FullUrl uses the provider-license host and the same GUID as the header's Id.
        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/MessageHeader/{messageHeaderId}",
            Resource = messageHeader
        });

        return this;
    }

    /// <summary>
    /// Builds an active request with the given requestId. Each purpose is parsed by enum name
    /// ignoring case, so "benefits" becomes Benefits, and an unknown name makes Enum.Parse throw
    /// before anything is added. Patient, provider and insurer references are stored exactly as
    /// passed.
    /// </summary>
    public CoverageEligibilityRequestBundleBuilder AddCoverageEligibilityRequest(
        string requestId,
        string coverageId,
        string patientReference,
        string providerReference,
        string insurerReference,
        string identifierSystem,
        string identifierValue,
        string providerLicense,
        List<string> purposes)
    {
        var request = new CoverageEligibilityRequest
        {
            Id = requestId,
            Meta = new Meta
            {
                Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/eligibility-request|1.0.0" }
            },
            Status = FinancialResourceStatusCodes.Active,
            Purpose = purposes.Select(p => (CoverageEligibilityRequest.EligibilityRequestPurpose?)Enum.Parse<CoverageEligibilityRequest.EligibilityRequestPurpose>(p, true)).ToList(),
            Patient = new ResourceReference(patientReference),
            Provider = new ResourceReference(providerReference),
            Insurer = new ResourceReference(insurerReference),
            Created = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffK"),
            Identifier = new List<Identifier>
            {
                new Identifier{ System = identifierSystem, Value = identifierValue}
            },
            Insurance = new List<CoverageEligibilityRequest.InsuranceComponent>
            {
                new CoverageEligibilityRequest.InsuranceComponent
                {
                    // This URL has the same form as the FullUrl that AddCoverage gives, so the two
                    // match when AddCoverage gets the same providerLicense and coverageId.
                    Coverage = new ResourceReference($"http://{providerLicense}.dhamani.om/Coverage/{coverageId}")
                }
            },
            Priority = new CodeableConcept("http://terminology.hl7.org/CodeSystem/processpriority", "normal", "normal"),
            Serviced = new Date(DateTime.Now.ToString("yyyy-MM-dd")),
        };
        // Every request gets this extension with the same fixed injury coding, whatever the caller
        // passes.
        request.Extension.Add(new Extension()
        {
            Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-khatm-absence-reason",
            Value = new CodeableConcept()
            {
                Coding = new List<Coding>()
                {
                    new Coding()
                    {
                        System = "http://dhamani.om/terminology/CodeSystem/khatm-absence-reason",
                        Code = "injury",
                        Display ="Injured Party"
                    }
                }
            }
        });
        // The FullUrl has the same form as the header's Focus, which keeps the two consistent for
        // matching license and id values.
        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/CoverageEligibilityRequest/{requestId}",
            Resource = request
        });

        return this;
    }

    /// <summary>
    /// Replaces any Meta already on the caller's Coverage object, so the caller's own instance is
    /// changed. The FullUrl uses the coverageId argument, not coverage.Id, so the two can differ.
    /// </summary>
    public CoverageEligibilityRequestBundleBuilder AddCoverage(
        string coverageId,
        Coverage coverage,
        string providerLicense)
    {
        coverage.Meta = new Meta
        {
            Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/coverage|1.0.0" }
        };
        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/Coverage/{coverageId}",
            Resource = coverage
        });

        return this;
    }
    
    /// <summary>
    /// Same pattern as AddCoverage. Meta is overwritten with the provider-organization profile, and
    /// the FullUrl takes providerId rather than provider.Id.
    /// </summary>
    public CoverageEligibilityRequestBundleBuilder AddProviderOrganization(
        string providerId,
        Organization provider,
        string providerLicense)
    {
        provider.Meta = new Meta
        {
            Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/provider-organization|1.0.0" }
        };
        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
            Resource = provider
        });

        return this;
    }

    /// <summary>
    /// Overwrites the patient's Meta, including any profile set earlier, and builds the FullUrl
    /// from patientId rather than patient.Id.
    /// </summary>
    public CoverageEligibilityRequestBundleBuilder AddPatient(
        string patientId,
        Patient patient,
        string providerLicense)
    {
        patient.Meta = new Meta
        {
            Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/patient|1.0.0" }
        };
        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
            Resource = patient
        });

        return this;
    }

    /// <summary>
    /// Uses the insurer-organization profile, but the FullUrl is still built on the providerLicense
    /// host, like every other entry from this builder.
    /// </summary>
    public CoverageEligibilityRequestBundleBuilder AddInsurerOrganization(
        string insurerId,
        Organization insurer,
        string providerLicense)
    {
        insurer.Meta = new Meta
        {
            Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/insurer-organization|1.0.0" }
        };
        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
            Resource = insurer
        });

        return this;
    }

    /// <summary>
    /// Repeated calls return the same Bundle instance with the same list of entries.
    /// </summary>
    public Bundle Build()
    {
        _bundle.Entry = _entries;
        return _bundle;
    }
}
