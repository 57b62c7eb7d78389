/*
 * Cancels a request identified by AuthId between one provider and insurer, giving a
 * BundleResponseDto.
 */
using FHIRPackage.Dtos;
using FHIRPackage.Enums;

namespace FHIRPackage.Interfaces;
public interface ICancelRequestService
{
    Task<BundleResponseDto> CancelRequest(string AuthId, Provider provider, Insurer insurer, TaskReasonCode taskReasonCode);
}
