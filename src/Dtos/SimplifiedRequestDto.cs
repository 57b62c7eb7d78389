/*
 * Holds only the reference string that points at the request.
 */
namespace FHIRPackage.Dtos;

public class SimplifiedRequestDto
{
    public string? Reference { get; set; }
}
