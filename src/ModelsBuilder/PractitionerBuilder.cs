/*
 * Fluent builder that fills in one HL7 FHIR Practitioner. Each setter changes the single instance
 * held in the builder and returns the builder, so calls can be chained in any order before Build.
 * The Set* and Add* methods for identifiers, telecom and qualifications append to lists that are
 * created on first use. Profile and name replace whatever was set before.
 */
using Hl7.Fhir.Model;

namespace FHIRPackage.ModelsBuilder;
    
public class PractitionerBuilder
{
    /// <summary>
    /// Created in the constructor and handed out by Build. It is never copied.
    /// </summary>
    private Hl7.Fhir.Model.Practitioner _practitioner;

    public PractitionerBuilder()
    {
        _practitioner = new Hl7.Fhir.Model.Practitioner();
    }

    public PractitionerBuilder SetId(string id)
    {
        _practitioner.Id = id;
        return this;
    }

    /// <summary>
    /// Replaces the whole profile list with just this one profile. Calling it twice keeps only the
    /// last profile.
    /// </summary>
    public PractitionerBuilder SetMetaProfile(string profile)
    {
        if (_practitioner.Meta == null)
        {
            _practitioner.Meta = new Meta();
        }
        _practitioner.Meta.Profile = new List<string> { profile };
        return this;
    }

    /// <summary>
    /// Appends a new identifier on each call. A type coding is added only when both typeSystem and
    /// typeCode are non-empty. typeDisplay alone is ignored.
    /// </summary>
    public PractitionerBuilder SetIdentifier(string system, string value, string typeSystem = null, string typeCode = null, string typeDisplay = null)
    {
        if (_practitioner.Identifier == null)
        {
            _practitioner.Identifier = new List<Identifier>();
        }
        var identifier = new Identifier
        {
            System = system,
            Value = value
        };
        if (!string.IsNullOrEmpty(typeSystem) && !string.IsNullOrEmpty(typeCode))
        {
            identifier.Type = new CodeableConcept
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
            };
        }
        _practitioner.Identifier.Add(identifier);
        return this;
    }

    public PractitionerBuilder SetActive(bool isActive)
    {
        _practitioner.Active = isActive;
        return this;
    }

    /// <summary>
    /// Replaces any earlier name with one official HumanName. The Text is built as family plus the
    /// Arabic family in brackets, so family "Doe" and arabicFamily "D" give "Doe (D)".
    /// </summary>
    public PractitionerBuilder SetName(string family, string arabicFamily,  params string[] given)
    {
        _practitioner.Name = new List<HumanName>
        {
            new HumanName
            {
                Family = family,
                Given = given,
                Text = family + " (" + arabicFamily+")",
                Use = Hl7.Fhir.Model.HumanName.NameUse.Official
            }
        };
        return this;
    }

    /// <summary>
    /// Appends a contact point on each call. Use is Work unless the caller gives another use.
    /// </summary>
    public PractitionerBuilder SetTelecom(ContactPoint.ContactPointSystem system, string value, ContactPoint.ContactPointUse use = ContactPoint.ContactPointUse.Work)
    {
        if (_practitioner.Telecom == null)
        {
            _practitioner.Telecom = new List<ContactPoint>();
        }
        _practitioner.Telecom.Add(new ContactPoint
        {
            System = system,
            Value = value,
            Use = use
        });
        return this;
    }

    public PractitionerBuilder SetGender(AdministrativeGender gender)
    {
        _practitioner.Gender = gender;
        return this;
    }

    public PractitionerBuilder SetBirthDate(string birthDate)
    {
        // The string is stored unchanged. No format check is done here.
        _practitioner.BirthDate = birthDate;
        return this;
    }

    /// <summary>
    /// Appends one qualification on each call. All of its codings share codeSystem, in this order:
    /// role, then specialty, then sub-specialty when both the sub-specialty code and display are
    /// non-empty. The period start is the builder's local date at the time of the call, in
    /// yyyy-MM-dd form.
    /// </summary>
    public PractitionerBuilder AddQualification(string codeSystem, string roleCode, string roleDisplay, string specialtyCode, string specialtyDisplay, string subSpecialtyCode = null, string subSpecialtyDisplay = null)
    {
        if (_practitioner.Qualification == null)
        {
            _practitioner.Qualification = new List<Practitioner.QualificationComponent>();
        }

        // Create the qualification component for the role
        var qualification = new Practitioner.QualificationComponent
        {
            Code = new CodeableConcept(codeSystem, roleCode, roleDisplay),
            Period = new Period
            {
                Start = DateTimeOffset.Now.ToString("yyyy-MM-dd")
            }
        };

        // Add the specialty coding
        var specialtyConcept = new CodeableConcept(codeSystem, specialtyCode, specialtyDisplay);
        // The CodeableConcept(system, code, display) constructor makes a concept with one coding,
        // so this adds the specialty as a second coding on the role concept.
        qualification.Code.Coding.AddRange(specialtyConcept.Coding);

        // Add sub-specialty if provided
        if (!string.IsNullOrEmpty(subSpecialtyCode) && !string.IsNullOrEmpty(subSpecialtyDisplay))
        {
            var subSpecialtyConcept = new CodeableConcept(codeSystem, subSpecialtyCode, subSpecialtyDisplay);
            qualification.Code.Coding.AddRange(subSpecialtyConcept.Coding);
        }

        _practitioner.Qualification.Add(qualification);

        return this;
    }

    /// <summary>
    /// Returns the live instance, so setters called after Build still change it.
    /// </summary>
    public Hl7.Fhir.Model.Practitioner Build()
    {
        return _practitioner;
    }
}
