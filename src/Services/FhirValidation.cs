/*
 * Validates a resource against the base R4 profiles with one shared Firely validator and prints
 * the outcome to the console: a single line on success, otherwise a line per issue. The result is
 * only printed, not returned or thrown.
 */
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
		// One validator on the R4 specification (specification.zip of Hl7.Fhir.Specification.Data.R4), reused: it caches what it compiles
		private static readonly Hl7.Fhir.Specification.Source.IAsyncResourceResolver Specification = Hl7.Fhir.Specification.Source.ZipSource.CreateValidationSource();
		/// <summary>
		/// Terminology checks use a local service over the same specification source rather than a
		/// terminology server.
		/// </summary>
		private static readonly Firely.Fhir.Validation.Validator Validator = new(Specification, new Hl7.Fhir.Specification.Terminology.LocalTerminologyService(Specification), null, new Firely.Fhir.Validation.ValidationSettings());

		public void ValidateResource(Resource resource)
		{
			// Validate the resource
			var outcome = Validator.Validate(resource);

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
					// Location is a list of expression paths, so several locations appear
					// comma-separated on one line.
					Console.WriteLine($"Severity: {issue.Severity}, Location: {string.Join(", ", issue.Location)}, Details: {issue.Diagnostics}");
				}
			}
		}

	}
}
