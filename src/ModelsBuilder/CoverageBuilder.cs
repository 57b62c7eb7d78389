/*
 * Builds a FHIR Coverage resource step by step. The constructor gives it a new GUID id and the
 * coverage profile. Set methods replace a single field or a whole list, and Add methods create a
 * list on first use and append to it. Build returns the same Coverage instance the builder has
 * been changing, so calls made after Build still alter it. When the result is passed to
 * ClaimRequestBundleBuilder.AddCoverage, its Meta is replaced with the same profile and the bundle
 * entry is keyed by that method's id argument rather than this GUID.
 */
using Hl7.Fhir.Model;
using System;

namespace FHIRPackage.ModelsBuilder
{
    public class CoverageBuilder
    {
        private readonly Coverage _coverage;

        public CoverageBuilder()
        {
            _coverage = new Coverage
            {
                Id = Guid.NewGuid().ToString(),
                Meta = new Meta
                {
                    Profile = new System.Collections.Generic.List<string>
                    {
                        "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/coverage|1.0.0"
                    }
                }
            };
        }

        /// <summary>
        /// Replaces the whole identifier list with this one entry, so calling it twice keeps only
        /// the last identifier. use is parsed as a FHIR literal code of IdentifierUse, and the type
        /// coding uses the HL7 v2 table 0203 identifier-type system.
        /// </summary>
        public CoverageBuilder SetIdentifier(string system, string value, string use, string typeCode, string typeDisplay)
        {
            var identifier =new Identifier
            {
                System = system,
                Value = value,
                Use = Hl7.Fhir.Utility.EnumUtility.ParseLiteral<Identifier.IdentifierUse>(use),
                Type = new CodeableConcept
                {
                    Coding = new System.Collections.Generic.List<Coding>
                    {
                        new Coding { System = "http://terminology.hl7.org/CodeSystem/v2-0203", Code = typeCode, Display = typeDisplay }
                    }
                }
            };
            _coverage.Identifier = new System.Collections.Generic.List<Identifier> { identifier };
            return this;
        }


        public CoverageBuilder SetStatus(FinancialResourceStatusCodes status)
        {
            _coverage.Status = status;
            return this;
        }

        public CoverageBuilder SetType(string system, string code, string display)
        {
            _coverage.Type = new CodeableConcept
            {
                Coding = new System.Collections.Generic.List<Coding>
                {
                    new Coding
                    {
                        System = system,
                        Code = code,
                        Display = display
                    }
                }
            };
            return this;
        }
        /// <summary>
        /// Policy holder, subscriber and beneficiary are stored as reference strings exactly as
        /// given, with no check that they point at a resource in the bundle.
        /// </summary>
        public CoverageBuilder SetPolicyHolder(string policyHolderReference)
        {
            _coverage.PolicyHolder = new ResourceReference(policyHolderReference);
            return this;
        }

        public CoverageBuilder SetSubscriberId(string subscriberId)
        {
            _coverage.SubscriberId = subscriberId;
            return this;
        }

        public CoverageBuilder SetSubscriber(string subscriberReference)
        {
            _coverage.Subscriber = new ResourceReference(subscriberReference);
            return this;
        }

        public CoverageBuilder SetBeneficiary(string beneficiaryReference)
        {
            _coverage.Beneficiary = new ResourceReference(beneficiaryReference);
            return this;
        }

        /// <summary>
        /// Joins organizationUrl and organizationId with one slash, so Organization and 42 give
        /// Organization/42. A trailing slash on organizationUrl would produce a double slash.
        /// </summary>
        public CoverageBuilder AddPayor(string organizationUrl, string organizationId)
        {
            if (_coverage.Payor == null)
            {
                _coverage.Payor = new System.Collections.Generic.List<ResourceReference>();
            }
            _coverage.Payor.Add(new ResourceReference
            {
                Reference = (organizationUrl + "/" + organizationId)
            });
            return this;
        }

        public CoverageBuilder SetRelationship(string system, string code, string display)
        {
            _coverage.Relationship = new CodeableConcept
            {
                Coding = new System.Collections.Generic.List<Coding>
                {
                    new Coding
                    {
                        System = system,
                        Code = code,
                        Display = display
                    }
                }
            };
            return this;
        }

        /// <summary>
        /// Only the date part of start and end is kept.
        /// </summary>
        public CoverageBuilder SetPeriod(DateTime start, DateTime end)
        {
            _coverage.Period = new Period
            {
                Start = start.ToString("yyyy-MM-dd"),  
                End = end.ToString("yyyy-MM-dd")        
            };
            return this;
        }

        /// <summary>
        /// name is written both as the coding display and as the class Name, while value becomes
        /// the class value.
        /// </summary>
        public CoverageBuilder AddClassComponent(string system, string code, string value, string name)
        {
            if (_coverage.Class == null)
            {
                _coverage.Class = new System.Collections.Generic.List<Coverage.ClassComponent>();
            }
            _coverage.Class.Add(new Coverage.ClassComponent
            {
                Type = new CodeableConcept
                {
                    Coding = new System.Collections.Generic.List<Coding>
                    {
                        new Coding
                        {
                            System = system,
                            Code = code,
                            Display = name
                        }
                    }
                },
                Value = value,
                Name = name
            });
            return this;
        }

        /// <summary>
        /// Stores the component object itself, so later changes made through its
        /// CostToBeneficiaryComponentBuilder still show up here.
        /// </summary>
        public CoverageBuilder AddCostToBeneficiary(Coverage.CostToBeneficiaryComponent costToBeneficiaryComponent)
        {
            if (_coverage.CostToBeneficiary == null)
            {
                _coverage.CostToBeneficiary = new System.Collections.Generic.List<Coverage.CostToBeneficiaryComponent>();
            }
            _coverage.CostToBeneficiary.Add(costToBeneficiaryComponent);
            return this;
        }

        public CoverageBuilder SetDependent(string dependent)
        {
            _coverage.Dependent = dependent;
            return this;
        }

        public CoverageBuilder SetOrder(int order)
        {
            _coverage.Order = order;
            return this;
        }

        public CoverageBuilder SetNetwork(string network)
        {
            _coverage.Network = network;
            return this;
        }

        /// <summary>
        /// Adds a relative Contract/{contractId} reference with the same fixed display text for
        /// every contract.
        /// </summary>
        public CoverageBuilder AddContract(string contractId)
        {
            if (_coverage.Contract == null)
            {
                _coverage.Contract = new System.Collections.Generic.List<ResourceReference>();
            }
            _coverage.Contract.Add(new ResourceReference
            {
                Reference = $"Contract/{contractId}",
                Display = "Coverage Contract"
            });
            return this;
        }

        public Coverage Build()
        {
            return _coverage;
        }
    }
}
