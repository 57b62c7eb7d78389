/*
 * Assembles an HL7 FHIR Claim step by step. The constructor creates one Claim with a default
 * status, type and use. Each fluent method writes into that single instance and returns the
 * builder, so calls can be chained. Scalar setters replace a field outright. The Add methods
 * create their target list on demand and append to it, except the encounter, eligibility-response
 * and prescriber extensions, which are found by URL and overwritten in place. Body site and sub
 * site go onto the first entry of the Item list, so their result depends on whether items were
 * added earlier.
 */
using Hl7.Fhir.Model;
using System;
using System.Collections.Generic;
using FHIRPackage.Dtos;
using System.Linq;

namespace FHIRPackage.ModelsBuilder
{
    public class ClaimBuilder
    {
        /// <summary>
        /// The one Claim that every method changes; it is created in the constructor and never
        /// replaced, so one builder yields one resource and Build does not reset it.
        /// </summary>
        private readonly Claim _claim;
        public ClaimBuilder(string id)
        {
            // Starts from fixed defaults: status Active, a professional claim type from the HL7
            // claim-type code system, and use Preauthorization; SetStatus, SetType and SetUse
            // overwrite them.
            _claim = new Claim
            {
                Id = id,
                Status = FinancialResourceStatusCodes.Active,
                Type = new CodeableConcept("http://terminology.hl7.org/CodeSystem/claim-type", "professional", "Professional"),
                Use = ClaimUseCode.Preauthorization,
            };
        }
        public ClaimBuilder SetId(string id)
        {
            // Overwrites the id given to the constructor; the constructor value stays if this is
            // never called.
            _claim.Id = id;
            return this;
        }

        public ClaimBuilder SetMetaProfile(string profileUrl)
        {
            // Replaces the whole Meta element, so any earlier profile or other Meta content is
            // dropped and the profile list holds exactly one URL.
            _claim.Meta = new Meta
            {
                Profile = new List<string> { profileUrl }
            };
            return this;
        }
        public ClaimBuilder SetStatus(FinancialResourceStatusCodes status)
        {
            _claim.Status = status;
            return this;
        }

        public ClaimBuilder SetType(string system, string code, string display)
        {
            // Builds a new concept with one coding from the three parts and replaces the default
            // professional type set in the constructor.
            _claim.Type = new CodeableConcept(system, code, display);
            return this;
        }
        public ClaimBuilder SetSubType(string system, string code, string display)
        {
            // SubType starts unset, unlike Type; this gives it a single coding built from the
            // three parts.
            _claim.SubType = new CodeableConcept(system, code, display);
            return this;
        }

        public ClaimBuilder SetUse(ClaimUseCode use)
        {
            _claim.Use = use;
            return this;
        }

        public ClaimBuilder SetPatient(string patientReference)
        {
            // The string becomes the reference text as given, for example a relative form such as
            // Patient/123.
            _claim.Patient = new ResourceReference(patientReference);
            return this;
        }

        
        public ClaimBuilder SetCreated(DateTimeOffset createdDate)
        {
            // Formats with milliseconds and the offset from K, so 09:05 at a +04:00 offset ends in
            // 09:05:00.000+04:00 and a zero offset gives +00:00; Created receives this string
            // form, not the DateTimeOffset.
            string formattedDate = createdDate.ToString("yyyy-MM-ddTHH:mm:ss.fffK");
            _claim.Created = formattedDate;
            return this;
        }

        public ClaimBuilder SetInsurer(string insurerReference)
        {
            _claim.Insurer = new ResourceReference(insurerReference);
            return this;
        }

        public ClaimBuilder SetProvider(string providerReference)
        {
            _claim.Provider = new ResourceReference(providerReference);
            return this;
        }

        public ClaimBuilder SetPriority(string system, string code, string display)
        {
            // No priority is set in the constructor; each call replaces any earlier value with one
            // coding.
            _claim.Priority = new CodeableConcept(system, code, display);
            return this;
        }

        public ClaimBuilder SetPayee(string system, string code, string display)
        {
            // Replaces any payee with one that holds only a type concept; no party reference is
            // set here.
            _claim.Payee = new Claim.PayeeComponent
            {
                Type = new CodeableConcept(system, code, display)
            };
            return this;
        }

        public ClaimBuilder AddPriorAuthResponseExtension(string system, string value)
        {
            // Creating the list on demand keeps the Add below from failing when the claim has no
            // extensions yet.
            if (_claim.Extension == null)
            {
                _claim.Extension = new List<Extension>();
            }

            // Always appends, unlike the encounter, eligibility and prescriber methods, so two
            // calls leave two prior-authorization response extensions; the response is identified
            // by system and value rather than by a literal reference.
            _claim.Extension.Add(new Extension
            {
                Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-priorauth-response",
                Value = new ResourceReference
                {
                    Identifier = new Identifier
                    {
                        System = system,
                        Value = value
                    }
                }
            });
            return this;
        }

        public ClaimBuilder AddCareTeam(int sequence, string providerReference, string roleSystem, string roleCode, string qualificationSystem, string qualificationCode)
        {
            if (_claim.CareTeam == null)
            {
                _claim.CareTeam = new List<Claim.CareTeamComponent>();
            }

            // The sequence is stored as given and not checked against other entries; items point
            // at a care team member through this number via CareTeamSequence in AddItems. Role and
            // qualification each get one coding without display text.
            _claim.CareTeam.Add(new Claim.CareTeamComponent
            {
                Sequence = sequence,
                Provider = new ResourceReference
                {
                    Reference = providerReference
                },
                Role = new CodeableConcept
                {
                    Coding = new List<Coding>
                    {
                        new Coding
                        {
                            System = roleSystem,
                            Code = roleCode
                        }
                    }
                },
                Qualification = new CodeableConcept
                {
                    Coding = new List<Coding>
                    {
                        new Coding
                        {
                            System = qualificationSystem,
                            Code = qualificationCode
                        }
                    }
                }
            });
            return this;
        }

        public ClaimBuilder SetBillablePeriod(DateTime start, DateTime end)
        {
            // Only the calendar date of each DateTime is kept, so a start at 14:30 and an end at
            // 09:00 on the same day become identical strings; start is not compared with end.
            _claim.BillablePeriod = new Period
            {
                Start = start.ToString("yyyy-MM-dd"),
                End = end.ToString("yyyy-MM-dd")
            };
            return this;
        }

        public ClaimBuilder AddBodySite(string system, string code, string display)
        {
            if (_claim.Item == null)
            {
                _claim.Item = new List<Claim.ItemComponent>();
            }

            // Try to reuse the first existing item if any
            var item = _claim.Item.FirstOrDefault() ?? new Claim.ItemComponent();
            // Assigning replaces rather than adds, so a second call overwrites the body site set
            // by the first; after AddItems, this lands on the first added item.
            item.BodySite = new CodeableConcept(system, code, display);

            // Ensure the item is added if it is new
            if (!_claim.Item.Contains(item))
            {
                _claim.Item.Add(item);
            }

            return this;
        }

        public ClaimBuilder AddSubSite(string system, string code, string display)
        {
            if (_claim.Item == null)
            {
                _claim.Item = new List<Claim.ItemComponent>();
            }

            // Attempt to reuse the first item if it exists
            var item = _claim.Item.FirstOrDefault() ?? new Claim.ItemComponent();

            // Sub sites accumulate, unlike the body site: each call appends one more concept to
            // the first item's list. If this runs before AddBodySite or AddItems, the item created
            // here becomes Item[0], and later body sites and sub sites attach to it too.
            if (item.SubSite == null)
            {
                item.SubSite = new List<CodeableConcept>();
            }

            item.SubSite.Add(new CodeableConcept(system, code, display));
            
            // Ensure the item is added to the _claim.Item list if it is new
            if (!_claim.Item.Contains(item))
            {
                _claim.Item.Add(item);
            }

            return this;
        }
        public ClaimBuilder AddRelatedClaim(string relationshipSystem, string relationshipCode, string relationshipDisplay, string referenceSystem, string referenceValue)
        {
            if (_claim.Related == null)
            {
                _claim.Related = new List<Claim.RelatedClaimComponent>();
            }

            // The related claim is identified by a business identifier made of system and value,
            // not by a resource reference; each call appends another entry.
            var relatedClaim = new Claim.RelatedClaimComponent
            {
                Relationship = new CodeableConcept(relationshipSystem, relationshipCode, relationshipDisplay),
                Reference = new Identifier
                {
                    System = referenceSystem,
                    Value = referenceValue
                }
            };

            _claim.Related.Add(relatedClaim);
            
            return this; 
        }

        /// <summary>
        /// Every value parameter is optional, and they are applied in a fixed order: coded value,
        /// quantity, attachment, string. Each later non-empty one overwrites Value, so passing
        /// valueCode and valueString together keeps only the string. If none is given, Value stays
        /// unset.
        /// </summary>
        public ClaimBuilder AddSupportingInfo(int sequence, string categorySystem, string categoryCode, string valueSystem = null, string valueCode = null, string valueDisplay = null, Quantity valueQuantity = null, Attachment valueAttachment = null, string valueString = null, string reasonSystem = null, string reasonCode = null, string reasonDisplay = null)
        {
            if (_claim.SupportingInfo == null)
            {
                _claim.SupportingInfo = new List<Claim.SupportingInformationComponent>();
            }

            var supportingInfo = new Claim.SupportingInformationComponent
            {
                Sequence = sequence,
                Category = new CodeableConcept(categorySystem, categoryCode, categoryCode),
            };

            if (!string.IsNullOrEmpty(valueCode))
            {
                supportingInfo.Value = new CodeableConcept
                {
                    Coding = new List<Coding>
                    {
                        new Coding
                        {
                            // With only valueCode set, the coding falls back to the fixed
                            // consultation-type system URL and uses the code as its display, so
                            // code X yields code X with display X.
                            System = valueSystem ?? "http://custom-system.org/CodeSystem/consultation-type",
                            Code = valueCode,
                            Display = valueDisplay ?? valueCode
                        }
                    }
                };
            }

            if (valueQuantity != null)
            {
                supportingInfo.Value = valueQuantity;
            }
            if (valueAttachment != null)
            {
                // Reparses Creation and rewrites it to seconds precision with an offset, changing
                // the caller's Attachment object. Fractional seconds are lost, text without an
                // offset takes the local offset from DateTimeOffset.Parse, and unparseable text
                // throws FormatException before anything is added.
                if(valueAttachment.Creation != null)
                    valueAttachment.Creation = DateTimeOffset.Parse(valueAttachment.Creation).ToString("yyyy-MM-ddTHH:mm:ssK");
                supportingInfo.Value = valueAttachment;
            }
            if (!string.IsNullOrEmpty(valueString))
            {
                supportingInfo.Value = new FhirString(valueString);
            }

            // Reason is set only when both system and code are non-empty; a missing display is
            // allowed and stays null.
            if (!string.IsNullOrEmpty(reasonSystem) && !string.IsNullOrEmpty(reasonCode))
            {
                supportingInfo.Reason = new CodeableConcept
                {
                    Coding = new List<Coding>
                    {
                        new Coding
                        {
                            System = reasonSystem,
                            Code = reasonCode,
                            Display = reasonDisplay
                        }
                    }
                };
            }

            _claim.SupportingInfo.Add(supportingInfo);
            return this;
        }
        
        /// <summary>
        /// Differs from AddSupportingInfo in two ways: the value branches form an else-if chain, so
        /// the first present value wins (a code beats a string, the reverse of the single-entry
        /// method), and the category carries system and code without a display. A null list throws
        /// at the foreach, after the SupportingInfo list may already have been created.
        /// </summary>
        public ClaimBuilder AddSupportingInfos(List<SupportingInfoDto> supportingInfoDtos)
        {
            if (_claim.SupportingInfo == null)
            {
                _claim.SupportingInfo = new List<Claim.SupportingInformationComponent>();
            }

            foreach (var supportingInfoDto in supportingInfoDtos)
            {
                var supportingInfo = new Claim.SupportingInformationComponent
                {
                    Sequence = supportingInfoDto.Sequence,
                    Category = new CodeableConcept(supportingInfoDto.CategorySystem, supportingInfoDto.CategoryCode)
                };

                if (!string.IsNullOrEmpty(supportingInfoDto.ValueCode))
                {
                    supportingInfo.Value = new CodeableConcept
                    {
                        Coding = new List<Coding>
                        {
                            new Coding
                            {
                                System = supportingInfoDto.ValueSystem ?? "http://custom-system.org/CodeSystem/consultation-type",
                                Code = supportingInfoDto.ValueCode,
                                Display = supportingInfoDto.ValueDisplay ?? supportingInfoDto.ValueCode
                            }
                        }
                    };
                }
                else if (supportingInfoDto.ValueQuantity != null)
                {
                    supportingInfo.Value = supportingInfoDto.ValueQuantity;
                }
                else if (supportingInfoDto.ValueAttachment != null)
                {
                    // Same rewrite as in AddSupportingInfo; it changes the DTO's attachment in
                    // place, so the DTO shows the new format after the call.
                    if (supportingInfoDto.ValueAttachment.Creation != null)
                        supportingInfoDto.ValueAttachment.Creation = DateTimeOffset.Parse(supportingInfoDto.ValueAttachment.Creation).ToString("yyyy-MM-ddTHH:mm:ssK");
                    supportingInfo.Value = supportingInfoDto.ValueAttachment;
                }
                else if (!string.IsNullOrEmpty(supportingInfoDto.ValueString))
                {
                    supportingInfo.Value = new FhirString(supportingInfoDto.ValueString);
                }

                if (!string.IsNullOrEmpty(supportingInfoDto.ReasonSystem) && !string.IsNullOrEmpty(supportingInfoDto.ReasonCode))
                {
                    supportingInfo.Reason = new CodeableConcept
                    {
                        Coding = new List<Coding>
                        {
                            new Coding
                            {
                                System = supportingInfoDto.ReasonSystem,
                                Code = supportingInfoDto.ReasonCode,
                                Display = supportingInfoDto.ReasonDisplay
                            }
                        }
                    };
                }

                _claim.SupportingInfo.Add(supportingInfo);
            }

            return this;
        }

        public ClaimBuilder AddDiagnosis(int sequence, string system, string code, string typeSystem, string typeCode)
        {
            if (_claim.Diagnosis == null)
            {
                _claim.Diagnosis = new List<Claim.DiagnosisComponent>();
            }
            // The diagnosis and its type are coded without display text, and the type list always
            // holds exactly one concept; sequences are not checked for clashes.
            _claim.Diagnosis.Add(new Claim.DiagnosisComponent
            {
                Sequence = sequence,
                Diagnosis = new CodeableConcept(system, code),
                Type = new List<CodeableConcept>
                {
                    new CodeableConcept(typeSystem, typeCode)
                }
            });
            return this;
        }

        public ClaimBuilder AddDiagnosisList(List<DiagnosisDto> diagnosisDtos)
        {
            if (_claim.Diagnosis == null)
            {
                _claim.Diagnosis = new List<Claim.DiagnosisComponent>();
            }

            // Appends in list order with the same shape as AddDiagnosis. An empty list still
            // leaves an empty Diagnosis list behind, and a null list throws at the foreach.
            foreach (var diagnosisDto in diagnosisDtos)
            {
                _claim.Diagnosis.Add(new Claim.DiagnosisComponent
                {
                    Sequence = diagnosisDto.Sequence,
                    Diagnosis = new CodeableConcept(diagnosisDto.System, diagnosisDto.Code),
                    Type = new List<CodeableConcept>
                    {
                        new CodeableConcept(diagnosisDto.TypeSystem, diagnosisDto.TypeCode)
                    }
                });
            }

            return this;
        }
        public ClaimBuilder AddInsurance(int sequence, bool focal, string coverageReference)
        {
            if (_claim.Insurance == null)
            {
                _claim.Insurance = new List<Claim.InsuranceComponent>();
            }
            // Each call appends one entry whose coverage is a literal reference; the focal flag is
            // stored as given and in FHIR marks the coverage to be used for adjudication.
            _claim.Insurance.Add(new Claim.InsuranceComponent { Sequence = sequence, Focal = focal, Coverage = new ResourceReference(coverageReference) });
            return this;
        }

        public ClaimBuilder AddItems(ClaimItemsDto claimItems)
        {
            if (_claim.Item == null)
            {
                _claim.Item = new List<Claim.ItemComponent>();
            }

            // Each DTO becomes a new item appended after any existing ones, including one made
            // earlier by AddBodySite or AddSubSite. Codings keep the OSL, internal, payer order
            // and are dropped only when Code is null, so with OslCode and PayerCode set the
            // concept has two codings, while an empty-string code survives. Serviced keeps only
            // the date, and money values are stored unrounded, unlike in SetTotal.
            foreach (var item in claimItems.Items)
            {
                // Each code that is given: OSL, internal and payer, or only some of them
                var fhirItem = new Claim.ItemComponent
                {
                    Sequence = item.Sequence,
                    ProductOrService = new CodeableConcept
                    {
                        Coding = new List<Coding>
                        {
                            new Coding { System = item.OslSystem, Code = item.OslCode, Display = item.OslDisplay },
                            new Coding { System = item.InternalCodeSystem, Code = item.InternalCode, Display = item.InternalDisplay },
                            new Coding { System = item.PayerCodeSystem, Code = item.PayerCode, Display = item.PayerDisplay }
                        }.Where(coding => coding.Code != null).ToList()
                    },
                    Factor = item.Factor,
                    Serviced = new Date(item.ServicedDate.ToString("yyyy-MM-dd")),
                    Quantity = new Quantity
                    {
                        Value = item.QuantityValue,
                        Unit = item.QuantityUnit,
                        System = item.QuantitySystem,
                        Code = item.QuantityCode
                    },
                    UnitPrice = new Money
                    {
                        Value = item.UnitPriceValue,
                        Currency = Money.Currencies.OMR
                    },
                    Net = new Money
                    {
                        Value = item.NetValue,
                        Currency = Money.Currencies.OMR
                    },
                    CareTeamSequence = item.CareTeamSequence
                };

                // Four extensions are added to every item in a fixed order: package flag, tax,
                // patient share and payer share, the last three as OMR money. Values are copied as
                // given, and the shares are not checked to add up to the net.
                fhirItem.Extension.Add(new Extension
                {
                    Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-package",
                    Value = new FhirBoolean(item.PackageValue)
                });
                fhirItem.Extension.Add(new Extension
                {
                    Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-tax",
                    Value = new Money
                    {
                        Value = item.TaxValue,
                        Currency = Money.Currencies.OMR
                    }
                });
                fhirItem.Extension.Add(new Extension
                {
                    Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-patient-share",
                    Value = new Money
                    {
                        Value = item.PatientShareValue,
                        Currency = Money.Currencies.OMR
                    }
                });
                fhirItem.Extension.Add(new Extension
                {
                    Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-payer-share",
                    Value = new Money
                    {
                        Value = item.PayerShareValue,
                        Currency = Money.Currencies.OMR
                    }
                });
                _claim.Item.Add(fhirItem);
            }

            return this;
        }
        public ClaimBuilder SetTotal(decimal totalValue)
        {
            // Rounds to five decimal places with Math.Round's default midpoint-to-even rule, so
            // 12.3456789 becomes 12.34568 and 0.000005 becomes 0; the total is taken as given and
            // not summed from item nets.
            _claim.Total = new Money
            {
                Value = Math.Round(totalValue, 5),
                Currency = Money.Currencies.OMR
            };
            return this;
        }

        public ClaimBuilder AddEncounterExtension(string encounterReference)
        {
            if (_claim.Extension == null)
            {
                _claim.Extension = new List<Extension>();
            }

            // Looks up by URL, so repeated calls replace the reference on the existing extension
            // instead of adding a second one; if several extensions already share the URL, only
            // the first is updated.
            var existingExtension = _claim.Extension.FirstOrDefault(e => e.Url == "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-encounter");

            if (existingExtension != null)
            {
                existingExtension.Value = new ResourceReference { Reference = encounterReference };
            }
            else
            {
                _claim.Extension.Add(new Extension
                {
                    Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-encounter",
                    Value = new ResourceReference { Reference = encounterReference }
                });
            }

            return this;
        }

        public ClaimBuilder AddEligibilityResponseExtension(string system, string identifierValue)
        {
            if (_claim.Extension == null)
            {
                _claim.Extension = new List<Extension>();
            }

            // Same find-or-add rule as the encounter extension, keyed on the eligibility-response
            // URL, with the response identified by system and value.
            var existingExtension = _claim.Extension.FirstOrDefault(e => e.Url == "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-eligibility-response");

            if (existingExtension != null)
            {
                existingExtension.Value = new ResourceReference
                {
                    Identifier = new Identifier
                    {
                        System = system,
                        Value = identifierValue
                    }
                };
            }
            else
            {
                _claim.Extension.Add(new Extension
                {
                    Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-eligibility-response",
                    Value = new ResourceReference
                    {
                        Identifier = new Identifier
                        {
                            System = system,
                            Value = identifierValue
                        }
                    }
                });
            }

            return this;
        }

        public ClaimBuilder AddPractitionerExtension(string practitionerId, string display)
        {
            if (_claim.Extension == null)
            {
                _claim.Extension = new List<Extension>();
            }

            // The extension written is keyed on the prescriber URL and follows the same
            // find-or-add rule; the practitioner is identified by a license number in an MD-typed
            // identifier, plus display text.
            var existingExtension = _claim.Extension.FirstOrDefault(e => e.Url == "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-prescriber");

            if (existingExtension != null)
            {
                // Both branches build the same reference, so any change to the identifier type,
                // system or display has to be made in both places.
                existingExtension.Value = new ResourceReference
                {
                    Identifier = new Identifier
                    {
                        Type = new CodeableConcept
                        {
                            Coding = new List<Coding>
                            {
                                new Coding
                                {
                                    System = "http://terminology.hl7.org/CodeSystem/v2-0203",
                                    Code = "MD",
                                    Display = "Medical License number"
                                }
                            }
                        },
                        System = "http://dhamani.om/license/practitioner-license",
                        Value = practitionerId
                    },
                    Display = display
                };
            }
            else
            {
                _claim.Extension.Add(new Extension
                {
                    Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-prescriber",
                    Value = new ResourceReference
                    {
                        Identifier = new Identifier
                        {
                            Type = new CodeableConcept
                            {
                                Coding = new List<Coding>
                                {
                                    new Coding
                                    {
                                        System = "http://terminology.hl7.org/CodeSystem/v2-0203",
                                        Code = "MD",
                                        Display = "Medical License number"
                                    }
                                }
                            },
                            System = "http://dhamani.om/license/practitioner-license",
                            Value = practitionerId
                        },
                        Display = display
                    }
                });
            }

            return this;
        }

        public Claim Build()
        {
            // Returns the live instance, not a copy, so later builder calls still alter a Claim
            // that has already been returned.
            return _claim;
        }
    }
}
