/*
 * Builds a FHIR message Bundle for a cancel request. The constructor fixes the bundle type, its
 * profile and a timestamp. Callers then chain SetId and the Add methods, each of which appends one
 * entry to the shared bundle, in call order. Build hands back that same bundle. In a FHIR message
 * bundle the MessageHeader must be the first entry, so AddMessageHeader has to run before AddTask
 * and AddOrganization.
 */
using Hl7.Fhir.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FHIRPackage.ModelsBuilder
{
    public class CancelRequestBundleBuilder
    {
        /// <summary>
        /// The one bundle that every method changes. Build returns it without copying, so calls
        /// made on the builder after Build also change the bundle already returned.
        /// </summary>
        private readonly Bundle _bundle;

        public CancelRequestBundleBuilder()
        {
            // The timestamp is formatted to milliseconds with an offset and then parsed back, so
            // any precision finer than a millisecond is dropped.
            _bundle = new Bundle
            {
                Type = Bundle.BundleType.Message,
                Meta = new Meta
                {
                    Profile = new List<string>
                    {
                        "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/bundle|1.0.0",
                    }
                },
                Timestamp = Convert.ToDateTime(DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffK")),
            };
        }

        public CancelRequestBundleBuilder SetId(string id)
        {
            _bundle.Id = id;
            return this;
        }

        public CancelRequestBundleBuilder AddMessageHeader(
            string messageHeaderId,
            string senderEndpoint,
            string senderSystem,
            string senderValue,
            string receiverEndpoint,
            string receiverSystem,
            string receiverValue,
            string focusReference,
            string providerLicense
        )
        {
            var messageHeader = new MessageHeader
            {
                Id = messageHeaderId,
                Meta = new Meta
                {
                    Profile = new List<string>
                    {
                        "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/message-header|1.0.0",
                    }
                },
                Event = new Coding
                {
                    System = "http://dhamani.om/terminology/CodeSystem/om-message-events",
                    Code = "cancel-request",
                },
                Source = new MessageHeader.MessageSourceComponent
                {
                    Endpoint = $"http://{providerLicense}.dhamani.om",
                },
                Sender = new ResourceReference
                {
                    Type = ResourceType.Organization.ToString(),
                    Identifier = new Identifier(senderSystem, senderValue),
                },
                Destination = new List<MessageHeader.MessageDestinationComponent>
                {
                    new MessageHeader.MessageDestinationComponent
                    {
                        Endpoint = receiverEndpoint,
                        Receiver = new ResourceReference
                        {
                            Type = ResourceType.Organization.ToString(),
                            Identifier = new Identifier(receiverSystem, receiverValue),
                        },
                    },
                },
                Focus = new List<ResourceReference> { new ResourceReference { Reference = focusReference } },
            };

            _bundle.Entry.Add(
                new Bundle.EntryComponent
                {
                    FullUrl = $"http://{providerLicense}.dhamani.om/MessageHeader/{messageHeaderId}",
                    Resource = messageHeader,
                }
            );

            return this;
        }

        /// <summary>
        /// The FullUrl is built from task.Id, so a task with no Id gives a URL ending in "Task/".
        /// </summary>
        public CancelRequestBundleBuilder AddTask(Hl7.Fhir.Model.Task task, string providerLicense)
        {
            _bundle.Entry.Add(
                new Bundle.EntryComponent
                {
                    FullUrl = $"http://{providerLicense}.dhamani.om/Task/{task.Id}",
                    Resource = task,
                }
            );

            return this;
        }

        /// <summary>
        /// The organization needs at least one identifier, because First() throws
        /// InvalidOperationException on an empty list before any entry is added.
        /// </summary>
        public CancelRequestBundleBuilder AddOrganization(Hl7.Fhir.Model.Organization organization, string license)
        {
            var senderIdentifierSystem = organization.Identifier.First().System;

            _bundle.Entry.Add(
                new Bundle.EntryComponent
                {
                    FullUrl = $"http://{license}.dhamani.om/Organization/{organization.Id}",
                    Resource = organization,
                }
            );

            return this;
        }

        /// <summary>
        /// Returns the live bundle rather than a snapshot of it.
        /// </summary>
        public Hl7.Fhir.Model.Bundle Build()
        {
            return _bundle;
        }
    }
}
