/*
 * Builds a FHIR Patient through chained calls that each return the builder, and Build hands back
 * the same instance those calls changed. Set methods replace a single field. Add methods append to
 * a list field, creating the list when it is null, so calling an Add method twice yields two
 * entries. Most methods turn plain strings into codings, periods or references. AddContact also
 * parses the telecom system by name and throws on an unknown one.
 */
using Hl7.Fhir.Model;

namespace FHIRPackage.ModelsBuilder
{
    public class PatientBuilder
    {
        private readonly Patient _patient;

        public PatientBuilder()
        {
            _patient = new Patient();
        }

        public PatientBuilder SetId(string id)
        {
            _patient.Id = id;
            return this;
        }

        public PatientBuilder SetActive(bool isActive)
        {
            _patient.Active = isActive;
            return this;
        }

        /// <summary>
        /// The type is set only when both typeSystem and typeCode are non-null. The display
        /// argument is used only in the country extension. countrySystem, countryCode and display
        /// are ignored unless isPassport is true and both country values are non-empty.
        /// </summary>
        public PatientBuilder AddIdentifier(string system, string value, string countrySystem, string countryCode, string typeSystem, string typeCode, string display, bool isPassport = false)
        {
            if (_patient.Identifier == null)
                _patient.Identifier = new List<Identifier>();

            var identifier = new Identifier
            {
                System = system,
                Value = value,
                Type = typeSystem != null && typeCode != null ? new CodeableConcept(typeSystem, typeCode) : null
            };

            // only for passports,  we need to extend the country of issuance - because passports are issued by countries
            // -- other identification types are issued by ministries or departments
            if (isPassport && !string.IsNullOrEmpty(countrySystem) && !string.IsNullOrEmpty(countryCode))
            {
                var countryOfIssuance = new Extension
                {
                    Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-country",
                    Value = new CodeableConcept
                    {
                        Coding = new List<Coding>
                        {
                            new  Coding
                            {
                                System = countrySystem,
                                Code = countryCode,
                                Display = display
                            }
                        }
                    }
                };
                // A new list is assigned, so the identifier carries only this country extension.
                identifier.Extension = new List<Extension>() { countryOfIssuance };
            }
            _patient.Identifier.Add(identifier);
            return this;
        }

        /// <summary>
        /// Text joins at most the first two given names with the family name and skips null or
        /// empty parts. For example, given Sam, Lee, Kim with family Roe gives "Sam Lee Roe"; Kim
        /// stays in Given but not in Text. A null given array makes Take throw.
        /// </summary>
        public PatientBuilder AddName(string family, string[] given, string[] prefix, string[] suffix,
            HumanName.NameUse use = HumanName.NameUse.Official, string periodEnd = null)
        {
            if (_patient.Name == null)
                _patient.Name = new List<HumanName>();

            var name = new HumanName
            {
                Use = use,
                Text = string.Join(" ", given.Take(2).Append(family).Where(part => !string.IsNullOrEmpty(part))),
                Family = family,
                Given = given,
                Prefix = prefix,
                Suffix = suffix,
                Period = periodEnd != null ? new Period { End = periodEnd } : null
            };

            _patient.Name.Add(name);
            return this;
        }

        // builder for telecom
        public PatientBuilder AddTelecom(ContactPoint.ContactPointSystem system, string value, ContactPoint.ContactPointUse use, string periodEnd = null)
        {
            // The Period is set only when periodEnd is non-null, so a contact point without an end
            // date carries no period.
            if (_patient.Telecom == null)
                _patient.Telecom = new List<ContactPoint>();

            _patient.Telecom.Add(new ContactPoint
            {
                System = system,
                Value = value,
                Use = use,
                Period = periodEnd != null ? new Period { End = periodEnd } : null
            });
            return this;
        }
        
        public PatientBuilder SetGender(AdministrativeGender gender)
        {
            _patient.Gender = gender;
            return this;
        }

        public PatientBuilder SetBirthDate(string birthDate)
        {
            // The string is stored as passed, with no parsing or format check here.
            _patient.BirthDate = birthDate;
            return this;
        }

        // add address builder
        public PatientBuilder AddAddress(string[] line, string city, string state, string postalCode, string country,
            Address.AddressUse use = Address.AddressUse.Home, Address.AddressType type = Address.AddressType.Both, string periodStart = null)
        {
            // A Period is always attached. When periodStart is null, that period simply has no
            // start.
            if (_patient.Address == null)
                _patient.Address = new List<Address>();

            _patient.Address.Add(new Address
            {
                Use = use,
                Type = type,
                Line = line,
                City = city,
                State = state,
                PostalCode = postalCode,
                Country = country,
                Period = new Period
                {
                    Start = periodStart
                }
            });
            return this;
        }

        // add status maritial builder
        public PatientBuilder SetMaritalStatus(string system, string code, string display)
        {
            // The display is used both as the coding display and as the concept text. Any earlier
            // marital status is replaced.
            _patient.MaritalStatus = new CodeableConcept
            {
                Coding = new List<Coding>
                {
                    new Coding
                    {
                        System = system,
                        Code = code,
                        Display = display
                    }
                },
                Text = display
            };

            return this;
        }

        // setter for multiple birth
        public PatientBuilder SetMultipleBirth(bool multipleBirth)
        {
            // Stored as the boolean form of multiple birth, so no birth order is recorded.
            _patient.MultipleBirth = new FhirBoolean(multipleBirth);
            return this;
        }

        // builder for communication
        public PatientBuilder AddCommunication(string system, string code, string display, bool preferred)
        {
            // As in SetMaritalStatus, the display doubles as the concept text.
            if (_patient.Communication == null)
                _patient.Communication = new List<Patient.CommunicationComponent>();

            _patient.Communication.Add(new Patient.CommunicationComponent
            {
                Language = new CodeableConcept
                {
                    Coding = new List<Coding>
                    {
                        new Coding
                        {
                            System = system,
                            Code = code,
                            Display = display
                        }
                    },
                    Text = display
                },
                Preferred = preferred
            });

            return this;
        }

        // builder for contact 
        public PatientBuilder AddContact(
            string relationshipSystem, string relationshipCode, string relationshipDisplay,
            string family, string[] given,
            string telecomSystem, string telecomValue,
            string addressLine, string city, string state, string postalCode, string country,
            string contactPeriodStart = null, AdministrativeGender? gender = null, string organizationDisplay = null)
        {
            // Adds one contact with a single relationship coding, a name holding only family and
            // given, one telecom, and one single-line address. The telecom system is parsed by
            // name ignoring case, so "phone" becomes Phone. An unknown name throws after the
            // Contact list is created but before the contact is added.
            if (_patient.Contact == null)
                _patient.Contact = new List<Patient.ContactComponent>();

            _patient.Contact.Add(new Patient.ContactComponent
            {
                Relationship = new List<CodeableConcept>
                {
                    new CodeableConcept
                    {
                        Coding = new List<Coding>
                        {
                            new Coding
                            {
                                System = relationshipSystem,
                                Code = relationshipCode,
                                Display = relationshipDisplay
                            }
                        },
                        Text = relationshipDisplay
                    }
                },
                Name = new HumanName
                {
                    Family = family,
                    Given = given
                },
                Telecom = new List<ContactPoint>
                {
                    new ContactPoint
                    {
                        System = Enum.Parse<ContactPoint.ContactPointSystem>(telecomSystem, true),
                        Value = telecomValue,
                        Use = ContactPoint.ContactPointUse.Mobile
                    }
                },
                Address = new Address
                {
                    Line = new[] { addressLine },
                    City = city,
                    State = state,
                    PostalCode = postalCode,
                    Country = country,
                    Period = new Period
                    {
                        Start = contactPeriodStart
                    }
                },
                Gender = gender,
                Organization = organizationDisplay != null ? new ResourceReference()
                {
                    Display = organizationDisplay
                } : null
            });

            return this;
        }

        // builder for General pactioner
        // add general practitioner and managing organization
        public PatientBuilder AddGeneralPractitioner(string reference, string display)
        {
            // Appends a practitioner reference, so repeated calls add several practitioners.
            if (_patient.GeneralPractitioner == null)
                _patient.GeneralPractitioner = new List<ResourceReference>();

            _patient.GeneralPractitioner.Add(new ResourceReference
            {
                Reference = reference,
                Display = display
            });

            return this;
        }

        public PatientBuilder SetManagingOrganization(string reference, string display)
        {
            // Unlike the Add methods, this replaces any managing organization set earlier.
            _patient.ManagingOrganization = new ResourceReference
            {
                Reference = reference,
                Display = display
            };

            return this;
        }

        // builder for Link
        public PatientBuilder AddLink(string otherReference, string display, Patient.LinkType type)
        {
            // Appends a link pointing to the other patient reference with the given link type.
            if (_patient.Link == null)
                _patient.Link = new List<Patient.LinkComponent>();

            _patient.Link.Add(new Patient.LinkComponent
            {
                Other = new ResourceReference
                {
                    Reference = otherReference,
                    Display = display
                },
                Type = type
            });

            return this;
        }

        public Patient Build()
        {
            return _patient;
        }
    }
}
