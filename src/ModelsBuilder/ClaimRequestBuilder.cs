/*
 * Builds an HL7 FHIR Claim resource step by step through a fluent builder. The constructor creates
 * one Claim with default status, type and use, and every method mutates that same instance and
 * returns the builder so calls can be chained. Set methods replace a single field, while Add
 * methods append list entries and create the list on first use; the encounter,
 * eligibility-response and prescriber extensions instead overwrite an entry with the same URL.
 * Care-team, diagnosis and supporting-info sequence numbers are recorded in public lists as they
 * are added, and AddItems assigns the care-team list to each item, so AddCareTeams should run
 * before AddItems.
 */
using FHIRPackage.Dtos;
using Hl7.Fhir.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Task = Hl7.Fhir.Model.Task;

namespace FHIRPackage.ModelsBuilder
{
    public class ClaimRequestBuilder
    {
        /// <summary>
        /// The single Claim every method writes to. It is created in the constructor, so it is
        /// never null, and Build hands back this same object.
        /// </summary>
        private readonly Claim _claim;
        private int _careTeamSequence = 0;
        private int _diagnosisSequence = 0;
        private int _supportingInfoSequence = 0;
        /// <summary>
        /// Care-team sequence numbers in the order AddCareTeams received them, duplicates included.
        /// AddItems assigns this list as each item's care-team sequence, so what it holds at that
        /// moment decides which care teams the items point to.
        /// </summary>
        public List<int?> CareTeamSequences { get; private set; } = new List<int?>();
        /// <summary>
        /// Filled by AddDiagnoses with each DTO's sequence in input order. The private setter lets
        /// callers read the list but not replace it.
        /// </summary>
        public List<int?> DiagnosisSequences { get; private set; } = new List<int?>();
        /// <summary>
        /// Filled by AddSupportingInfos with each DTO's sequence in input order, duplicates
        /// included, for callers that need to cite those entries.
        /// </summary>
        public List<int?> SupportingInfoSequences { get; private set; } = new List<int?>();
        /// <summary>
        /// Starts the claim with Active status, the institutional claim type and the Claim use;
        /// SetStatus, SetType and SetUse can override each default later.
        /// </summary>
        public ClaimRequestBuilder(string id)
        {
            _claim = new Claim
            {
                Id = id,
                Status = FinancialResourceStatusCodes.Active,
                Type = new CodeableConcept("http://terminology.hl7.org/CodeSystem/claim-type", "institutional", "Institutional"),
                Use = ClaimUseCode.Claim
            };
        }
        public ClaimRequestBuilder SetId(string id)
        {
            // Overwrites the id given to the constructor.
            _claim.Id = id;
            return this;
        }

        public ClaimRequestBuilder SetMetaProfile(string profileUrl)
        {
            // Replaces the whole Meta object, so a second call keeps only the last profile URL and
            // drops any other meta data set earlier.
            _claim.Meta = new Meta
            {
                Profile = new List<string> { profileUrl }
            };
            return this;
        }

        public ClaimRequestBuilder SetIdentifier(string system, string value)
        {
            // Despite the name this appends, so calling it twice leaves two identifiers; no check
            // is made for an existing system/value pair.
            if (_claim.Identifier == null)
                _claim.Identifier = new List<Identifier>();

            _claim.Identifier.Add(new Identifier
            {
                System = system,
                Value = value
            });

            return this;
        }

        public ClaimRequestBuilder SetStatus(FinancialResourceStatusCodes status)
        {
            // Overrides the Active status set in the constructor.
            _claim.Status = status;

            return this;
        }

        // Set Claim Type
        public ClaimRequestBuilder SetType(string system, string code, string display)
        {
            // Replaces the institutional type that the constructor set.
            _claim.Type = new CodeableConcept(system, code, display);
            return this;
        }

        // Set SubType
        public ClaimRequestBuilder SetSubType(string system, string code, string display)
        {
            _claim.SubType = new CodeableConcept(system, code, display);
            return this;
        }

        // Set Use
        public ClaimRequestBuilder SetUse(ClaimUseCode use)
        {
            // Overrides the Claim use set in the constructor.
            _claim.Use = use;
            return this;
        }

        // Set Patient Reference
        public ClaimRequestBuilder SetPatient(string patientReference)
        {
            // The string becomes a literal reference, used as given without any check of its form.
            _claim.Patient = new ResourceReference(patientReference);
            return this;
        }

        // Set Creation Date
        public ClaimRequestBuilder SetCreated(DateTimeOffset createdDate)
        {
            // Only the calendar date in the value's own offset is kept; time and offset are
            // dropped, so a late-evening local value keeps its local date rather than the UTC one.
            string formattedDate = createdDate.ToString("yyyy-MM-dd");
            _claim.Created = formattedDate;
            return this;
        }

        // Set Insurer Reference
        public ClaimRequestBuilder SetInsurer(string insurerReference)
        {
            _claim.Insurer = new ResourceReference(insurerReference);
            return this;
        }

        // Set Provider Reference
        public ClaimRequestBuilder SetProvider(string providerReference)
        {
            _claim.Provider = new ResourceReference(providerReference);

            return this;
        }

        // Set Priority
        public ClaimRequestBuilder SetPriority(string system, string code, string display)
        {
            _claim.Priority = new CodeableConcept(system, code, display);

            return this;
        }

        // Set Payee Type
        public ClaimRequestBuilder SetPayee(string system, string code, string display)
        {
            // Replaces any earlier payee with one that carries only a type; no party is set.
            _claim.Payee = new Claim.PayeeComponent
            {
                Type = new CodeableConcept(system, code, display)
            };
            return this;
        }

        // Add PriorAuth+Response Extension
        public ClaimRequestBuilder AddPriorAuthResponseExtension(string system, string value)
        {
            // Each call appends another prior-auth-response extension, so repeated calls create
            // duplicates rather than updating the first one.
            if (_claim.Extension == null)
                _claim.Extension = new List<Extension>();


            // The value is a reference by business identifier only, with no literal reference
            // string.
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

        // Set Billable Period
        public ClaimRequestBuilder SetBillablePeriod(DateTime start, DateTime end)
        {
            // Both bounds are cut down to their date part, and start is not checked against end.
            _claim.BillablePeriod = new Period
            {
                Start = start.ToString("yyyy-MM-dd"),
                End = end.ToString("yyyy-MM-dd")
            };
            return this;
        }

        // Add Body Site Coding
        public ClaimRequestBuilder AddBodySite(string system, string code, string display)
        {
            if (_claim.Item == null)
                _claim.Item = new List<Claim.ItemComponent>();

            // Works on the first item, creating one only when the list is empty. If this runs
            // before AddItems, the created item has no sequence or product, and AddItems appends
            // its items after it. Calling it after AddItems puts the body site on the first real
            // item. A later call replaces an earlier body site.
            var item = _claim.Item.FirstOrDefault() ?? new Claim.ItemComponent();
            item.BodySite = new CodeableConcept(system, code, display);

            // An existing first item is already in the list, so this check appends only a newly
            // created item and never adds the same one twice.
            if (!_claim.Item.Contains(item))
                _claim.Item.Add(item);

            return this;
        }

        // Add Sub Site Coding
        public ClaimRequestBuilder AddSubSite(string system, string code, string display)
        {
            if (_claim.Item == null)
                _claim.Item = new List<Claim.ItemComponent>();

            // Uses the same first-item rule as AddBodySite, but sub-sites build up: each call adds
            // another coding instead of replacing the last one.
            var item = _claim.Item.FirstOrDefault() ?? new Claim.ItemComponent();
            if (item.SubSite == null)
                item.SubSite = new List<CodeableConcept>();

            item.SubSite.Add(new CodeableConcept(system, code, display));

            if (!_claim.Item.Contains(item))
                _claim.Item.Add(item);

            return this;
        }

        // Add Related Claim
        public ClaimRequestBuilder AddRelatedClaim(string relationshipSystem, string relationshipCode,
                                                   string relationshipDisplay, string referenceSystem,
                                                   string referenceValue)
        {
            // Related claims are appended; each one links to the other claim by identifier and not
            // by resource reference.
            if (_claim.Related == null)
                _claim.Related = new List<Claim.RelatedClaimComponent>();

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

        // Add CareTeam (with multiple providers)
        public ClaimRequestBuilder AddCareTeams(List<CareTeamDto> careTeams)
        {
            // Appends to any care teams already present. Passing a null list throws
            // NullReferenceException in the loop below.
            if (_claim.CareTeam == null)
                _claim.CareTeam = new List<Claim.CareTeamComponent>();

            foreach (var careTeam in careTeams)
            {
                // Sequence and provider come straight from the DTO. The role and qualification
                // codings carry system and code only, with no display.
                _claim.CareTeam.Add(new Claim.CareTeamComponent
                {
                    Sequence = careTeam.Sequence,
                    Provider = new ResourceReference { Reference = careTeam.ProviderReference },
                    Role = new CodeableConcept
                    {
                        Coding = new List<Coding>
                        {
                            new Coding { System = careTeam.RoleSystem, Code = careTeam.RoleCode }
                        }
                    },
                    Qualification = new CodeableConcept
                    {
                        Coding = new List<Coding>
                         {
                             new Coding { System = careTeam.QualificationSystem, Code = careTeam.QualificationCode }
                     }
                    }
                });
                // The sequence is recorded right after its entry is added, so the list matches the
                // care-team order. It is never checked for uniqueness.
                CareTeamSequences.Add(careTeam.Sequence);
            }



            return this;
        }

        // Add Supporting Info
        public ClaimRequestBuilder AddSupportingInfos(List<SupportingInfoDto> supportingInfos)
        {
            if (_claim.SupportingInfo == null)
                _claim.SupportingInfo = new List<Claim.SupportingInformationComponent>();

            foreach (var supportInfo in supportingInfos)
            {
                // The category display reuses the category code, because the DTO's code is passed
                // as both code and display.
                var supportingInfo = new Claim.SupportingInformationComponent
                {
                    Sequence = supportInfo.Sequence,
                    Category = new CodeableConcept(supportInfo.CategorySystem, supportInfo.CategoryCode, supportInfo.CategoryCode)
                };
                // The value is picked in a fixed order: a non-empty code first, then quantity,
                // then attachment, then a non-empty string. Only the first match is used; a DTO
                // with both ValueCode and ValueString gets only the coded value. If none is
                // present, the value stays unset.
                if (!string.IsNullOrEmpty(supportInfo.ValueCode))
                {
                    supportingInfo.Value = new CodeableConcept
                    {
                        Coding = new List<Coding>
                    {
                        new Coding
                        {
                            // A missing value system falls back to a fixed consultation-type
                            // system, and a missing display falls back to the code itself.
                            System = supportInfo.ValueSystem ?? "http://custom-system.org/CodeSystem/consultation-type",
                            Code = supportInfo.ValueCode,
                            Display = supportInfo.ValueDisplay ?? supportInfo.ValueCode
                        }
                    }
                    };
                }
                else if (supportInfo.ValueQuantity != null)
                {
                    supportingInfo.Value = supportInfo.ValueQuantity;
                }
                else if (supportInfo.ValueAttachment != null)
                {
                    if (supportInfo.ValueAttachment.Creation != null)
                    {
                        // Rewrites the creation time on the caller's own attachment object, adding
                        // an offset such as +04:00. Text without an offset is read as local time.
                        // An empty or unparseable string throws FormatException, which ends the
                        // call with the earlier infos already added.
                        supportInfo.ValueAttachment.Creation = DateTimeOffset.Parse(supportInfo.ValueAttachment.Creation).ToString("yyyy-MM-ddTHH:mm:ssK");
                    }

                    supportingInfo.Value = supportInfo.ValueAttachment;
                }
                else if (!string.IsNullOrEmpty(supportInfo.ValueString))
                {
                    supportingInfo.Value = new FhirString(supportInfo.ValueString);
                }

                // A reason is added only when both system and code are non-empty; its display may
                // stay null.
                if (!string.IsNullOrEmpty(supportInfo.ReasonSystem) && !string.IsNullOrEmpty(supportInfo.ReasonCode))
                {
                    supportingInfo.Reason = new CodeableConcept
                    {
                        Coding = new List<Coding>
                    {
                        new Coding
                        {
                            System = supportInfo.ReasonSystem,
                            Code = supportInfo.ReasonCode,
                            Display = supportInfo.ReasonDisplay
                        }
                    }
                    };
                }

                // The sequence is recorded together with the entry, so both stay in the same
                // order.
                _claim.SupportingInfo.Add(supportingInfo);
                SupportingInfoSequences.Add(supportInfo.Sequence);
            }
            return this;
        }

        /// Add Diagnosis
        public ClaimRequestBuilder AddDiagnoses(List<DiagnosisDto> diagnoses, bool isInstitutional)
        {
            // Appends to any diagnoses already present; a null list argument throws in the loop.
            if (_claim.Diagnosis == null)
                _claim.Diagnosis = new List<Claim.DiagnosisComponent>();

            foreach (var diag in diagnoses)
            {
                // The diagnosis text repeats the display. The type coding takes the DTO's type
                // fields as given, even when they are null.
                var diagnosis = new Claim.DiagnosisComponent
                {
                    Sequence = diag.Sequence,
                    Diagnosis = new CodeableConcept
                    {
                        Coding = new List<Coding> { new Coding { System = diag.System, Code = diag.Code, Display = diag.Display } },
                        Text = diag.Display
                    },
                    Type = new List<CodeableConcept>
                                         {
                                             new CodeableConcept
                                             {
                                                 Coding = new List<Coding>
                                                 {
                                                     new Coding
                                                     {
                                                         System = diag.TypeSystem,
                                                         Code = diag.TypeCode,
                                                         Display = diag.TypeDisplay
                                                     }
                                                 }
                                             }
                                         }
                };

                // The on-admission flag is set only for institutional claims, with a fixed code
                // system and the DTO's code. A null code still produces the coding.
                if (isInstitutional)
                {
                    diagnosis.OnAdmission = new CodeableConcept()
                    {
                        Coding = new List<Coding>
                    {
                        new Coding
                        {
                            System = "http://dhamani.om/terminology/CodeSystem/diagnosis-on-admission",
                            Code = diag.OnAdmissionCode
                        }
                    }
                    };
                }

                _claim.Diagnosis.Add(diagnosis);
                DiagnosisSequences.Add(diag.Sequence);
            }

            return this;
        }

        /// Add Insurances
        public ClaimRequestBuilder AddInsurances(List<InsuranceDto> insurances)
        {
            // Insurances are appended in input order, each with the DTO's sequence and focal flag.
            if (_claim.Insurance == null)
                _claim.Insurance = new List<Claim.InsuranceComponent>();

            foreach (var insurance in insurances)
            {
                // A null PreAuthRef becomes an empty list. The coverage string becomes a literal
                // reference.
                _claim.Insurance.Add(new Claim.InsuranceComponent
                {
                    Sequence = insurance.Sequence,
                    Focal = insurance.Focal,
                    Coverage = new ResourceReference(insurance.CoverageReference),
                    PreAuthRef = insurance.PreAuthRef ?? new List<string>()
                });
            }

            return this;
        }

        #region Claim Item Methods 

        public ClaimRequestBuilder AddItems(ClaimRequestItemsDto claimItems)
        {
            // Creates the item list only if it does not exist, so items here come after any item
            // that AddBodySite or AddSubSite created earlier. A null claimItems or Items throws in
            // the loop.
            if (_claim.Item == null)
                _claim.Item = new List<Claim.ItemComponent>();

            foreach (var itemDto in claimItems.Items)
            {
                // Net is unit price × (quantity, or 1 when it is missing) × factor; for example
                // 2.5 × 4 × 1 = 10. Only quantity gets a default. The payer-share extension below
                // is unit price minus patient share, for example 2.5 − 0.5 = 2.0, and uses the
                // unit price alone. Serviced keeps only the date.
                var item = new Claim.ItemComponent
                {
                    Sequence = itemDto.Sequence,
                    ProductOrService = new CodeableConcept
                    {
                        Coding = new List<Coding>
                        {
                              new Coding {
                                // The product always gets three codings in a fixed order (Osl,
                                // internal, payer). Each is created even when its DTO fields are
                                // empty.
                                System = itemDto.OslSystem,
                                Code = itemDto.OslCode,
                                Display = itemDto.OslDisplay,
                            },
                            new Coding {
                                System = itemDto.InternalCodeSystem,
                                Code = itemDto.InternalCode,
                                Display = itemDto.InternalDisplay,
                            },
                            new Coding {
                                System = itemDto.PayerCodeSystem,
                                Code = itemDto.PayerCode,
                                Display = itemDto.PayerDisplay,
                            }
                        }
                    },
                    Factor = itemDto.Factor,
                    Serviced = new Date(itemDto.ServicedDate.ToString("yyyy-MM-dd")),
                    Quantity = new Quantity
                    {
                        Value = itemDto.QuantityValue
                    },
                    UnitPrice = new Money
                    {
                        Value = itemDto.UnitPriceValue,
                        Currency = Money.Currencies.OMR
                    },
                    Net = new Money
                    {
                        Value = itemDto.UnitPriceValue * (itemDto.QuantityValue ?? 1) * itemDto.Factor,
                        Currency = Money.Currencies.OMR
                    },
                    CareTeamSequence = CareTeamSequences,
                    Extension = new List<Extension>
                    {
                        new Extension
                                 {
                                     // Every item gets the same four extensions in this order: a
                                     // package flag that is always false, then tax, patient share
                                     // and payer share, all in OMR.
                                     Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-package",
                                     Value = new FhirBoolean(false)
                                 },
                                 new Extension
                                 {
                                     Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-tax",
                                     Value = new Money
                                     {
                                         Value = itemDto.TaxValue,
                                         Currency = Money.Currencies.OMR
                                     }
                                 },
                                 new Extension
                                 {
                                     Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-patient-share",
                                     Value = new Money
                                     {
                                         Value = itemDto.PatientShareValue,
                                         Currency = Money.Currencies.OMR
                                     }
                                 },
                                 new Extension
                                 {
                                     Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-payer-share",
                                     Value = new Money
                                     {
                                         Value = (itemDto.UnitPriceValue - itemDto.PatientShareValue),
                                         Currency = Money.Currencies.OMR
                                     }
                                 }
                    }
                };

                // Items are appended in input order; their sequences are not checked against
                // existing items.
                _claim.Item.Add(item);
            }

            return this;
        }

        // Add Extension to an Item
        public ClaimRequestBuilder AddItemResponseExtension(int itemSequence, FhirString adjudicationOutcome, List<Extension> adjudicationExtensions)
        {

            // Finds the first item with that sequence. The item list must already exist, for
            // example from AddItems, because a null list makes FirstOrDefault throw. With no match
            // the claim is left as it was.
            var item = _claim.Item.FirstOrDefault(i => i.Sequence == itemSequence);

            if (item != null)
            {
                // The nested list puts the adjudicationOutcome entry first, then the caller's
                // extensions in their order. Each call appends a new response extension, so
                // calling it twice for one item gives two.
                item.Extension.Add(new Extension
                {
                    Url = "http://dhamani.om/fhir/StructureDefinition/extension-item-response",
                    Extension = new List<Extension>
                        {
                            new Extension("adjudicationOutcome", adjudicationOutcome)
                        }.Concat(adjudicationExtensions).ToList()
                });
            }

            return this;
        }
        #endregion
        /// <summary>
        /// Appends a benefit extension on every call. The Money is used as given, so its currency
        /// is not forced to OMR.
        /// </summary>
        public ClaimRequestBuilder AddBenefitExtension(Money benefit)
        {
            if (_claim.Extension == null)
                _claim.Extension = new List<Extension>();

            _claim.Extension.Add(new Extension
            {
                Url = "http://dhamani.om/fhir/StructureDefinition/extension-benefit",
                Value = benefit
            });

            return this;
        }

        /// <summary>
        /// Appends a copay extension on every call, using the caller's Money as given.
        /// </summary>
        public ClaimRequestBuilder AddCopayExtension(Money copay)
        {
            if (_claim.Extension == null)
                _claim.Extension = new List<Extension>();

            _claim.Extension.Add(new Extension
            {
                Url = "http://dhamani.om/fhir/StructureDefinition/extension-copay",
                Value = copay
            });

            return this;
        }
        public ClaimRequestBuilder SetTotal(decimal totalValue)
        {
            // Replaces any earlier total. It is not derived from the items' Net values, so the
            // caller must supply a consistent sum.
            _claim.Total = new Money
            {
                Value = totalValue,
                Currency = Money.Currencies.OMR
            };
            return this;
        }

        public ClaimRequestBuilder AddEncounterExtension(string encounterReference)
        {
            if (_claim.Extension == null)
            {
                _claim.Extension = new List<Extension>();
            }

            // Looks up an existing encounter extension by URL so that repeated calls update it
            // instead of adding a duplicate. Only the first match is updated.
            var existingExtension = _claim.Extension
                .FirstOrDefault(e => e.Url == "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-encounter");
            if (existingExtension != null)
            {
                existingExtension.Value = new ResourceReference
                {
                    Reference = encounterReference
                };
            }
            else
            {
                _claim.Extension.Add(new Extension
                {
                    Url = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-encounter",
                    Value = new ResourceReference
                    {
                        Reference = encounterReference
                    }
                });
            }
            return this;
        }
        public ClaimRequestBuilder AddEligibilityResponseExtension(string system, string identifierValue)
        {
            // Same update-or-add pattern as the encounter extension, here with an identifier-only
            // reference.
            if (_claim.Extension == null)
            {
                _claim.Extension = new List<Extension>();
            }

            // Check if the extension already exists
            var existingExtension = _claim.Extension
                .FirstOrDefault(e => e.Url == "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-eligibility-response");

            if (existingExtension != null)
            {
                // Update the existing extension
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
                // Add a new extension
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

        /// <summary>
        /// Same update-or-add pattern. The reference carries the license as an identifier typed
        /// with the fixed v2-0203 MD coding, plus the given display.
        /// </summary>
        public ClaimRequestBuilder AddPractitionerExtension(string practitionerId, string practitionerLicense, string display)
        {
            if (_claim.Extension == null)
            {
                _claim.Extension = new List<Extension>();
            }

            // Check if the extension already exists
            var existingExtension = _claim.Extension
                .FirstOrDefault(e => e.Url == "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/extension-prescriber");

            if (existingExtension != null)
            {
                // Update the existing extension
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
                        Value = practitionerLicense
                    },
                    Display = display
                };
            }
            else
            {
                // Add a new extension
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
                            Value = practitionerLicense
                        },
                        Display = display
                    }
                });
            }

            return this;
        }

        // Build the Claim
        public Claim Build()
        {
            // Returns the builder's own Claim rather than a copy, so calling Build twice gives the
            // same object, and later builder calls keep changing what was returned.
            return _claim;
        }


    }
}
