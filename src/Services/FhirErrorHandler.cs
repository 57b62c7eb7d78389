/*
 * Parses a JSON Bundle, takes its first CoverageEligibilityResponse and writes each of that
 * response's errors to the console as code, display and detail, ending each with a separator line.
 * A bundle with no such response, or a response without errors, prints nothing.
 */
using FHIRPackage.Interfaces;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using System;
using System.Linq;

namespace FHIRPackage.Services
{
    public class FhirErrorHandler : IFhirErrorHandler
    {
        public void HandleErrors(string jsonResponse)
        {
            var parser = new FhirJsonParser();
            var bundle = parser.Parse<Bundle>(jsonResponse);

            var coverageEligibilityResponse = bundle.Entry.Select(entry => entry.Resource)
                                       .OfType<CoverageEligibilityResponse>()
                                       .FirstOrDefault();

            if (coverageEligibilityResponse != null && coverageEligibilityResponse.Error != null)
            {
                foreach (var error in coverageEligibilityResponse.Error)
                {
                    var errCode = error.Code?.Coding?.FirstOrDefault()?.Code;
                    var errDisplay = error.Code?.Coding?.FirstOrDefault()?.Display;
                    // Detail is the value of the first extension on the first coding; all three
                    // parts read only the first coding of each error's code.
                    var errDetail = error.Code?.Coding?.FirstOrDefault()?.Extension?.FirstOrDefault()?.Value.ToString();

                    Console.WriteLine($"Error Code: {errCode}");
                    Console.WriteLine($"Error Display: {errDisplay}");
                    Console.WriteLine($"Error Detail: {errDetail}");
                    Console.WriteLine("-------------------------");
                }
            }
        }
    }
}
