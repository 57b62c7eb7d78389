/*
 * Result of a FHIR message exchange. IsSuccess starts true, so failure has to be set explicitly.
 * SimplifiedResponse holds any type, and callers cast it to the type each call gives.
 */
using Hl7.Fhir.Model;

namespace FHIRPackage.Dtos;

public class BundleResponseDto
{
    public bool IsSuccess { get; set; } = true;
    public string? Message { get; set; }
    public List<string>? Errors { get; set; }
    public object? SimplifiedResponse { get; set; }
    public Bundle? Data { get; set; }

    // The same bundle as Data.
    public Bundle? Bundle
    {
        get => Data;
        set => Data = value;
    }

    public CoverageElegibilityResourceDto? CoverageElegibility { get; set; }
    public string? RawResponse { get; set; }
}
