/*
 * Builds one Coverage cost-to-beneficiary component by setting its type, its amount as a currency
 * Quantity and any number of dated exceptions. Build then returns that same component object.
 */
using Hl7.Fhir.Model;
using System;
using System.Collections.Generic;

namespace FHIRPackage.ModelsBuilder
{
    public class CostToBeneficiaryComponentBuilder
    {
        private readonly Coverage.CostToBeneficiaryComponent _costToBeneficiaryComponent;

        public CostToBeneficiaryComponentBuilder()
        {
            _costToBeneficiaryComponent = new Coverage.CostToBeneficiaryComponent();
        }

        public CostToBeneficiaryComponentBuilder SetType(string system, string code, string display)
        {
            _costToBeneficiaryComponent.Type = new CodeableConcept(system, code, display);
            return this;
        }
        /// <summary>
        /// Unit and code default to USD with the ISO 4217 system. Another currency needs the unit
        /// and code arguments changed together.
        /// </summary>
        public CostToBeneficiaryComponentBuilder SetValue(decimal amount, string unit = "USD", string system = "urn:iso:std:iso:4217", string code = "USD")
        {
            _costToBeneficiaryComponent.Value = new Quantity
            {
                Value = amount,
                Unit = unit,
                System = system,
                Code = code
            };
            return this;
        }

        /// <summary>
        /// Creates the exception list on first use and then appends to it. Start and end keep only
        /// the date part, so times of day are dropped.
        /// </summary>
        public CostToBeneficiaryComponentBuilder AddException(string system, string code, string display, DateTime start, DateTime end)
        {
            if (_costToBeneficiaryComponent.Exception == null)
            {
                _costToBeneficiaryComponent.Exception = new List<Coverage.ExemptionComponent>();
            }

            var exception = new Coverage.ExemptionComponent
            {
                Type = new CodeableConcept(system, code, display),
                Period = new Period
                {
                    Start = start.ToString("yyyy-MM-dd"),
                    End = end.ToString("yyyy-MM-dd")
                }
            };
            _costToBeneficiaryComponent.Exception.Add(exception);
            return this;
        }

        /// <summary>
        /// Returns the live component, not a copy, so later calls on this builder still change it.
        /// </summary>
        public Coverage.CostToBeneficiaryComponent Build()
        {
            return _costToBeneficiaryComponent;
        }
    }


}
