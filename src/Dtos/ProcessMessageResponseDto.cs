using System.Net;

namespace FHIRPackage.Dtos;

/// <summary>
/// The answer of a $process-message endpoint.
/// </summary>
public class ProcessMessageResponseDto
{
    /// <summary>
    /// Content holds the response body as a string; IFhirClient.HandleResponse takes this whole
    /// object.
    /// </summary>
    public HttpStatusCode StatusCode { get; set; }
    public string Content { get; set; }
}
