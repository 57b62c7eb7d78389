/*
 * Reads single FHIR resources by type and id from one server through a Firely FhirClient, for
 * types such as Patient, Coverage, Claim, ServiceRequest and Task. Each getter builds a "Type/id"
 * path, so id "12" in GetPatient reads Patient/12, and returns the typed result. None of them
 * catch anything, so errors raised by the client reach the caller. GetPractitionerByCustomId is
 * the one search: it matches practitioners by license identifier and keeps the first hit.
 */
using FHIRPackage.Interfaces;
using Hl7.Fhir.Model;
using Hl7.Fhir.Rest;
using System;
using System.Linq;
using System.Runtime.Intrinsics.Arm;
using System.Threading.Tasks;

namespace FHIRPackage.Services
{
    public class FhirDataService : IFhirDataService
    {
        private readonly FhirClient _fhirClient;

        public FhirDataService(string endpoint)
        {
            // The endpoint is passed on without checks; every read below resolves against it.
            _fhirClient = new FhirClient(endpoint);
        }
        public async Task<CoverageEligibilityRequest> GetCoverageEligibilityRequest(string id)
        {
            var coverageEligibilityRequest = await _fhirClient.ReadAsync<CoverageEligibilityRequest>($"CoverageEligibilityRequest/{id}");
            return coverageEligibilityRequest;
        }
        public async Task<Coverage> GetCoverage(string id)
        {
            var coverage = await _fhirClient.ReadAsync<Coverage>($"Coverage/{id}");
            return coverage;
        }

        public async Task<Patient> GetPatient(string id)
        {
            var patient = await _fhirClient.ReadAsync<Patient>($"Patient/{id}");
            return patient;
        }
        public async Task<Organization> GetOrganization(string id)
        {
            var organization = await _fhirClient.ReadAsync<Organization>($"Organization/{id}");
            return organization;
        }

        public async Task<Claim> GetClaim(string id)
        {
            var claim = await _fhirClient.ReadAsync<Claim>($"Claim/{id}");
            return claim;
        }

        public async Task<Practitioner> GetPractitioner(string id)
        {
            var practitioner = await _fhirClient.ReadAsync<Practitioner>($"Practitioner/{id}");
            return practitioner;
        }


        public async Task<Practitioner> GetPractitionerByCustomId(string customId)
        {
            // The identifier token has the form system|value, so a license number "P-55" is
            // searched for under the fixed practitioner-license system.
            var searchParams = new SearchParams()
                .Where("identifier=http://dhamani.om/license/practitioner-license" + "|" + customId)
                ;

            var bundle = await _fhirClient.SearchAsync<Practitioner>(searchParams);

            // Retrieve the practitioner from the bundle
            var practitionerByCustomId = bundle.Entry.Select(entry => (Practitioner)entry.Resource).FirstOrDefault();

            return practitionerByCustomId;

        }
        
        public async Task<CommunicationRequest> GetCommunicationRequest(string id)
        {
            var communicationRequest = await _fhirClient.ReadAsync<CommunicationRequest>($"CommunicationRequest/{id}");
            return communicationRequest;
        }

        public async Task<Communication> GetCommunication(string id)
        {
            var communication = await _fhirClient.ReadAsync<Communication>($"Communication/{id}");
            return communication;
        }
        
        public async Task<ServiceRequest> GetServiceRequest(string id)
        {
            var serviceRequest = await _fhirClient.ReadAsync<ServiceRequest>($"ServiceRequest/{id}");
            return serviceRequest;
        }

        /// <summary>
        /// Hl7.Fhir.Model.Task is spelled out because both System.Threading.Tasks and
        /// Hl7.Fhir.Model are imported and both define Task.
        /// </summary>
        public async Task<Hl7.Fhir.Model.Task> GetTask(string id)
        {
            var task = await _fhirClient.ReadAsync<Hl7.Fhir.Model.Task>($"Task/{id}");
            return task;
        }

        public async Task<Encounter> GetEncounter(string id)
        {
            var encounter = await _fhirClient.ReadAsync<Encounter>($"Encounter/{id}");
            return encounter;
        }
    }
}
