/*
 * Checks the license tables behind the Insurer, Payer and Provider enums, the codes of
 * ClaimSubType and ClaimInformationCategory, and how CoverageEligibilityRequestDto takes its
 * licenses from the active settings row. Most tests are pure and build a settings object in memory
 * with Setting. Only the last test starts a JobHost, because the DTO reads the database.
 */
using FHIRPackage.DbContexts;
using FHIRPackage.Dtos;
using FHIRPackage.Enums;
using FHIRPackage.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FHIRPackage.Tests;

public class LicenceAndCodeTests
{
    /// <summary>
    /// Only IsActive and IsSandbox are set. The cases below show that the same member gets a
    /// different license depending on the sandbox flag.
    /// </summary>
    private static DhamaniSetting Setting(bool sandbox) => new() { IsActive = true, IsSandbox = sandbox };

    [Theory]
    [InlineData(Insurer.OQIC, true, "LICNS-00007")]
    [InlineData(Insurer.OQIC, false, "NI/32")]
    [InlineData(Insurer.Mednet, false, "TPA/004")]
    [InlineData(Insurer.LIVA, true, "NI/23")]
    public void InsurerLicence_ComesFromTheTableOfTheSetting(Insurer insurer, bool sandbox, string licence)
    {
        Assert.Equal(licence, insurer.GetLicenseNumber(Setting(sandbox)));
        // The cast to object selects the constructor that takes an object, which must still
        // recognize the enum and return the same license.
        Assert.Equal((licence, insurer.ToString()), (new OrganizationDetailsDto((object)insurer, Setting(sandbox)).License, insurer.GetName()));
    }

    [Theory]
    [InlineData(Payer.TakafulOmanInsurance, true, "LICNS-2023157")]
    [InlineData(Payer.TakafulOmanInsurance, false, "NI/37")]
    [InlineData(Payer.ShahlaaInsuranceCompany, true, "INS90000004")]
    public void PayerLicence_ComesFromTheTableOfTheSetting(Payer payer, bool sandbox, string licence)
    {
        Assert.Equal(licence, new OrganizationDetailsDto(payer, Setting(sandbox)).License);
    }

    [Theory]
    [InlineData(Provider.SyvelorHospital, true, "PRV-939099")]
    [InlineData(Provider.SyvelorHospital, false, "PRV-3224")]
    [InlineData(Provider.GoldenMedicalCenter, false, "PRV-PROV0002")]
    public void ProviderLicence_ComesFromTheTableOfTheSetting(Provider provider, bool sandbox, string licence)
    {
        Assert.Equal((licence, provider.ToString()), (new OrganizationDetailsDto(provider, Setting(sandbox)).License, provider.GetName()));
    }

    [Fact]
    public void Licences_RefuseAnUnknownMemberAndAMissingSetting()
    {
        // Assert.Throws matches the exact exception type. An undefined member must give
        // ArgumentOutOfRangeException, and a null setting or a string name must give plain
        // ArgumentException, not a subclass.
        Assert.Throws<ArgumentOutOfRangeException>(() => ((Insurer)99).GetLicenseNumber(Setting(true)));
        Assert.Throws<ArgumentOutOfRangeException>(() => ((Payer)99).GetLicenseNumber(Setting(false)));
        Assert.Throws<ArgumentOutOfRangeException>(() => ((Provider)99).GetLicenseNumber(Setting(true)));
        Assert.Throws<ArgumentException>(() => Insurer.AXA.GetLicenseNumber(null));
        Assert.Throws<ArgumentException>(() => new OrganizationDetailsDto("AXA", Setting(true)));
    }

    [Theory]
    [InlineData(ClaimSubType.op, "op", "OutPatient")]
    [InlineData(ClaimSubType.ip, "ip", "InPatient")]
    [InlineData(ClaimSubType.emr, "emr", "Emergency")]
    public void ClaimSubType_HasItsCodeAndDisplay(ClaimSubType subType, string code, string display)
    {
        Assert.Equal((code, display), (subType.ToCode(), subType.ToDisplay()));
    }

    [Fact]
    public void ClaimSubType_RefusesAnUnknownMember()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => ((ClaimSubType)9).ToCode());
        Assert.Throws<ArgumentOutOfRangeException>(() => ((ClaimSubType)9).ToDisplay());
    }

    [Theory]
    [InlineData(ClaimInformationCategory.vitalSignSystolic, "vital-sign-systolic")]
    [InlineData(ClaimInformationCategory.missingTooth, "missingtooth")]
    [InlineData(ClaimInformationCategory.employmentImpacted, "employmentImpacted")]
    [InlineData(ClaimInformationCategory.chiefComplaint, "chief-complaint")]
    [InlineData((ClaimInformationCategory)99, "99")]
    public void ClaimInformationCategory_HasItsDhamaniCode(ClaimInformationCategory category, string code)
    {
        Assert.Equal(code, category.ToFriendlyString());
    }

    /// <summary>
    /// Needs a real context, because the DTO finds the active settings row through the database.
    /// </summary>
    [Fact]
    public async System.Threading.Tasks.Task EligibilityRequest_TakesItsDetailsFromTheActiveSetting_AndRefusesWithoutOne()
    {
        await using var host = await JobHost.StartAsync();
        using var scope = host.Scope();
        var context = scope.ServiceProvider.GetRequiredService<FHIRDbContext>();
        var request = JobHost.Request(scope.ServiceProvider);
        request.UpdateProvider(Provider.EliteHospital);
        request.UpdatePayer(Payer.Cigna);

        Assert.Equal(("PRV-159099", "LICNS-00001", "FI/33"), (request.ProviderDetails.License, request.InsurerDetails.License, request.PayerDetails.License));
        // Same checks reference identity, so InsurerDetails is the object inside the eligibility
        // request, not a copy.
        Assert.Same(request.InsurerDetails, request.CoverageEligibilityRequest.Insurer);
        // Deactivating the only row leaves no active setting. Both a later UpdateInsurer and a new
        // DTO must then throw InvalidOperationException.
        context.DhamaniSettings.Single().IsActive = false;
        context.SaveChanges();
        Assert.Throws<InvalidOperationException>(() => request.UpdateInsurer(Insurer.OQIC));
        Assert.Throws<InvalidOperationException>(() => new CoverageEligibilityRequestDto(context, scope.ServiceProvider.GetRequiredService<Serilog.ILogger>()));
    }
}
