// DhamaniStub: stand-in for the FHIR R4 server (see Program.cs): an in-memory store of resources by type and id.
using Hl7.Fhir.Model;

namespace DhamaniStub;

public class FhirStore
{
    private readonly Dictionary<string, Dictionary<string, Resource>> _resources = new();
    private readonly object _lock = new();

    public Resource Create(string type, Resource resource) => Update(type, Guid.NewGuid().ToString(), resource);

    public Resource? Read(string type, string id)
    {
        lock (_lock)
        {
            return _resources.TryGetValue(type, out var byId) && byId.TryGetValue(id, out var resource) ? resource : null;
        }
    }

    public Resource Update(string type, string id, Resource resource)
    {
        lock (_lock)
        {
            var version = Read(type, id) is { } stored ? int.Parse(stored.Meta.VersionId) + 1 : 1;
            DropEmptyStrings(resource);
            resource.Id = id;
            resource.Meta ??= new Meta();
            resource.Meta.VersionId = version.ToString();
            resource.Meta.LastUpdated = DateTimeOffset.UtcNow;
            if (!_resources.TryGetValue(type, out var byId))
            {
                _resources[type] = byId = new Dictionary<string, Resource>();
            }
            byId[id] = resource;
            return resource;
        }
    }

    // Like a FHIR server, the store keeps no empty string ("" is not a FHIR value): such an element is left out.
    private static void DropEmptyStrings(Base element)
    {
        foreach (var child in element.EnumerateElements().SelectMany(e => e.Value as IEnumerable<Base> ?? [(Base)e.Value]))
        {
            if (child is PrimitiveType { ObjectValue: "" } primitive)
            {
                primitive.ObjectValue = null;
            }
            else
            {
                DropEmptyStrings(child);
            }
        }
    }

    public void Delete(string type, string id)
    {
        lock (_lock)
        {
            if (_resources.TryGetValue(type, out var byId))
            {
                byId.Remove(id);
            }
        }
    }

    /// <summary>A searchset of the type, filtered by identifier=system|value when given.</summary>
    public Bundle Search(string type, string? identifier)
    {
        lock (_lock)
        {
            var all = _resources.TryGetValue(type, out var byId) ? byId.Values.ToList() : [];
            // Only the identifier parameter filters here, and every match comes back in one page;
            // a FHIR server also pages results and applies its other search parameters, which this
            // stub ignores.
            var found = identifier == null ? all : all.Where(r => HasIdentifier(r, identifier)).ToList();
            return new Bundle
            {
                Id = Guid.NewGuid().ToString(),
                Type = Bundle.BundleType.Searchset,
                Total = found.Count,
                Entry = found.Select(r => new Bundle.EntryComponent { FullUrl = $"{type}/{r.Id}", Resource = r }).ToList()
            };
        }
    }

    private static bool HasIdentifier(Resource resource, string identifier)
    {
        var parts = identifier.Split('|', 2);
        // For "|value" the system becomes "" and matches no identifier, whereas FHIR token search
        // reads it as an identifier with no system.
        var (system, value) = parts.Length == 2 ? (parts[0], parts[1]) : (null, parts[0]);
        var identifiers = resource.EnumerateElements().Where(e => e.Key == "identifier").Select(e => e.Value)
            .SelectMany(v => v as IEnumerable<Base> ?? [(Base)v]).OfType<Identifier>();
        return identifiers.Any(i => (system == null || i.System == system) && i.Value == value);
    }

    public CapabilityStatement Metadata()
    {
        lock (_lock)
        {
            return new CapabilityStatement
            {
                Status = PublicationStatus.Active,
                Date = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd"),
                Kind = CapabilityStatementKind.Instance,
                FhirVersion = FHIRVersion.N4_0_1,
                Format = ["json"],
                Rest =
                [
                    new CapabilityStatement.RestComponent
                    {
                        Mode = CapabilityStatement.RestfulCapabilityMode.Server,
                        Resource = _resources.Keys.Order().Select(type => new CapabilityStatement.ResourceComponent { Type = type }).ToList()
                    }
                ]
            };
        }
    }

    /// <summary>ValueSet/$validate-code: is the code of that system in the stored ValueSet with that url? Answers result and message.</summary>
    public Parameters ValidateCode(Parameters parameters)
    {
        var code = parameters.GetSingleValue<Code>("code")?.Value;
        var system = parameters.GetSingleValue<FhirUri>("system")?.Value;
        var url = parameters.GetSingleValue<FhirUri>("url")?.Value;
        var valueSet = Search("ValueSet", null).Entry.Select(e => (ValueSet)e.Resource).FirstOrDefault(v => v.Url == url);
        // Only codes listed in compose.include concepts or in a stored expansion count; include
        // filters, value set imports and excludes, which a terminology server evaluates, are not
        // looked at.
        var known = valueSet?.Compose?.Include.Any(i => i.System == system && i.Concept.Any(c => c.Code == code)) == true
                    || valueSet?.Expansion?.Contains.Any(c => c.System == system && c.Code == code) == true;
        var message = valueSet == null ? $"ValueSet {url} is not known." : $"{system}#{code} is {(known ? "" : "not ")}in {url}.";
        return new Parameters().Add("result", new FhirBoolean(known)).Add("message", new FhirString(message));
    }
}
