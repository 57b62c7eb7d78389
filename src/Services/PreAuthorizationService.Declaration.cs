using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using FHIRPackage.Interfaces;
using Microsoft.Extensions.Configuration;
using Serilog;
using System.Text.Json.Serialization;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using System.Resources;
using Hl7.Fhir.Utility;
using System.Web;
using Hl7.Fhir.ElementModel;
using static System.Reflection.Metadata.BlobBuilder;
using Newtonsoft.Json;

namespace FHIRPackage.Services
{
    public partial class PreAuthorizationService : IPreAuthorization
    {
    }
}
