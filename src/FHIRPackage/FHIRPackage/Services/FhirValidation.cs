using FHIRPackage.Interfaces;
using Hl7.Fhir.Model;
using System;
using Hl7.Fhir.Rest;
using Hl7.Fhir.Specification;
using Hl7.Fhir.Validation;
using static Hl7.Fhir.Model.OperationOutcome;

namespace FHIRPackage.Services
{
	public class FhirValidation
	{
		private static readonly Hl7.Fhir.Specification.Source.IAsyncResourceResolver Specification = Hl7.Fhir.Specification.Source.ZipSource.CreateValidationSource();

		public void ValidateResource(Resource resource)
		{
			// Validate the resource
			var validator = new Firely.Fhir.Validation.Validator(Specification, new Hl7.Fhir.Specification.Terminology.LocalTerminologyService(Specification), null, new Firely.Fhir.Validation.ValidationSettings());
			var outcome = validator.Validate(resource);

			// Check if validation was successful
			if (outcome.Success == true)
			{
				Console.WriteLine("Resource is valid.");
			}
			else
			{
				Console.WriteLine("Validation failed:");
				foreach (var issue in outcome.Issue)
				{
					Console.WriteLine($"Severity: {issue.Severity}, Location: {issue.Location}, Details: {issue.Diagnostics}");
				}
			}
		}

	}
}
