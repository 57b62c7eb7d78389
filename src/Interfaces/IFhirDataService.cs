/*
 * Reads single FHIR resources by id, one method per resource type, plus a second practitioner
 * lookup by a custom id. The task getter spells out Hl7.Fhir.Model.Task to tell that resource from
 * System.Threading.Tasks.Task.
 */
using Hl7.Fhir.Model;

namespace FHIRPackage.Interfaces;
public interface IFhirDataService
{
    Task<CoverageEligibilityRequest> GetCoverageEligibilityRequest(string id);
    Task<Coverage> GetCoverage(string id);
    Task<Patient> GetPatient(string id);
    Task<Organization> GetOrganization(string id);
    Task<Claim> GetClaim(string id);
    Task<Practitioner> GetPractitioner(string id);
    Task<Practitioner> GetPractitionerByCustomId(string customId);
    Task<CommunicationRequest> GetCommunicationRequest(string id);
    Task<Communication> GetCommunication(string id);
    Task<ServiceRequest> GetServiceRequest(string id);
    Task<Hl7.Fhir.Model.Task> GetTask(string id);
    Task<Encounter> GetEncounter(string id);
}
