/*
 * Fluent builder for one HL7 FHIR Task that carries the fixed task profile from construction
 * onward. Most setters replace a single field. SetIdentifier keeps exactly one identifier, and
 * AddInput appends typed input parameters, converting each value by its runtime type. Build
 * returns the same instance the setters changed.
 */
using Hl7.Fhir.Model;
using Task = Hl7.Fhir.Model.Task;

namespace FHIRPackage.ModelsBuilder;

public class TaskBuilder
{
    private readonly Task _task;

    public TaskBuilder(string id)
    {
        _task = new Task
        {
            Id = id,
            Meta = new Meta { Profile = new[] { "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/task|1.0.0" } }

        };
    }

    /// <summary>
    /// The list is cleared first, so repeated calls leave only the last identifier.
    /// </summary>
    public TaskBuilder SetIdentifier(string system, string value, Identifier.IdentifierUse use = Identifier.IdentifierUse.Official)
    {
        _task.Identifier.Clear();
        _task.Identifier.Add(new Identifier
        {
            System = system,
            Value = value,
            Use = use
        });
        return this;
    }
    public TaskBuilder SetStatus(Task.TaskStatus status)
    {
        _task.Status = status;
        return this;
    }

    public TaskBuilder SetIntent(Task.TaskIntent intent)
    {
        _task.Intent = intent;
        return this;
    }

    public TaskBuilder SetPriority(RequestPriority priority)
    {
        _task.Priority = priority;
        return this;
    }

    public TaskBuilder SetCode(string system, string code, string display)
    {
        var coding = new Coding
        {
            System = system,
            Code = code,
            Display = display
        };
        _task.Code = new CodeableConcept
        {
            Coding = new List<Coding> { coding }
        };
        return this;
    }

    public TaskBuilder SetFocus(string resourceType,string system, string value)
    {
        _task.Focus = new ResourceReference
        {
            Type = resourceType,
            Identifier = new Identifier
            {
                System = system,
                Value = value
            }
        };
        return this;
    }

    public TaskBuilder SetReasonCode(string system, string code)
    {
        _task.ReasonCode = new CodeableConcept
        {
            Coding = new List<Coding>
            {
                new Coding
                {
                    System = system,
                    Code = code
                }
            }
        };
        return this;
    }

    public TaskBuilder SetAuthoredOn(DateTime authoredOn)
    {
        // The K specifier depends on DateTime.Kind: a UTC value ends in "Z", a Local value ends in
        // its offset such as "+04:00", and an Unspecified value gets no zone at all.
        _task.AuthoredOn = authoredOn.ToString("yyyy-MM-ddTHH:mm:ssK");
        return this;
    }
    
    public TaskBuilder SetLastModified(DateTime lastModified)
    {
        _task.LastModified = lastModified.ToString("yyyy-MM-ddTHH:mm:ssK");
        return this;
    }
    
    public TaskBuilder SetRequester(string reference)
    {
        // Uses the ResourceReference constructor that sets Reference. SetOwner sets the same field
        // through an initializer.
        _task.Requester = new ResourceReference(reference);
        return this;
    }

    public TaskBuilder SetOwner(string reference)
    {
        _task.Owner = new ResourceReference
        {
            Reference = reference
        };
        return this;
    }


    /// <summary>
    /// Each call appends an input whose type is a single coding built from system, code and
    /// display. The value is converted by its runtime type: a string becomes a FHIR Code, an int
    /// becomes a PositiveInt, and a FhirDateTime or Period is stored directly.
    /// </summary>
    public TaskBuilder AddInput(string system, string code, string display, object value)
    {
        var coding = new Coding { System = system, Code = code, Display = display };
        var inputComponent = new Task.ParameterComponent
        {
            Type = new CodeableConcept { Coding = new List<Coding> { coding } },
        };

        switch (value)
        {
            case string strValue:
                inputComponent.Value = new Code(strValue);
                break;
            case int intValue:
                inputComponent.Value = new PositiveInt(intValue);
                break;
            case FhirDateTime dateValue:
                inputComponent.Value = dateValue;
                break;
            // The caller's Period object is changed in place: Start and End are re-parsed and
            // written back before it is stored.
            case Period periodValue:
                // Explicitly set the Start and End properties with the formatted date strings
                periodValue.StartElement = new FhirDateTime(FormatDate(periodValue.Start));
                periodValue.EndElement = new FhirDateTime(FormatDate(periodValue.End));
                inputComponent.Value = periodValue;
                break;
            default:
                // Any other type throws ArgumentException. A null value also reaches this arm,
                // where value.GetType() throws NullReferenceException.
                throw new ArgumentException("Unsupported value type: " + value.GetType().Name);
        }

        _task.Input.Add(inputComponent);
        return this;
    }

    /// <summary>
    /// Parses with DateTime.TryParse under the current culture and rewrites the value with
    /// milliseconds and offset. A string that cannot be parsed is returned unchanged.
    /// </summary>
    private string FormatDate(string date)
    {
        if (DateTime.TryParse(date, out var parsedDate))
        {
            return parsedDate.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
        }
        return date; // Return the original date if parsing fails
    }


    public Task Build()
    {
        return _task;
    }
}
