/*
 * Assembles a FHIR message Bundle for a prior-authorization request. The constructor sets the
 * bundle's id, profile, message type and timestamp. Each Add method stamps a profile on one
 * resource and queues it as an entry, with a FullUrl built from the provider license. Build then
 * attaches the queued entries. The caller's resources are changed in place, not copied.
 */
using Hl7.Fhir.Model;
using FHIRPackage.Enums;

namespace FHIRPackage.ModelsBuilder;

public class PreAuthRequestBundleBuilder
{
    private readonly Bundle _bundle;
    /// <summary>
    /// Entries are kept in the order the Add methods are called, and Build writes them in that
    /// order. FHIR message bundles expect the MessageHeader to be the first entry, so
    /// AddMessageHeader has to be called first.
    /// </summary>
    private readonly List<Bundle.EntryComponent> _entries;

    public PreAuthRequestBundleBuilder()
    {
        // The bundle id is a new GUID, and the timestamp is the moment the builder is constructed,
        // not the moment Build is called.
        _bundle = new Bundle
        {
            Id = Guid.NewGuid().ToString(),
            Meta = new Meta
            {
                Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/bundle|1.0.0" }
            },
            Type = Bundle.BundleType.Message,
            Timestamp = Convert.ToDateTime(DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffK"))
        };

        _entries = new List<Bundle.EntryComponent>();
    }

    /// <summary>
    /// The default license values apply only when the caller leaves those arguments out.
    /// </summary>
    public PreAuthRequestBundleBuilder AddMessageHeader(string claimId, string providerLicense = "PRV-PROV0002", string insuranceLicense = "LICNS-00014")
    {
        var messageHeaderId = Guid.NewGuid().ToString();
        var messageHeader = new MessageHeader
        {
            Id = messageHeaderId,
            Meta = new Meta
            {
                Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/message-header|1.0.0" }
            },
            Event = new Coding("http://dhamani.om/terminology/CodeSystem/om-message-events", "priorauth-request", "Prior Authorization Request"),
            Destination = new List<MessageHeader.MessageDestinationComponent>
            {
                new MessageHeader.MessageDestinationComponent
                {
                    // The destination endpoint and receiver both come from insuranceLicense. The
                    // sender and source come from providerLicense.
                    Endpoint = $"http://{insuranceLicense}.dhamani.om/$process-message",
                    Receiver = new ResourceReference
                    {
                        Type = "Organization",
                        Identifier = new Identifier
                        {
                            System = "http://dhamani.om/license/payer-license",
                            Value = insuranceLicense
                        }
                    }
                }
            },
            Sender = new ResourceReference
            {
                Type = "Organization",
                Identifier = new Identifier
                {
                    System = "http://dhamani.om/license/provider-license",
                    Value = providerLicense
                }
            }
            ,
            Source = new MessageHeader.MessageSourceComponent
            {
                Endpoint = $"http://{providerLicense}.dhamani.om"
            },
            Focus = new List<ResourceReference>
            {
                new ResourceReference($"http://{providerLicense}.dhamani.om/Claim/{claimId}")
            }
        };

        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/MessageHeader/{messageHeaderId}",
            Resource = messageHeader
        });

        return this;
    }

    /// <summary>
    /// Changes the passed Claim itself: it overwrites the Id, the Meta and the whole Identifier
    /// list.
    /// </summary>
    public PreAuthRequestBundleBuilder AddClaim(ClinicPreFix clinicCodePreFix, string claimId, Claim claim, string providerLicense, string encounterReference, string eligibilityResponseIdentifier, string practitionerReference)
    {
        claim.Id = claimId;
        
        claim.Meta = new Meta
        {
            Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/professional-priorauth|1.0.0" }
        };
        
        claim.Identifier = new List<Identifier>
        {
            new Identifier
            {
                // The value takes the form prefix-ATH-year-claimId with its hyphens removed. For
                // example, prefix X and claimId "ab-cd" give "X-ATH-<current year>-abcd".
                System = $"http://{providerLicense}.dhamani.om/Authorization",
                Value = $"{clinicCodePreFix}-ATH-{DateTime.Now.Year}-{claimId.Replace("-", "")}"
            }
        };

        // The three extensions are added only when the claim has no extensions at all. If it
        // already carries any extension, the encounter, eligibility-response and prescriber
        // entries are not added or updated.
        if (claim.Extension == null || claim.Extension.Count == 0)
        {
            claim.Extension = new List<Extension>();
            AddOrUpdateExtension(claim.Extension, "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-encounter", 
                new ResourceReference { Reference = encounterReference });
            AddOrUpdateExtension(claim.Extension, "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-eligibility-response", 
                new Identifier{ System = "http://national-life.com.om/coverageeligibilityresponse", Value = eligibilityResponseIdentifier});
            // The prescriber reference uses the practitioner license identifier, and its Display
            // is always the fixed text "Practitioner Display Name".
            AddOrUpdateExtension(claim.Extension, "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-prescriber", 
                new ResourceReference { Type = "Practitioner", Identifier = new Identifier
                    {
                        System = "http://dhamani.om/license/practitioner-license",
                        Value = practitionerReference
                    }, 
                    Display = "Practitioner Display Name" });
        }

        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/Claim/{claimId}",
            Resource = claim
        });

        return this;
    }

    /// <summary>
    /// Replaces any Meta already on the organization, including its version and tags, with a Meta
    /// that holds only the profile.
    /// </summary>
    public PreAuthRequestBundleBuilder AddProviderOrganization(string providerId, Organization provider, string providerLicense)
    {
        provider.Meta = new Meta
        {
            Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/provider-organization|1.0.0" }
        };
        // Both provider and insurer entries use the /Organization/ path, so providerId and
        // insurerId must differ or the two FullUrls collide.
        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
            Resource = provider
        });

        return this;
    }

    /// <summary>
    /// Like the other Add methods, this overwrites the resource's Meta and queues it under the
    /// provider's base URL.
    /// </summary>
    public PreAuthRequestBundleBuilder AddPatient(string patientId, Patient patient, string providerLicense)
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

    public PreAuthRequestBundleBuilder AddInsurerOrganization(string insurerId, Organization insurer, string providerLicense)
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
    public PreAuthRequestBundleBuilder AddPractitioner(string practitionerId, Practitioner practitioner, string providerLicense)
    {
        practitioner.Meta = new Meta
        {
            Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/practitioner|1.0.0" }
        };
        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/Practitioner/{practitionerId}",
            Resource = practitioner
        });

        return this;
    }

    public PreAuthRequestBundleBuilder AddEncounter(string encounterId, Encounter encounter, string providerLicense)
    {
        encounter.Meta = new Meta
        {
            Profile = new List<string> { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/encounter|1.0.0" }
        };
        _entries.Add(new Bundle.EntryComponent
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/Encounter/{encounterId}",
            Resource = encounter
        });

        return this;
    }

    public PreAuthRequestBundleBuilder AddCoverage(string coverageId, Coverage coverage, string providerLicense)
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
    /// Assigns the entry list itself to the bundle, not a copy. Calling Add methods after Build
    /// therefore still adds entries to the returned bundle.
    /// </summary>
    public Bundle Build()
    {
        _bundle.Entry = _entries;
        return _bundle;
    }

    /// <summary>
    /// Replaces the value of the first extension whose Url matches, or appends a new one. From
    /// AddClaim the list is always empty, so each call appends.
    /// </summary>
    private void AddOrUpdateExtension(List<Extension> extensions, string url, DataType value)
    {
        var existingExtension = extensions.Find(e => e.Url == url);
        if (existingExtension != null)
        {
            existingExtension.Value = value;
        }
        else
        {
            extensions.Add(new Extension
            {
                Url = url,
                Value = value
            });
        }
    }
}
