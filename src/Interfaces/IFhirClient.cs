/*
 * Contract for a FHIR server client. It covers typed create, read, update and delete, the
 * capability statement and code validation against a value set. It also reads every resource of a
 * type and gets the next sequential id. CreateAsync(url, body) answers with a status and raw
 * content, which the HandleResponse overloads and Deserialize then work on.
 */
using FHIRPackage.Dtos;
using Hl7.Fhir.Model;

namespace FHIRPackage.Interfaces;
public interface IFhirClient
{
    Task<T> CreateAsync<T>(T resource) where T : Resource;
    Task<T> ReadAsync<T>(string resourceType, string id) where T : Resource;
    Task<T> UpdateAsync<T>(T resource) where T : Resource;
    System.Threading.Tasks.Task DeleteAsync<T>(string id) where T : Resource;
    Task<CapabilityStatement> GetConformanceStatementAsync();
    Task<Parameters> ValidateCodeAsync(string code, string system, string valueSetUrl);
    Task<T> GetAllAsync<T>(string resourceType, CancellationToken? ct = default) where T : Resource;
    Task<string> GetNextSequentialIdAsync<T>(string resourceType) where T : Resource;
    Task<ProcessMessageResponseDto> CreateAsync(string url, object body);
    void HandleResponse(ProcessMessageResponseDto response);
    void HandleResponse(string content);
    Bundle Deserialize(string content);
}
