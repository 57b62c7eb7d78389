/*
 * Wraps a Firely FhirClient bound to one server endpoint for typed create, read, update, delete,
 * capability and validate-code calls, and adds a raw HTTP path for posting FHIR JSON to any URL.
 * GetAllAsync fetches a relative URL and feeds GetNextSequentialIdAsync, which derives the next
 * numeric id from the fetched bundle. The raw CreateAsync returns status and body without checking
 * them, so callers pass its result to HandleResponse. HandleResponse throws on an HTTP error
 * status and then on an OperationOutcome body. Deserialize turns a returned body into a Bundle.
 */
using FHIRPackage.Dtos;
using FHIRPackage.Interfaces;
using Hl7.Fhir.Model;
using Hl7.Fhir.Rest;
using Hl7.Fhir.Serialization;
using Hl7.Fhir.Validation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Intrinsics.Arm;
using System.Threading.Tasks;
using static Hl7.Fhir.Model.Bundle;


namespace FHIRPackage.Services
{
    public class FhirClientService : IFhirClient
    {
        private readonly FhirClient _fhirClient;
        /// <summary>
        /// Static, so every instance shares one HttpClient; it has no base address, so the raw
        /// CreateAsync needs an absolute URL.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        
        public FhirClientService(string endpoint)
        {
            if (string.IsNullOrEmpty(endpoint))
            {
                throw new ArgumentNullException(nameof(endpoint), "The FHIR server endpoint cannot be null or empty.");
            }
            _fhirClient = new FhirClient(endpoint);
            if (_fhirClient == null)
            {
                throw new InvalidOperationException("Failed to initialize the FHIR client.");
            }
        }
        public async Task<T> CreateAsync<T>(T resource) where T : Resource
        {
            return await _fhirClient.CreateAsync(resource);
        }
        public async Task<T> ReadAsync<T>(string resourceType, string id) where T : Resource
        {
            // The path is type and id joined by a slash, e.g. "Patient" and "42" give
            // "Patient/42", resolved against the endpoint.
            return await _fhirClient.ReadAsync<T>(resourceType + "/" + id);
        }
        public async Task<T> UpdateAsync<T>(T resource) where T : Resource
        {
            return await _fhirClient.UpdateAsync(resource);
        }
        public async System.Threading.Tasks.Task DeleteAsync<T>(string id) where T : Resource
        {
            // Unlike ReadAsync, the type segment comes from the CLR name of T, e.g. Patient with
            // id "7" gives "Patient/7".
            await _fhirClient.DeleteAsync(typeof(T).Name + "/" + id);
        }
        public async Task<CapabilityStatement> GetConformanceStatementAsync()
        {
            return await _fhirClient.CapabilityStatementAsync();
        }
        public async Task<Parameters> ValidateCodeAsync(string code, string system, string valueSetUrl)
        {
            var parameters = new Parameters()
                .Add("code", new Code(code))
                .Add("system", new FhirUri(system))
                .Add("url", new FhirUri(valueSetUrl));

            var result = await _fhirClient.TypeOperationAsync<ValueSet>("validate-code", parameters);
            // The cast throws InvalidCastException if the server answers with any resource other
            // than Parameters.
            return (Parameters)result;
        }

        public async Task<T> GetAllAsync<T>(string resourceType, CancellationToken? ct = default) where T : Resource 
        {
            if (string.IsNullOrEmpty(resourceType)) throw new ArgumentNullException(nameof(resourceType));

            // If resourceType is just type name, use it directly as relative URL
            var relativeUrl = new Uri(resourceType, UriKind.Relative);

            // A bare type name such as "Patient" becomes a search on that type, answered with a
            // Bundle; a result that is not T falls through to the exception below.
            var result = await _fhirClient.GetAsync(relativeUrl, ct);

            if (result is T resource)
            {
                return resource;
            }

            throw new InvalidOperationException($"The fetched resource is not of the expected type: {typeof(T).Name}");
        }

        public async Task<string> GetNextSequentialIdAsync<T>(string resourceType) where T : Resource
        {

            var bundle = await GetAllAsync<Bundle>(resourceType);
            // Total can count more matches than the page returned in Entry; the entry count is
            // used only when the server omits Total.
            int totalResources = bundle.Total ?? bundle.Entry.Count;

            // Check if there are any resources of the given type
            if (totalResources == 0)
            {
                return "1000";
            }

            // Past the highest numeric id as well, so that an id freed by a deletion is not given again
            int maxId = Math.Max(1000 + totalResources, bundle.Entry.Select(e => int.TryParse(e.Resource?.Id, out var id) ? id + 1 : 0).DefaultIfEmpty(0).Max());

            return maxId.ToString();
        }

        public async Task<ProcessMessageResponseDto> CreateAsync(string url, object body)
        {
            // The body is sent as its ToString() text, so the caller passes a JSON string or an
            // object whose ToString yields FHIR JSON.
            var content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/fhir+json");
            var response = await _httpClient.PostAsync(url, content);
            return new ProcessMessageResponseDto
            {
                StatusCode = response.StatusCode,
                Content = await response.Content.ReadAsStringAsync()
            };
        }

        public void HandleResponse(ProcessMessageResponseDto response)
        {
            // Any 4xx or 5xx status throws with the raw body; lower statuses go on to the content
            // check.
            if ((int)response.StatusCode >= 400)
            {
                throw new InvalidOperationException($"The endpoint answered {(int)response.StatusCode}: {response.Content}");
            }
            HandleResponse(response.Content);
        }

        public void HandleResponse(string content)
        {
            // A body that is not a JSON object, such as an empty one, makes Parse throw a
            // JsonReaderException.
            var answer = Newtonsoft.Json.Linq.JObject.Parse(content);
            if ((string)answer["resourceType"] == "OperationOutcome")
            {
                // Only the first issue's details.text is reported; if any step of that path is
                // missing, the null-conditional chain yields null and the message ends after the
                // colon.
                throw new InvalidOperationException("The endpoint answered an OperationOutcome: " + answer["issue"]?[0]?["details"]?["text"]);
            }
        }

        public Bundle Deserialize(string content)
        {
            return new FhirJsonParser().Parse<Bundle>(content);
        }

    }
}
