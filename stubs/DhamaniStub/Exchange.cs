// DhamaniStub: stand-in for the Dhamani exchange and the insurers behind it (see Program.cs).
// Ad-hoc adjudication, the whole rule of this stand-in:
// - eligibility: a patient whose identifier has no value is refused (error BV-00027); anyone else is covered,
//   and when benefits are asked each comes with an allowed annual amount of AnnualLimit OMR;
// - pre-authorizations and claims are queued for the provider and delivered once, at its next poll: every item is
//   approved at its unit price times its quantity and factor; the patient pays the item's patient share (copay), the insurer the rest;
// - a cancel is completed when it names an authorization the stand-in holds, and rejected otherwise.
// Every id, identifier, reference, item and amount in an answer otherwise comes from the request.
using Hl7.Fhir.Model;
using Task = Hl7.Fhir.Model.Task;

namespace DhamaniStub;

public class Exchange
{
    public const decimal AnnualLimit = 15000m;
    private const string Events = "http://dhamani.om/terminology/CodeSystem/om-message-events";
    private const string Profiles = "http://dhamani.om/fhir/om/dhamani-fs/StructureDefinition/";
    private const string OrganizationTypes = "http://dhamani.om/terminology/CodeSystem/organization-type";
    private const string Adjudication = "http://terminology.hl7.org/CodeSystem/adjudication";

    private record Queued(string Provider, string AuthorizationId, Claim Claim, Bundle Request);

    private readonly List<Queued> _queue = [];
    private readonly HashSet<string> _authorizations = [];
    private readonly object _lock = new();

    public Bundle Process(Bundle message, bool insurerEndpoint)
    {
        var header = message.Entry.Select(e => e.Resource).OfType<MessageHeader>().FirstOrDefault()
                     ?? throw new ArgumentException("The message has no MessageHeader.");
        var claim = Find<Claim>(message);
        var task = Find<Task>(message);
        var code = (header.Event as Coding)?.Code;
        var eventCode = code switch
        {
            "eligibility-request" or "priorauth-request" or "claim-request" or "poll-request" or "cancel-request" => code,
            _ when claim?.Use == ClaimUseCode.Preauthorization => "priorauth-request",
            _ when claim?.Use == ClaimUseCode.Claim => "claim-request",
            _ when task?.Code?.Coding.FirstOrDefault()?.Code is "poll" or "cancel" => task.Code.Coding[0].Code + "-request",
            _ when Find<CoverageEligibilityRequest>(message) != null => "eligibility-request",
            _ => throw new ArgumentException("The message is none of eligibility, pre-authorization, claim, poll or cancel.")
        };
        lock (_lock)
        {
            var (answerEvent, resources) = eventCode switch
            {
                "eligibility-request" => ("eligibility-response", Eligibility(message)),
                "priorauth-request" => ("priorauth-response", Queue(message, Need(claim, "Claim"))),
                "claim-request" => ("claim-response", Queue(message, Need(claim, "Claim"))),
                "poll-request" => ("poll-response", Poll(Need(task, "Task"), insurerEndpoint)),
                _ => ("cancel-response", Cancel(Need(task, "Task")))
            };
            return MessageBundle(answerEvent, header, resources);
        }
    }

    private List<Resource> Eligibility(Bundle message)
    {
        var request = Need(Find<CoverageEligibilityRequest>(message), "CoverageEligibilityRequest");
        var patient = Need(Find<Patient>(message), "Patient");
        var coverage = Need(Find<Coverage>(message), "Coverage");
        var response = new CoverageEligibilityResponse
        {
            Id = Guid.NewGuid().ToString(),
            Meta = Profile("eligibility-response"),
            Identifier = [new Identifier($"http://{LicenceOf(request.Insurer.Reference)}.dhamani.om/identifier/coverageeligibilityresponse", Guid.NewGuid().ToString("N"))],
            Status = FinancialResourceStatusCodes.Active,
            Purpose = request.Purpose.Select(p => (CoverageEligibilityResponse.EligibilityResponsePurpose?)Enum.Parse<CoverageEligibilityResponse.EligibilityResponsePurpose>(p.ToString()!)).ToList(),
            Patient = new ResourceReference(request.Patient.Reference),
            Created = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
            Requestor = new ResourceReference(request.Provider?.Reference),
            Request = new ResourceReference(FullUrlOf(message, request)),
            Insurer = new ResourceReference(request.Insurer.Reference),
            Outcome = ClaimProcessingCodes.Complete
        };
        if (patient.Identifier.All(i => string.IsNullOrEmpty(i.Value)))
        {
            response.Outcome = ClaimProcessingCodes.Error;
            response.Disposition = "BV-00027: Patient identifier is required.";
            response.Error = [new CoverageEligibilityResponse.ErrorsComponent
            {
                Code = Concept("http://dhamani.om/terminology/CodeSystem/adjudication-error", "BV-00027", "Patient identifier is required")
            }];
            return [response, patient];
        }
        response.Disposition = "Patient is covered.";
        var insurance = new CoverageEligibilityResponse.InsuranceComponent
        {
            Coverage = new ResourceReference(request.Insurance.FirstOrDefault()?.Coverage?.Reference ?? FullUrlOf(message, coverage)),
            Inforce = true
        };
        if (request.Purpose.Contains(CoverageEligibilityRequest.EligibilityRequestPurpose.Benefits))
        {
            insurance.Item.Add(new CoverageEligibilityResponse.ItemsComponent
            {
                Category = Concept("http://dhamani.om/terminology/CodeSystem/benefit-category", "1", "Medical Care"),
                Name = "Medical Care",
                Description = "Annual limit",
                Benefit = [new CoverageEligibilityResponse.BenefitComponent
                {
                    Type = Concept("http://terminology.hl7.org/CodeSystem/benefit-type", "benefit", "Benefit"),
                    Allowed = new Money { Value = AnnualLimit, Currency = Money.Currencies.OMR }
                }]
            });
        }
        response.Insurance.Add(insurance);
        var organizations = message.Entry.Select(e => e.Resource).OfType<Organization>();
        return [response, WithClasses(coverage, LicenceOf(request.Insurer.Reference)), patient, .. organizations];
    }

    private List<Resource> Queue(Bundle message, Claim claim)
    {
        var identifier = claim.Identifier.FirstOrDefault() ?? throw new ArgumentException("The Claim has no identifier.");
        var provider = LicenceOf(claim.Provider?.Reference);
        _queue.Add(new Queued(provider, identifier.Value, claim, message));
        if (claim.Use == ClaimUseCode.Preauthorization)
        {
            _authorizations.Add(identifier.Value);
        }
        var claimResponse = new ClaimResponse
        {
            Id = Guid.NewGuid().ToString(),
            Meta = Profile(claim.Use == ClaimUseCode.Claim ? "claim-response" : "priorauth-response"),
            Status = FinancialResourceStatusCodes.Active,
            Type = claim.Type,
            Use = claim.Use,
            Patient = claim.Patient,
            Created = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
            Insurer = claim.Insurer,
            Requestor = claim.Provider,
            Request = new ResourceReference { Type = "Claim", Identifier = new Identifier(identifier.System, identifier.Value) },
            Outcome = ClaimProcessingCodes.Queued
        };
        return [claimResponse, .. message.Entry.Select(e => e.Resource).Where(r => r is Organization or Patient)];
    }

    private List<Resource> Poll(Task task, bool insurerEndpoint)
    {
        var provider = LicenceOf(task.Requester?.Reference);
        var delivered = _queue.Where(q => string.Equals(q.Provider, provider, StringComparison.OrdinalIgnoreCase)).ToList();
        _queue.RemoveAll(delivered.Contains);
        task.Status = Task.TaskStatus.Completed;
        var answer = new List<Resource> { task };
        foreach (var queued in delivered)
        {
            var claimResponse = Adjudicate(queued);
            var coverage = Find<Coverage>(queued.Request);
            var nested = new List<Resource> { claimResponse };
            if (coverage != null)
            {
                nested.Add(WithClasses(coverage, LicenceOf(queued.Claim.Insurer?.Reference)));
            }
            nested.AddRange(queued.Request.Entry.Select(e => e.Resource).Where(r => r is Patient or Organization));
            answer.Add(MessageBundle(claimResponse.Use == ClaimUseCode.Claim ? "claim-response" : "priorauth-response", null, nested));
            if (insurerEndpoint)
            {
                answer.Add(claimResponse);
            }
        }
        return answer;
    }

    private static ClaimResponse Adjudicate(Queued queued)
    {
        var claim = queued.Claim;
        var insurerLicence = LicenceOf(claim.Insurer?.Reference);
        var items = claim.Item.Select(item =>
        {
            var quantity = item.Quantity?.Value is > 0 ? item.Quantity.Value.Value : 1;
            var eligible = (item.UnitPrice?.Value ?? 0) * quantity * (item.Factor ?? 1);
            var copay = Math.Min(eligible, (item.GetExtension(Profiles + "extension-patient-share")?.Value as Money)?.Value ?? 0);
            return new ClaimResponse.ItemComponent
            {
                ItemSequence = item.Sequence,
                Extension = [new Extension(Profiles + "extension-adjudication-outcome",
                    Concept("http://dhamani.om/terminology/CodeSystem/adjudication-outcome", "approved", "Approved"))],
                Adjudication =
                [
                    new ClaimResponse.AdjudicationComponent { Category = new CodeableConcept(Adjudication, "eligible"), Amount = Omr(eligible), Reason = Concept("http://dhamani.om/terminology/CodeSystem/adjudication-reason", "active", "Active contract") },
                    new ClaimResponse.AdjudicationComponent { Category = new CodeableConcept("http://dhamani.om/terminology/CodeSystem/adjudication", "validation-outcome"), Value = 0 },
                    new ClaimResponse.AdjudicationComponent { Category = new CodeableConcept(Adjudication, "benefit"), Amount = Omr(eligible - copay) },
                    new ClaimResponse.AdjudicationComponent { Category = new CodeableConcept(Adjudication, "copay"), Amount = Omr(copay) },
                    new ClaimResponse.AdjudicationComponent { Category = new CodeableConcept("http://dhamani.om/terminology/CodeSystem/adjudication", "approved-quantity"), Value = quantity }
                ]
            };
        }).ToList();
        var benefit = items.SelectMany(i => i.Adjudication).Where(a => a.Category.Coding[0].Code == "benefit").Sum(a => a.Amount.Value ?? 0);
        return new ClaimResponse
        {
            Id = Guid.NewGuid().ToString(),
            Meta = Profile(claim.Use == ClaimUseCode.Claim ? "claim-response" : "priorauth-response"),
            Identifier = [new Identifier($"http://{insurerLicence}.dhamani.om/claimresponse", Guid.NewGuid().ToString("N"))],
            Status = FinancialResourceStatusCodes.Active,
            Type = claim.Type,
            SubType = claim.SubType ?? Concept("http://dhamani.om/terminology/CodeSystem/claim-subtype", "op", "OutPatient"),
            Use = claim.Use,
            Patient = claim.Patient,
            Created = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
            Insurer = claim.Insurer,
            Requestor = claim.Provider,
            Request = new ResourceReference { Type = "Claim", Identifier = new Identifier(claim.Identifier[0].System, queued.AuthorizationId) },
            Outcome = ClaimProcessingCodes.Complete,
            Disposition = "All items approved.",
            PreAuthRef = claim.Use == ClaimUseCode.Preauthorization ? queued.AuthorizationId : null,
            Insurance = claim.Insurance.Select(i => new ClaimResponse.InsuranceComponent { Sequence = i.Sequence, Focal = i.Focal, Coverage = i.Coverage }).ToList(),
            Item = items,
            Total = [new ClaimResponse.TotalComponent { Category = new CodeableConcept(Adjudication, "benefit"), Amount = Omr(benefit) }]
        };
    }

    private List<Resource> Cancel(Task task)
    {
        var authorizationId = task.Focus?.Identifier?.Value;
        if (authorizationId != null && _authorizations.Remove(authorizationId))
        {
            _queue.RemoveAll(q => q.AuthorizationId == authorizationId);
            task.Status = Task.TaskStatus.Completed;
        }
        else
        {
            task.Status = Task.TaskStatus.Rejected;
            task.StatusReason = new CodeableConcept { Text = $"No authorization {authorizationId} is held." };
        }
        return [task];
    }

    private static Bundle MessageBundle(string answerEvent, MessageHeader? request, List<Resource> resources)
    {
        var header = new MessageHeader
        {
            Id = Guid.NewGuid().ToString(),
            Meta = Profile("message-header"),
            Event = new Coding(Events, answerEvent),
            Source = new MessageHeader.MessageSourceComponent { Endpoint = "http://dhamani.om/$process-message", Name = "dhamani" },
            Focus = [new ResourceReference($"{resources[0].TypeName}/{resources[0].Id}")]
        };
        if (request != null)
        {
            header.Destination = [new MessageHeader.MessageDestinationComponent { Endpoint = request.Source?.Endpoint ?? "", Receiver = request.Sender }];
            header.Response = new MessageHeader.ResponseComponent { Identifier = request.Id, Code = MessageHeader.ResponseType.Ok };
        }
        return new Bundle
        {
            Id = Guid.NewGuid().ToString(),
            Meta = Profile("bundle"),
            Type = Bundle.BundleType.Message,
            Timestamp = DateTimeOffset.Now,
            Entry = resources.Prepend(header).Select(r => new Bundle.EntryComponent { FullUrl = $"{r.TypeName}/{r.Id}", Resource = r }).ToList()
        };
    }

    // The coverage as the insurer holds it: with its group (the insurer) and plan classes.
    private static Coverage WithClasses(Coverage coverage, string insurerLicence)
    {
        var coverageClass = "http://terminology.hl7.org/CodeSystem/coverage-class";
        bool Has(string code) => coverage.Class.Any(c => c.Type?.Coding.Any(t => t.Code == code) == true);
        if (!Has("plan"))
        {
            coverage.Class.Add(new Coverage.ClassComponent { Type = new CodeableConcept(coverageClass, "plan"), Value = coverage.Identifier.FirstOrDefault()?.Value ?? coverage.Id, Name = "plan" });
        }
        if (!Has("group"))
        {
            coverage.Class.Add(new Coverage.ClassComponent { Type = new CodeableConcept(coverageClass, "group"), Value = insurerLicence, Name = insurerLicence });
        }
        return coverage;
    }

    // "http://PRV-1.dhamani.om/Organization/7" -> "PRV-1"
    private static string LicenceOf(string? reference)
    {
        var host = reference?.Split('/', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) ?? "";
        return host.EndsWith(".dhamani.om", StringComparison.OrdinalIgnoreCase) ? host[..^".dhamani.om".Length] : host;
    }

    private static string FullUrlOf(Bundle message, Resource resource) =>
        message.Entry.First(e => e.Resource == resource).FullUrl ?? $"{resource.TypeName}/{resource.Id}";

    private static T? Find<T>(Bundle message) where T : Resource => message.Entry.Select(e => e.Resource).OfType<T>().FirstOrDefault();

    private static T Need<T>(T? resource, string name) where T : Resource => resource ?? throw new ArgumentException($"The message carries no {name}.");

    private static Meta Profile(string name) => new() { Profile = [$"{Profiles}{name}|1.0.0"] };

    private static CodeableConcept Concept(string system, string code, string display) => new() { Coding = [new Coding(system, code, display)] };

    private static Money Omr(decimal value) => new() { Value = value, Currency = Money.Currencies.OMR };
}
