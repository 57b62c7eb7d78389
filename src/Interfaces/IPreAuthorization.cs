/*
 * Declares asynchronous eligibility pre-authorization requests and polls, each returning a
 * BundleResponseDto.
 */
using FHIRPackage.Dtos;
using FHIRPackage.Enums;

namespace FHIRPackage.Interfaces;
public interface IPreAuthorization
{

    Task<BundleResponseDto> CreateCoverageEligibilityPreAuthorizationAsync(EligibilityRequestType requestType, CoverageEligibilityRequestDto requestDto);
    Task<BundleResponseDto> SendPollRequestAsync(string AuthId, string insurerLicense);
    Task<BundleResponseDto> PreAuthRequest(CoverageEligibilityRequestDto requestDto, string requestType);
    /// <summary>
    /// Takes the insurer license before AuthId, the reverse of the argument order in
    /// SendPollRequestAsync.
    /// </summary>
    Task<BundleResponseDto> PreAuthorizationPoll(string insurerLicense, string AuthId);
}
