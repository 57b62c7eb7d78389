/*
 * Builds a FHIR Organization whose profile is chosen once in the constructor: the insurer profile
 * when isInsurer is true, the provider profile otherwise. Add methods append to list fields,
 * creating each list when it is null. Set methods overwrite single values. Every method returns
 * the builder, and Build returns the same object they changed.
 */
using Hl7.Fhir.Model;
using static Hl7.Fhir.Model.Contract;

namespace FHIRPackage.ModelsBuilder
{
    public class OrganizationBuilder
    {
        private readonly Organization _organization;

        //to check the profile isInsurer
        public OrganizationBuilder(bool isInsurer = false)
        {
            _organization = new Organization
            {
                Meta = new Meta
                {
                    Profile = new List<string>
                    {
                        isInsurer
                            ? "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/insurer-organization|1.0.0"
                            : "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/provider-organization|1.0.0"
                    }
                }
            };
        }

        /// <summary>
        /// The identifier gets a type only when both typeSystem and typeCode are non-null.
        /// Otherwise Type is null and only system and value are kept.
        /// </summary>
        public OrganizationBuilder AddIdentifier(string system, string value, string typeSystem, string typeCode)
        {
            if (_organization.Identifier == null)
                _organization.Identifier = new List<Identifier>();

            var identifier = new Identifier
            {
                System = system,
                Value = value,
                Type = typeSystem != null && typeCode != null ? new CodeableConcept(typeSystem, typeCode) : null
            };

            _organization.Identifier.Add(identifier);
            return this;
        }

        public OrganizationBuilder SetActive(bool isActive)
        {
            _organization.Active = isActive;
            return this;
        }

        public OrganizationBuilder AddType(string system, string code)
        {
            if (_organization.Type == null)
                _organization.Type = new List<CodeableConcept>();

            // The coding is added without a display.
            _organization.Type.Add(new CodeableConcept(system, code, null));
            return this;
        }

        public OrganizationBuilder SetName(string name)
        {
            _organization.Name = name;
            return this;
        }

        public OrganizationBuilder AddTelecom(ContactPoint.ContactPointSystem system, string value,
            ContactPoint.ContactPointUse use)
        {
            if (_organization.Telecom == null)
                _organization.Telecom = new List<ContactPoint>();

            _organization.Telecom.Add(new ContactPoint
            {
                System = system,
                Value = value,
                Use = use
            });
            return this;
        }

        /// <summary>
        /// The use string is parsed by enum name ignoring case, so "work" becomes Work. An unknown
        /// name throws before the address is added, though the Address list may already have been
        /// created.
        /// </summary>
        public OrganizationBuilder AddAddress(string use, List<string> line, string city, string state, string postalCode,
            string country)
        {
            if (_organization.Address == null)
                _organization.Address = new List<Address>();

            _organization.Address.Add(new Address
            {
                Use = Enum.Parse<Address.AddressUse>(use, true),
                Line = line,
                City = city,
                State = state,
                PostalCode = postalCode,
                Country = country
            });
            return this;
        }

        public Organization Build()
        {
            return _organization;
        }
    }
}
