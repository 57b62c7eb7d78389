/*
 * Builds a FHIR poll-request message Bundle with a fixed profile, message type and timestamp set
 * in the constructor. Each method appends straight to the bundle's entries in call order and
 * returns the builder. RebuildFromTask drives the whole sequence from a stored PreAuthReponse
 * record. It builds a poll Task, sets a new bundle id, and adds the message header, the Task, and
 * the provider and insurer organizations in that order. The header's Focus is built to match the
 * Task entry's FullUrl.
 */
using FHIRPackage.DbContexts;
using Hl7.Fhir.Model;

namespace FHIRPackage.ModelsBuilder;

public class PollRequestBundleBuilder
{
    private readonly Bundle _bundle;

    public PollRequestBundleBuilder()
    {
        // No Id is set here, so SetId or RebuildFromTask must supply one. The timestamp goes
        // through the same millisecond-precision string round trip as the eligibility bundle.
        _bundle = new Bundle
        {
            Type = Bundle.BundleType.Message,
            Meta = new Meta
            {
                Profile = new List<string>
                {
                    "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/bundle|1.0.0"
                },
                
            },
            Timestamp = Convert.ToDateTime(DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffK"))
        };
      
    }
    
    public PollRequestBundleBuilder SetId(string id)
    {
        _bundle.Id = id;
        return this;
    }
   
    /// <summary>
    /// The caller supplies every addressing value. providerLicense feeds only the Source endpoint
    /// and the entry's FullUrl.
    /// </summary>
    public PollRequestBundleBuilder AddMessageHeader(string messageHeaderId, string senderEndpoint, string senderSystem, string senderValue, string receiverEndpoint, string receiverSystem, string receiverValue, string focusReference, string providerLicense)
    {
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
          
            Event = new Coding()
            {
                System = "http://dhamani.om/terminology/CodeSystem/om-message-events",
                Code = "poll-request"
            },
            Source = new MessageHeader.MessageSourceComponent()
            {
                Endpoint = $"http://{providerLicense}.dhamani.om"
            },
            Sender = new ResourceReference
            {
                Type = ResourceType.Organization.ToString(),
                Identifier = new Identifier(senderSystem, senderValue)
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
                    }
                },
            },
            Focus = new List<ResourceReference>
            {
                new ResourceReference
                {
                    Reference = focusReference
                }
            }
        };
        _bundle.Entry.Add(new Bundle.EntryComponent()
        {
           FullUrl = $"http://{providerLicense}.dhamani.om/MessageHeader/{messageHeaderId}",
            Resource = messageHeader
        });
        return this;
    }
    
    
    /// <summary>
    /// task.Id is read for the FullUrl, so the Task must have its id before this call.
    /// </summary>
    public PollRequestBundleBuilder AddTask(Hl7.Fhir.Model.Task task, string providerLicense)
    {
        _bundle.Entry.Add(new Bundle.EntryComponent()
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/Task/{task.Id}",
            Resource = task
        });
        return this;
    }
    
    /// <summary>
    /// Identifier.First() throws when the organization has no identifier, and it does so before any
    /// entry is added. The FullUrl combines the given license with organization.Id, which lets each
    /// organization sit under its own license host.
    /// </summary>
    public PollRequestBundleBuilder  AddOrganization(Organization organization, string license)
    {
        var orgReference = organization.Identifier.First().System;
        _bundle.Entry.Add(new Bundle.EntryComponent()
        {
            FullUrl = $"http://{license}.dhamani.om/Organization/{organization.Id}",
            Resource = organization
        });
        return this;
    }

    /// <summary>
    /// The Task is requested, has order intent and stat priority, and carries the poll code. Its
    /// authored and last-modified times are the current local time. The requester URL comes from
    /// the provider license and the owner URL from the insurer license, each with its
    /// organization's id. The inputs ask for priorauth-response and claim-response message types,
    /// the coverage period and a count of 10.
    /// </summary>
    public PollRequestBundleBuilder RebuildFromTask(PreAuthReponse preAuthReponse)
    {
        var providerLicense = preAuthReponse.ProviderLicense;
        var providerOrganization = preAuthReponse.ProviderOrganization;
        var insuranceOrganization = preAuthReponse.InsuranceOrganization;
        var task = new TaskBuilder(preAuthReponse.CreatedTaskId)
            .SetIdentifier($"http://{providerLicense}.dhamani.om/identifier/Task", preAuthReponse.TaskId, Identifier.IdentifierUse.Official)
            .SetStatus(Hl7.Fhir.Model.Task.TaskStatus.Requested)
            .SetIntent(Hl7.Fhir.Model.Task.TaskIntent.Order)
            .SetPriority(RequestPriority.Stat)
            .SetCode("http://dhamani.om/terminology/CodeSystem/task-code", "poll", "Poll")
            .SetAuthoredOn(DateTime.Now)
            .SetLastModified(DateTime.Now)
            .SetRequester($"http://{providerLicense}.dhamani.om/Organization/{providerOrganization.Id}")
            .SetOwner($"http://{preAuthReponse.InsurerLicense}.dhamani.om/Organization/{insuranceOrganization.Id}")
            .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "include-message-type", "Include Message Type", "priorauth-response")
            .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "include-message-type", "Include Message Type", "claim-response")
            .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "period", "Period", preAuthReponse.CoveragePeriod)
            .AddInput("http://dhamani.om/terminology/CodeSystem/task-input-type", "count", "Count", 10)
            .Build();
        // The sender identifier value is the provider organization's first identifier. The
        // header's Focus uses providerLicense and task.Id, the same parts AddTask uses for the
        // Task's FullUrl, so the two match. Calling this again on one builder replaces the bundle
        // id but appends a second set of entries.
        return SetId(Guid.NewGuid().ToString())
            .AddMessageHeader(Guid.NewGuid().ToString(),
                $"http://{providerOrganization.Id}.dhamani.om",
                "http://dhamani.om/license/provider-license",
                providerOrganization.Identifier.First().Value,
                $"http://{preAuthReponse.InsurerLicense}.dhamani.om/$process-message",
                "http://dhamani.om/license/payer-license",
                preAuthReponse.InsurerLicense,
                $"http://{providerLicense}.dhamani.om/Task/{task.Id}",
                providerLicense)
            .AddTask(task, providerLicense)
            .AddOrganization(providerOrganization, providerLicense)
            .AddOrganization(insuranceOrganization, preAuthReponse.InsurerLicense);
    }

    /// <summary>
    /// Returns the same bundle instance each time, including any entries added after an earlier
    /// Build.
    /// </summary>
    public Bundle Build()
    {
        return _bundle;
    }
}
