/*
 * Integration tests for the settings service and the module's startup registrations, run on
 * RoTestBase's freshly seeded database as tenant 1, user 1. The settings tests read through
 * GetSettings. They check the defaults when the tenant has stored nothing. They then edit the
 * returned object, save it with UpdateSettings and read it back, both for that tenant and for
 * tenant 2. The module test resolves the feature manager and the authorization and notification
 * configurations to confirm the providers are registered.
 */
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Configuration.Startup;
using Abp.Notifications;
using Peltafen.Compliance.RoModule;
using Peltafen.Compliance.RoModule.Settings;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    public class RoSettingsAndModuleTests : RoTestBase
    {
        private readonly IRoSettingsApplicationService _settings;

        public RoSettingsAndModuleTests()
        {
            _settings = Resolve<IRoSettingsApplicationService>();
        }

        [Fact]
        public async Task Settings_are_the_provider_defaults_when_the_tenant_stored_none()
        {
            var settings = (await _settings.GetSettings()).AnalysisSettings;

            Assert.Equal("", settings.RiskMapActiveWorkflow);
            // The tuple comparison checks the scale bounds and the CIA value in one assertion, all
            // as strings.
            Assert.Equal(("1", "5", "10"), (settings.Iso70001_ScaleMin, settings.Iso70001_ScaleMax, settings.Iso70001_Aspect9intCIAValue));
            Assert.Equal("Infinity", settings.Iso70001_Criticality_ExtremeMaxValue);
        }

        [Fact]
        public async Task Updated_settings_are_read_back_for_that_tenant_only()
        {
            var edit = await _settings.GetSettings();
            edit.AnalysisSettings.Iso70001_ScaleMax = "7";
            edit.AnalysisSettings.RiskTreatmentActiveWorkflow = "wf-1";

            await _settings.UpdateSettings(edit);
            var stored = (await _settings.GetSettings()).AnalysisSettings;
            // Switching the session tenant after the update shows that the saved values are stored
            // per tenant, so tenant 2 must still see the defaults "5" and "".
            AbpSession.TenantId = 2;
            var otherTenant = (await _settings.GetSettings()).AnalysisSettings;

            // ScaleMin stays "1" even though it went through UpdateSettings untouched, so fields
            // the caller didn't edit keep their default.
            Assert.Equal(("7", "wf-1", "1"), (stored.Iso70001_ScaleMax, stored.RiskTreatmentActiveWorkflow, stored.Iso70001_ScaleMin));
            Assert.Equal(("5", ""), (otherTenant.Iso70001_ScaleMax, otherTenant.RiskTreatmentActiveWorkflow));
        }

        [Fact]
        public void Module_start_puts_the_providers_in_force()
        {
            var feature = Resolve<IFeatureManager>().Get(RoConsts.FeatureTrialWaterMark);
            var input = Assert.IsType<FreeTextInputType>(feature.InputType);

            Assert.Equal("100", feature.DefaultValue);
            // Together with the next line this pins the watermark text limit at exactly 100
            // characters, inclusive.
            Assert.True(input.Validator.IsValid(new string('x', 100)));
            Assert.False(input.Validator.IsValid(new string('x', 101)));
            Assert.Contains(typeof(RoAuthorizationProvider), Resolve<IAuthorizationConfiguration>().Providers);
            Assert.Contains(typeof(RoNotificationProvider), Resolve<INotificationConfiguration>().Providers);
        }
    }
}
