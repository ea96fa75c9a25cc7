/*
 * Checks how LicenseEvaluator combines a token, the current time, a VKN and a machine id into a
 * status. The status carries a phase, day counts, a renewal warning and the limits the license
 * allows. Tokens come from LicenseTokenTests.Token, whose term ends 365 days after a fixed issue
 * time and whose hard end the plan catalog sets.
 */
using SolsaTec.Licensing;
using SolsaTec.Licensing.Tokens;

namespace SolsaTec.Tests.Licensing;

public class LicenseEvaluatorTests
{
    /// <summary>
    /// A 64-character lowercase id that matches the machine in the test tokens.
    /// </summary>
    static readonly string Machine = new('a', 64);

    /// <summary>
    /// The Standard hard end is 30 days after the term end: the phase is Active before the term
    /// end, Grace until the hard end and Expired from it. Partial days round up, so -0.2 gives 1
    /// day left and 29.5 gives -29 and 1. The warning starts 30 days before the term end. On Free,
    /// both ends coincide.
    /// </summary>
    [Theory]
    [InlineData(LicensePlan.Standard, -40, LicensePhase.Active, 40, 70, false)]
    [InlineData(LicensePlan.Standard, -30, LicensePhase.Active, 30, 60, true)]
    [InlineData(LicensePlan.Standard, -0.2, LicensePhase.Active, 1, 31, true)]
    [InlineData(LicensePlan.Standard, 0, LicensePhase.Grace, 0, 30, true)]
    [InlineData(LicensePlan.Standard, 29.5, LicensePhase.Grace, -29, 1, true)]
    [InlineData(LicensePlan.Standard, 30, LicensePhase.Expired, -30, 0, false)]
    // Free planda hoşgörü ve önceden uyarı yok: dönem sonu doğrudan kapanıştır.
    [InlineData(LicensePlan.Free, -10, LicensePhase.Active, 10, 10, false)]
    [InlineData(LicensePlan.Free, 0, LicensePhase.Expired, 0, 0, false)]
    public void Phase_follows_term_and_hard_end(LicensePlan plan, double daysAfterTermEnd, LicensePhase phase,
        int daysToTermEnd, int daysToHardEnd, bool warning)
    {
        var token = LicenseTokenTests.Token(plan);
        var now = token.License.TermEnd.AddDays(daysAfterTermEnd);

        var status = LicenseEvaluator.Evaluate(token, now, "1234567890", Machine);

        Assert.Equal(phase, status.Phase);
        Assert.Equal(daysToTermEnd, status.DaysToTermEnd);
        Assert.Equal(daysToHardEnd, status.DaysToHardEnd);
        Assert.Equal(warning, status.RenewalWarning);
        // Only the Expired phase makes the license unusable in these rows.
        Assert.Equal(phase != LicensePhase.Expired, status.IsUsable);
    }

    [Theory]
    [InlineData("1234567890", "", true)]
    [InlineData(" 1234567890", "", false)]
    [InlineData("1234567890", "A", false)]
    public void Vkn_and_machine_must_match_exactly(string vkn, string machineCase, bool usable)
    {
        var token = LicenseTokenTests.Token();
        var machine = machineCase == "A" ? Machine.ToUpperInvariant() : Machine;

        var status = LicenseEvaluator.Evaluate(token, token.IssuedAt, vkn, machine);

        Assert.Equal(vkn == "1234567890", status.VknMatches);
        Assert.Equal(machineCase == "", status.MachineMatches);
        Assert.Equal(usable, status.IsUsable);
        Assert.Equal(usable, status.AllowsModule(LicenseModules.RecordControls));
        Assert.Equal(usable, status.AllowsAnotherControl(0));
    }

    [Fact]
    public void Limits_come_from_the_plan_when_the_token_carries_none()
    {
        var token = LicenseTokenTests.Token(LicensePlan.Standard);

        var status = LicenseEvaluator.Evaluate(token, token.IssuedAt, "1234567890", Machine);

        // With no signed limits, Standard allows 15 controls, so 14 existing controls still permit
        // one more and 15 do not. Companies pass only when they hold the licensed VKN.
        Assert.Equal(15, status.ControlLimit);
        Assert.True(status.AllowsAnotherControl(14));
        Assert.False(status.AllowsAnotherControl(15));
        Assert.False(status.AllowsCompany(companyHasLicensedVkn: false));
        Assert.True(status.AllowsCompany(companyHasLicensedVkn: true));
        Assert.False(status.AllowsModule(LicenseModules.Tasks));
        Assert.False(status.AllowsPremiumTemplates);
    }

    [Fact]
    public void Signed_limits_win_over_the_plan_but_not_over_an_unusable_licence()
    {
        // A Free token signed with Premium features: the features remove the control limit and
        // allow any company and premium templates.
        var token = LicenseTokenTests.Token(LicensePlan.Free,
            PlanCatalog.FeaturesFor(LicenseModules.RecordControls, LicensePlan.Premium));

        var status = LicenseEvaluator.Evaluate(token, token.IssuedAt, "1234567890", Machine);
        var expired = LicenseEvaluator.Evaluate(token, token.License.HardEnd, "1234567890", Machine);

        Assert.Null(status.ControlLimit);
        Assert.True(status.AllowsAnotherControl(10_000));
        Assert.True(status.AllowsCompany(companyHasLicensedVkn: false));
        Assert.True(status.AllowsPremiumTemplates);
        // At the hard end the license is expired, and the signed features then allow nothing.
        Assert.False(expired.AllowsAnotherControl(0));
        Assert.False(expired.AllowsPremiumTemplates);
    }
}
