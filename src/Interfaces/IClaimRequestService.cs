/*
 * Builds a claim request from an eligibility request DTO, sends a ready bundle and polls, each
 * keyed by the same claimResponseId string.
 */
using FHIRPackage.Dtos;
using Hl7.Fhir.Model;

namespace FHIRPackage.Interfaces;
public interface IClaimRequestService
{
    Task<BundleResponseDto> CreateClaimRequestAsync(string claimResponseId, CoverageEligibilityRequestDto requestDto);
    Task<BundleResponseDto> SendClaimRequest(Bundle claimRequest, string claimResponseId);
    Task<SimplifiedClaimRequestResponseDto> SendPollRequestAsync(string claimResponseId);
}
