using Hl7.Fhir.Model;

namespace FHIRPackage.ModelsBuilder;

public class PollRequestBundleBuilder
{
    private readonly Bundle _bundle;

    public PollRequestBundleBuilder()
    {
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
    
    
    public PollRequestBundleBuilder AddTask(Hl7.Fhir.Model.Task task, string providerLicense)
    {
        _bundle.Entry.Add(new Bundle.EntryComponent()
        {
            FullUrl = $"http://{providerLicense}.dhamani.om/Task/{task.Id}",
            Resource = task
        });
        return this;
    }
    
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

    public Bundle Build()
    {
        return _bundle;
    }
}
