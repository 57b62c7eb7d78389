/*
 * Takes raw JSON response text and handles any errors it reports.
 */
namespace FHIRPackage.Interfaces;
public interface IFhirErrorHandler
{
    void HandleErrors(string jsonResponse);
}
