/*
 * Builds a FHIR Encounter step by step. The constructor seeds a GUID id, a Finished status and an
 * ambulatory class so these required fields are never empty. Each setter then overwrites one field
 * and returns the builder for chaining. Build returns the same instance the setters changed, so
 * calls made after Build still alter it.
 */
using Hl7.Fhir.Model;

namespace FHIRPackage.ModelsBuilder;

public class EncounterBuilder
{
    private Encounter _encounter;

    public EncounterBuilder()
    {
        _encounter = new Encounter
        {
            Id = Guid.NewGuid().ToString(),

            // default values because they are required
            Status = Encounter.EncounterStatus.Finished,
            Class = new Coding
            {
                System = "http://terminology.hl7.org/CodeSystem/v3-ActCode",
                Code = "AMB",
                Display = "ambulatory"
            }
        };
    }

    // pass them all to the builder and build the object
    public EncounterBuilder SetId(string id)
    {
        // Replaces the GUID the constructor assigned.
        _encounter.Id = id;
        return this;
    }

    public EncounterBuilder SetStatus(Encounter.EncounterStatus status)
    {
        _encounter.Status = status;
        return this;
    }

    public EncounterBuilder SetClass(string system, string code, string display)
    {
        // Replaces the default ambulatory coding entirely, so all three values should be given.
        _encounter.Class = new Coding
        {
            System = system,
            Code = code,
            Display = display
        };
        return this;
    }

    public EncounterBuilder SetSubject(string patientReference)
    {
        _encounter.Subject = new ResourceReference(patientReference);
        return this;
    }

    /// <summary>
    /// Only the calendar day is kept: a start at 14:30 becomes its yyyy-MM-dd string, and the time
    /// and zone are dropped.
    /// </summary>
    public EncounterBuilder SetPeriod(DateTime start, DateTime end)
    {
        _encounter.Period = new Period
        {
            Start = start.ToString("yyyy-MM-dd"),
            End = end.ToString("yyyy-MM-dd")
        };
        return this;
    }

    public EncounterBuilder SetServiceProvider(string serviceProviderReference)
    {
        _encounter.ServiceProvider = new ResourceReference(serviceProviderReference);
        return this;
    }

    public EncounterBuilder SetMetaProfile(string profileUrl)
    {
        // Replaces the whole Meta, so an earlier profile or other meta data is lost.
        _encounter.Meta = new Meta
        {
            Profile = new List<string> { profileUrl }
        };
        return this;
    }

    /// <summary>
    /// Appends one identifier carrying a single type coding. The list is created on first use, so
    /// two calls give two identifiers.
    /// </summary>
    public EncounterBuilder AddIdentifier(string system, string value, string typeSystem, string typeCode, string typeDisplay)
    {
        if (_encounter.Identifier == null)
        {
            _encounter.Identifier = new List<Identifier>();
        }

        _encounter.Identifier.Add(new Identifier
        {
            System = system,
            Value = value,
            Type = new CodeableConcept
            {
                Coding = new List<Coding>
                {
                    new Coding
                    {
                        System = typeSystem,
                        Code = typeCode,
                        Display = typeDisplay
                    }
                }
            }
        });
        return this;
    }

    public Encounter Build()
    {
        return _encounter;
    }
}
