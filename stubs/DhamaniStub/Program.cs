// DhamaniStub: a plain stand-in, for running and testing FHIRPackage here, for the two servers it talks to:
// - the FHIR R4 server (DhamaniSetting.FhirServer): an in-memory REST store under /fhir (FhirStore.cs);
// - the Dhamani exchange with the insurers behind it (DhamaniSetting.ApiAddress, /$process-message, and the
//   insurer endpoint, /integrator/$process-message): answers message bundles from what they carry (Exchange.cs).
// Start: dotnet run --project stubs/DhamaniStub --urls http://127.0.0.1:5080
var app = DhamaniStub.StubServer.Build(args);
app.Run();
