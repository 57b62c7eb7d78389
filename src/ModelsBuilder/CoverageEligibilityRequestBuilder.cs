/*
 * Builds a FHIR CoverageEligibilityRequest. The constructor starts it as active with empty
 * purpose, supporting-info, insurance and item lists, so the Add methods can append without null
 * checks. Set methods overwrite single fields, mostly with references built from the given
 * strings. Build returns the same instance that was being changed. Items refer back to supporting
 * information through sequence numbers, so the numbers passed to AddSupportingInfo and
 * AddItemDetails must line up.
 */
using System.Collections.Generic;
using Hl7.Fhir.Model;

namespace FHIRPackage.ModelsBuilder
{
    public class CoverageEligibilityRequestBuilder
    {
        private readonly CoverageEligibilityRequest _coverageEligibilityRequest;

        public CoverageEligibilityRequestBuilder()
        {
            // Status starts as Active, so SetStatus is only needed for other statuses.
            _coverageEligibilityRequest = new CoverageEligibilityRequest
            {
                Status = FinancialResourceStatusCodes.Active,
                Purpose = new List<CoverageEligibilityRequest.EligibilityRequestPurpose?>(),
                SupportingInfo = new List<CoverageEligibilityRequest.SupportingInformationComponent>(),
                Insurance = new List<CoverageEligibilityRequest.InsuranceComponent>(),
                Item = new List<CoverageEligibilityRequest.DetailsComponent>()
            };
        }

        public CoverageEligibilityRequestBuilder SetStatus(FinancialResourceStatusCodes status)
        {
            _coverageEligibilityRequest.Status = status;
            return this;
        }

        public CoverageEligibilityRequestBuilder SetPriority(string system, string code, string display)
        {
            _coverageEligibilityRequest.Priority = new CodeableConcept(system, code, display);
            return this;
        }

        /// <summary>
        /// Appends to PurposeElement, the list of coded elements behind Purpose. Repeated calls
        /// with the same purpose add duplicates.
        /// </summary>
        public CoverageEligibilityRequestBuilder AddPurpose(CoverageEligibilityRequest.EligibilityRequestPurpose purpose)
        {
            _coverageEligibilityRequest.PurposeElement.Add(new Code<CoverageEligibilityRequest.EligibilityRequestPurpose>(purpose));
            return this;
        }

        public CoverageEligibilityRequestBuilder SetPatient(string patientReference)
        {
            _coverageEligibilityRequest.Patient = new ResourceReference(patientReference);
            return this;
        }

        /// <summary>
        /// The round-trip format keeps the offset and seven fractional-second digits.
        /// </summary>
        public CoverageEligibilityRequestBuilder SetCreated(System.DateTimeOffset created)
        {
            _coverageEligibilityRequest.Created = created.ToString("o");
            return this;
        }

        public CoverageEligibilityRequestBuilder SetEnterer(string practitionerReference)
        {
            _coverageEligibilityRequest.Enterer = new ResourceReference(practitionerReference);
            return this;
        }

        public CoverageEligibilityRequestBuilder SetProvider(string providerReference)
        {
            _coverageEligibilityRequest.Provider = new ResourceReference(providerReference);
            return this;
        }

        public CoverageEligibilityRequestBuilder SetInsurer(string insurerReference)
        {
            _coverageEligibilityRequest.Insurer = new ResourceReference(insurerReference);
            return this;
        }

        public CoverageEligibilityRequestBuilder SetFacility(string facilityReference)
        {
            _coverageEligibilityRequest.Facility = new ResourceReference(facilityReference);
            return this;
        }

        /// <summary>
        /// sequence is the number that items put in SupportingInfoSequence to refer to this entry.
        /// Nothing checks that it is unique, so duplicates are accepted.
        /// </summary>
        public CoverageEligibilityRequestBuilder AddSupportingInfo(int sequence, string informationReference, bool appliesToAll)
        {
            _coverageEligibilityRequest.SupportingInfo.Add(new CoverageEligibilityRequest.SupportingInformationComponent
            {
                Sequence = sequence,
                Information = new ResourceReference(informationReference),
                AppliesToAll = appliesToAll
            });
            return this;
        }

        /// <summary>
        /// Appends one insurance entry. focal marks whether this coverage is the one to evaluate,
        /// and nothing stops several entries from being focal.
        /// </summary>
        public CoverageEligibilityRequestBuilder AddInsurance(bool focal, string coverageReference, string businessArrangement)
        {
            _coverageEligibilityRequest.Insurance.Add(new CoverageEligibilityRequest.InsuranceComponent
            {
                Focal = focal,
                Coverage = new ResourceReference(coverageReference),
                BusinessArrangement = businessArrangement
            });
            return this;
        }
        /// <summary>
        /// Adds a caller-built item as it is, whereas AddItemDetails builds one from flat
        /// arguments.
        /// </summary>
        public CoverageEligibilityRequestBuilder AddItem(CoverageEligibilityRequest.DetailsComponent detailsComponent)
        {
            _coverageEligibilityRequest.Item.Add(detailsComponent);
            return this;
        }
        /// <summary>
        /// Each list in the item gets exactly one element: one supporting-info sequence, one
        /// modifier, one diagnosis and one procedure detail. The category, product and modifier
        /// codings carry no display, and the quantity has a unit text but no system or code.
        /// Currency defaults to OMR.
        /// </summary>
        public CoverageEligibilityRequestBuilder AddItemDetails(int supportingInfoSequence, string categorySystem, string categoryCode, string productOrServiceSystem,
            string productOrServiceCode, string modifierSystem, string modifierCode, string providerReference, decimal quantityValue, string unit,
            decimal unitPriceValue, string facilityReference, string diagnosisReferenceUrl, string diagnosisReferenceCode, string procedureReference,
            Money.Currencies currency = Money.Currencies.OMR)
        {
            var detailItem = new CoverageEligibilityRequest.DetailsComponent
            {
                SupportingInfoSequence = new List<int?> { supportingInfoSequence },
                Category = new CodeableConcept(categorySystem, categoryCode),
                ProductOrService = new CodeableConcept(productOrServiceSystem, productOrServiceCode),
                Modifier = new List<CodeableConcept> { new CodeableConcept(modifierSystem, modifierCode) },
                Provider = new ResourceReference(providerReference),
                Quantity = new Quantity
                {
                    Value = quantityValue,
                    Unit = unit
                },
                UnitPrice = new Money
                {
                    Value = unitPriceValue,
                    Currency = currency
                },
                Facility = new ResourceReference(facilityReference),
                Diagnosis = new List<CoverageEligibilityRequest.DiagnosisComponent>()
                {
                    new CoverageEligibilityRequest.DiagnosisComponent()
                    {
                        // The two-string ResourceReference constructor takes a reference and a
                        // display, so diagnosisReferenceCode becomes display text, not a coded
                        // value.
                        Diagnosis = new ResourceReference(diagnosisReferenceUrl , diagnosisReferenceCode)
                    }
                },
                Detail = new List<ResourceReference> { new ResourceReference(procedureReference) }
            };

            // Appended after any items already added, in call order, whether they came from
            // AddItem or earlier AddItemDetails calls.
            _coverageEligibilityRequest.Item.Add(detailItem);
            return this;
           
        }

        public CoverageEligibilityRequest Build()
        {
            return _coverageEligibilityRequest;
        }
    }
}
