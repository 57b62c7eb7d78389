/*
 * Sends a cancellation for an earlier authorization. The service first loads the active settings
 * and the newest saved pre-authorization response that matches the insurer and auth id. It then
 * rebuilds the provider and insurer organizations from their stored JSON. Next it creates a FHIR
 * Task with the code cancel on the FHIR server. That task and both organizations are wrapped with
 * a message header into a bundle, which is sent through the bundle service. When settings or saved
 * data are missing, it returns a BundleResponseDto with IsSuccess false instead of throwing.
 */
using FHIRPackage.DbContexts;
using FHIRPackage.Dtos;
using FHIRPackage.Enums;
using FHIRPackage.Extensions;
using FHIRPackage.Interfaces;
using FHIRPackage.ModelsBuilder;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;
using static Hl7.Fhir.Model.Identifier;
using static Hl7.Fhir.Model.Task;

namespace FHIRPackage.Services
{
    public class CancelRequestService : ICancelRequestService
    {
        private readonly IFhirClient _fhirClient;
        private readonly IFhirBundleService _fhirBundleService;
        private readonly FHIRDbContext _context;
        private readonly ILogger _logger;

        public CancelRequestService(IFhirClient fhirClient, IFhirBundleService fhirBundleService, FHIRDbContext context, ILogger logger)
        {
            _fhirClient = fhirClient;
            _fhirBundleService = fhirBundleService;
            _context = context;
            _logger = logger;
        }
        /// <summary>
        /// AuthId is compared without regard to case. The reason code enum is written as its
        /// lowercased name, so a value named Duplicate would be sent as "duplicate".
        /// </summary>
        public async Task<BundleResponseDto> CancelRequest(string AuthId, Provider provider, Insurer insurer, TaskReasonCode taskReasonCode)
        {

            var dhamaniSetting = await _context.DhamaniSettings
      .FirstOrDefaultAsync(x => x.IsActive == true);
            if (dhamaniSetting == null)
            {
                _logger.Error("Dhamani settings are not found in the database.");
                var bundleResponse = new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = "Dhamani settings are not found in the database.",
                    Errors = null // Optional, can be a List<string> for more details
                };
                return bundleResponse;
            }

            // Ordering by Id descending makes the newest matching row win. Both license and auth
            // id are lowercased on each side, so "AUTH-1" matches "auth-1".
            var lastSavedData = await _context.PreAuthReponses
      .OrderByDescending(c => c.Id) // Order by the primary key or timestamp
      .FirstOrDefaultAsync(x => x.InsurerLicense.ToLower() == insurer.GetLicenseNumber(dhamaniSetting).ToLower() && x.AuthIdBuilder.ToLower() == AuthId.ToLower());

            // Check if lastSavedData is null
            if (lastSavedData == null)
            {
                // This early return happens before anything is created on the FHIR server.
                var bundleResponse = new BundleResponseDto
                {
                    IsSuccess = false,
                    Message = "No data found to construct the Poll Request Bundle.",
                    Errors = null // Optional, can be a List<string> for more details
                };
                return bundleResponse;
            }

            var parser = new FhirJsonParser();


            // The Ids of these parsed organizations go into the Task's requester and owner
            // references and into the message header; malformed stored JSON makes Parse throw.
            var insuranceOrganization = parser.Parse<Organization>(lastSavedData.InsuranceOrganizationJson);
            var providerOrganization = parser.Parse<Organization>(lastSavedData.ProviderOrganizationJson);
            // The same Guid serves as both the builder's task id and the identifier value, so both
            // carry one string.
            var taskId = Guid.NewGuid().ToString();
            var task = new TaskBuilder(taskId)
                .SetIdentifier("http://" + provider.GetLicenseNumber(dhamaniSetting) + ".dhamani.om/identifier/Task/Cancel",
                    taskId,
                    IdentifierUse.Official)
                .SetStatus(Hl7.Fhir.Model.Task.TaskStatus.Requested)
                .SetIntent(TaskIntent.Order)
                .SetPriority(RequestPriority.Routine)
                .SetCode("http://dhamani.om/terminology/CodeSystem/task-code", "cancel", "Cancel")
                .SetFocus("Claim", $"http://{provider.GetLicenseNumber(dhamaniSetting)}.dhamani.om/Authorization", AuthId)
                .SetAuthoredOn(DateTime.Now)
                .SetLastModified(DateTime.Now)
                .SetRequester($"http://{provider.GetLicenseNumber(dhamaniSetting)}.dhamani.om/Organization/{providerOrganization.Id}")
                .SetOwner($"http://{provider.GetLicenseNumber(dhamaniSetting)}.dhamani.om/Organization/{insuranceOrganization.Id}")
                .SetReasonCode("http://dhamani.om/terminology/CodeSystem/task-reason-code", taskReasonCode.ToString().ToLower())
                .Build();

            // The task is created on the server before the bundle is built, so the header can
            // reference the server-returned createdTask.Id. If a later step throws, the created
            // Task stays on the server.
            var createdTask = await _fhirClient.CreateAsync(task);

            // Create a MessageHeader resource for cancel request $process-message
            var cancelRequestBundle = new CancelRequestBundleBuilder()
                .SetId(Guid.NewGuid().ToString())

                // MessageHeader Stuff
                .AddMessageHeader(Guid.NewGuid().ToString(),
                                 "http://" + providerOrganization.Id + ".dhamani.om",
                                 "http://dhamani.om/license/provider-license",
                                 providerOrganization.Identifier.First().Value,
                                 "https://" + insurer.GetLicenseNumber(dhamaniSetting) + ".ah.stg.dhamani.om/integrator/$process-message",
                                 "http://dhamani.om/license/payer-license",
                                 insurer.GetLicenseNumber(dhamaniSetting),
                                 $"http://" + provider.GetLicenseNumber(dhamaniSetting) + $".dhamani.om/Task/{createdTask.Id}",
                                 provider.GetLicenseNumber(dhamaniSetting))
                .AddTask(createdTask, provider.GetLicenseNumber(dhamaniSetting))
                .AddOrganization(providerOrganization, provider.GetLicenseNumber(dhamaniSetting))
                .AddOrganization(insuranceOrganization, provider.GetLicenseNumber(dhamaniSetting))
                .Build();


            // The bundle is serialized first, because SendBundleAsync takes the JSON text rather
            // than the Bundle object.
            var cancelRequestJson = await _fhirBundleService.SerializeBundleToJsonAsync(cancelRequestBundle);

            // Send the Cancel Request Bundle and get the response
            var cancelResponse = await _fhirBundleService.SendBundleAsync(cancelRequestJson);
            var responseContent = await cancelResponse.Content.ReadAsStringAsync();
            var responseData = cancelResponse.IsSuccessStatusCode ? parser.Parse<Bundle>(responseContent) : null;


            // IsSuccess mirrors the HTTP status code. The raw response body is returned in
            // SimplifiedResponse for both success and failure, and Message is left unset.
            var response = new BundleResponseDto
            {
                IsSuccess = cancelResponse.IsSuccessStatusCode,
                SimplifiedResponse = responseContent,
                Errors = null // Optional, can be a List<string> for more details
            };
            return response;
        }

    }

}
