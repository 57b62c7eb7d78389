/*
 * Holds only an identifier's value, without its system.
 */
namespace FHIRPackage.Dtos;

public class SimplifiedIdentifierDto
{
    public string? Value { get; set; }
}
