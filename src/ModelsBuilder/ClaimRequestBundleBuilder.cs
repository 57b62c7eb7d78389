/*
 * Assembles a FHIR message Bundle for a claim request. The constructor fixes the bundle's id,
 * profile, message type and timestamp. Each Add method wraps one resource in an entry whose full
 * URL is a license-derived host plus resource type and id, and Build attaches the collected
 * entries. Entries are kept in a private list in call order and are only attached to the bundle in
 * Build. Every Add method returns the builder so calls can be chained, and all but
 * AddMessageHeader and AddClaim replace the passed resource's Meta with a fixed profile, which
 * changes the caller's object.
 */
using Hl7.Fhir.Model;
using System;
using System.Collections.Generic;

namespace FHIRPackage.ModelsBuilder
{
    public class ClaimRequestBundleBuilder
    {
        /// <summary>
        /// One bundle instance is created per builder, and Build returns this same object every
        /// time it is called.
        /// </summary>
        private readonly Bundle _bundle;
        /// <summary>
        /// Entries are held in the order the Add methods were called. FHIR message bundles expect
        /// the MessageHeader as the first entry, so AddMessageHeader should be the first Add call.
        /// </summary>
        private readonly List<Bundle.EntryComponent> _entries;

        public ClaimRequestBundleBuilder()
        {
            // Id is a fresh GUID per builder. The timestamp is the current local time formatted to
            // milliseconds with its offset and then parsed back, so precision below a millisecond
            // is dropped.
            _bundle = new Bundle
            {
                Id = Guid.NewGuid().ToString(),
                Meta = new Meta
                {
                    Profile = new List<string>
                    {
                        "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/bundle|1.0.0"
                    }
                },
                Type = Bundle.BundleType.Message,
                Timestamp = Convert.ToDateTime(DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffK")),
            };
            _entries = new List<Bundle.EntryComponent>();

        }

        /// <summary>
        /// Builds a MessageHeader with a new GUID id and the claim-request event. The sender, the
        /// source and every URL use providerLicense as the host label, while the receiver is
        /// identified by insuranceLicense and insuranceName. Focus points at the claim's full URL,
        /// so claimId must equal the Id of the claim passed to AddClaim with the same
        /// providerLicense, or the reference will not match that entry.
        /// </summary>
        public ClaimRequestBundleBuilder AddMessageHeader(string claimId,string providerLicense,string insuranceLicense,string insuranceName,string providerName)
        {
            var messageHeaderId = Guid.NewGuid().ToString();
             var messageHeader = new MessageHeader
            {
                Id = messageHeaderId,
                Meta = new Meta
                {
                    Profile = new List<string>
                       {
                           "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/message-header|1.0.0"
                       }
                },
                Event = new Coding("http://dhamani.om/terminology/CodeSystem/om-message-events", "claim-request"),
                Destination = new List<MessageHeader.MessageDestinationComponent>
                          {
                                  new MessageHeader.MessageDestinationComponent
                                   {
                                       Endpoint = $"http://{providerLicense}.dhamani.om/$process-message",
                                       Receiver = new ResourceReference
                                       {
                                              Type = "Organization",
                                              Identifier = new Identifier
                                             {
                                                 System = "http://dhamani.om/license/payer-license",
                                                 Value = insuranceLicense
                                             },
                                              Display = insuranceName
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
                    },
                    Display = providerName
                },
                Source = new MessageHeader.MessageSourceComponent
                {
                    Endpoint = $"http://{providerLicense}.dhamani.om"
                },
                Focus = new List<ResourceReference>
                    {
                        new("http://" + providerLicense + ".dhamani.om/Claim/" + claimId)
                          
                    }
            };

            // The entry's full URL reuses messageHeaderId, so the resource id and its URL agree.
            // For example, license P1 and id H give the MessageHeader/H path on host P1.
            _entries.Add(new Bundle.EntryComponent
            {
                FullUrl = $"http://{providerLicense}.dhamani.om/MessageHeader/{messageHeaderId}",
                Resource = messageHeader
            });
            return this;
        }
        /// <summary>
        /// The claim is added as given, and no Meta profile is set here. Its full URL uses
        /// claim.Id, so a null Id yields a URL that ends in Claim/ with no id.
        /// </summary>
        public ClaimRequestBundleBuilder AddClaim(Claim claim, string providerLicense)
        {
            _entries.Add(new Bundle.EntryComponent
            {
                FullUrl = $"http://{providerLicense}.dhamani.om/Claim/{claim.Id}",
                Resource = claim
            });
            return this;
        }
        /// <summary>
        /// Replaces any existing Meta on provider, including profiles already set, with the
        /// provider-organization profile. providerId is used only in the full URL and is not
        /// compared with provider.Id.
        /// </summary>
        public ClaimRequestBundleBuilder AddProviderOrganization(string providerId, Organization provider ,string providerLicense)
        {
            provider.Meta = new Meta
            {
                Profile = new List<string>
                {
                    "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/provider-organization|1.0.0"
                }
            };
            _entries.Add(new Bundle.EntryComponent
            {
                FullUrl = $"http://{providerLicense}.dhamani.om/Organization/{providerId}",
                Resource = provider
            });
            return this;
        }
        /// <summary>
        /// Follows the same steps as AddProviderOrganization, but the full URL host comes from
        /// policyHolderLicense instead of a provider license.
        /// </summary>
        public ClaimRequestBundleBuilder AddPolicyHolderOrganization(string policyHolderId, Organization policyHolder, string policyHolderLicense)
        {
            policyHolder.Meta = new Meta
            {
                Profile = new List<string>
                {
                    "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/policyholder-organization|1.0.0"
                }
            };
            _entries.Add(new Bundle.EntryComponent
            {
                FullUrl = $"http://{policyHolderLicense}.dhamani.om/Organization/{policyHolderId}",
                Resource = policyHolder
            });
            return this;
        }
        /// <summary>
        /// Overwrites patient.Meta with the patient profile, then adds an entry under a Patient URL
        /// built from patientId rather than patient.Id.
        /// </summary>
        public ClaimRequestBundleBuilder AddPatient(string patientId, Patient patient, string providerLicense)
        {
            patient.Meta = new Meta
            {
                Profile = new List<string>
                {
                    "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/patient|1.0.0"
                }
            };
            _entries.Add(new Bundle.EntryComponent
            {
                FullUrl = $"http://{providerLicense}.dhamani.om/Patient/{patientId}",
                Resource = patient
            });
            return this;
        }
        /// <summary>
        /// Insurer entries also use providerLicense for the host, so insurer and provider
        /// Organization URLs differ only by id. Passing the same id for both gives two entries with
        /// the same full URL.
        /// </summary>
        public ClaimRequestBundleBuilder AddInsurerOrganization(string insurerId, Organization insurer, string providerLicense)
        {
            insurer.Meta = new Meta
            {
                Profile = new List<string>
                {
                    "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/insurer-organization|1.0.0"
                }
            };
            _entries.Add(new Bundle.EntryComponent
            {
                FullUrl = $"http://{providerLicense}.dhamani.om/Organization/{insurerId}",
                Resource = insurer
            });
            return this;
        }
        /// <summary>
        /// Practitioner, Encounter and Coverage follow the same steps: Meta is overwritten with one
        /// fixed profile, then an entry keyed by the passed id is appended.
        /// </summary>
        public ClaimRequestBundleBuilder AddPractitioner(string practitionerId, Practitioner practitioner, string providerLicense)
        {
            practitioner.Meta = new Meta
            {
                Profile = new List<string>
                {
                    "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/practitioner|1.0.0"
                }
            };
            _entries.Add(new Bundle.EntryComponent
            {
                FullUrl = $"http://{providerLicense}.dhamani.om/Practitioner/{practitionerId}",
                Resource = practitioner
            });
            return this;
        }
        public ClaimRequestBundleBuilder AddEncounter(string encounterId, Encounter encounter, string providerLicense)
        {
            encounter.Meta = new Meta
            {
                Profile = new List<string>
                {
                    "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/encounter|1.0.0"
                }
            };
            _entries.Add(new Bundle.EntryComponent
            {
                FullUrl = $"http://{providerLicense}.dhamani.om/Encounter/{encounterId}",
                Resource = encounter
            });
            return this;
        }
        /// <summary>
        /// A Coverage from CoverageBuilder already carries this profile, and it is replaced by an
        /// equal one here. The full URL uses coverageId, which need not match the GUID Id that
        /// CoverageBuilder assigned.
        /// </summary>
        public ClaimRequestBundleBuilder AddCoverage(string coverageId, Coverage coverage, string providerLicense)
        {
            coverage.Meta = new Meta
            {
                Profile = new List<string>
                {
                    "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/coverage|1.0.0"
                }
            };
            _entries.Add(new Bundle.EntryComponent
            {
                FullUrl = $"http://{providerLicense}.dhamani.om/Coverage/{coverageId}",
                Resource = coverage
            });
            return this;
        }
        /// <summary>
        /// Attaches the collected entries and returns the shared bundle, so calling Build twice
        /// returns the same object.
        /// </summary>
        public Bundle Build()
        {
            _bundle.Entry = _entries;
            return _bundle;
        }
    }
}
