/*
 * Reads and writes the tenant's risk evaluation settings as one DTO. GetSettings gathers fifteen
 * values through CollectSettings, each resolved by ABP's SettingManager for the session tenant.
 * UpdateSettings writes the same fifteen values back as tenant-level settings. The names match
 * those declared in RoSettingProvider one for one, so adding a setting means changing the
 * provider, both methods here and the DTO together.
 */
using Abp.Application.Services;
using Abp.Authorization;
using Abp.EntityFrameworkCore;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Configuration;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.RoModule.Settings
{
    /// <summary>
    /// Only users with the Tenant_Configuraciones permission may call this service. Every method
    /// needs a tenant in the session, because GetTenantId throws without one.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize(RoPermissionNames.Tenant_Configuraciones)]
    public class RoSettingsApplicationService : RoApplicationServiceBase, IRoSettingsApplicationService
    {
        public RoSettingsApplicationService(
            IDbContextProvider<ComplianceDbContext> dbContextProvider)
        {
        }

        /// <summary>
        /// A tenant that never saved settings gets the application values or the provider defaults,
        /// such as a scale of 1 to 5 and empty workflow names.
        /// </summary>
        public async Task<RoSettingsEditDto> GetSettings()
        {
            var context = await GetComplianceDbContext();
            var tenantId = AbpSession.GetTenantId();
            var workflows = await context.WorkflowDefinitions.Where(e => e.TenantId == tenantId).ToArrayAsync();

            return new RoSettingsEditDto()
            {
                AnalysisSettings = await CollectSettings(context, tenantId)
            };
        }

        /// <summary>
        /// Stores the given risk evaluation settings as the tenant's values.
        /// </summary>
        public async Task UpdateSettings(RoSettingsEditDto settings)
        {
            // GetTenantId throws when the session has no tenant, before any setting is written.
            var tenantId = AbpSession.GetTenantId();
            // A null AnalysisSettings makes the first write below throw a NullReferenceException,
            // so in that case nothing is changed.
            var analysis = settings.AnalysisSettings;
            // Values are stored exactly as sent, as strings. Nothing here checks that ScaleMin
            // stays below ScaleMax. Each call writes one tenant setting, so every field of the DTO
            // is written, including unchanged ones.
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.RiskMapActiveWorkflow, analysis.RiskMapActiveWorkflow);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.RiskAnalysisActiveWorkflow, analysis.RiskAnalysisActiveWorkflow);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.RiskTreatmentActiveWorkflow, analysis.RiskTreatmentActiveWorkflow);
            // The scale and range values are kept as text, so a non-numeric entry is accepted here
            // as it is.
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_ScaleMin, analysis.Iso70001_ScaleMin);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_ScaleMax, analysis.Iso70001_ScaleMax);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_UseStepForRange, analysis.Iso70001_UseStepForRange);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_StepForRange, analysis.Iso70001_StepForRange);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_VulnerabilityValue, analysis.Iso70001_VulnerabilityValue);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_AspectImpactValue, analysis.Iso70001_AspectImpactValue);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_SensibleParticularValue, analysis.Iso70001_SensibleParticularValue);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_Aspect9intCIAValue, analysis.Iso70001_Aspect9intCIAValue);
            // The four criticality maxima are written independently. Their order (50, 75, 100 and
            // Infinity by default) holds only if the client sends them that way.
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_Criticality_LowMaxValue, analysis.Iso70001_Criticality_LowMaxValue);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_Criticality_MediumMaxValue, analysis.Iso70001_Criticality_MediumMaxValue);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_Criticality_HighMaxValue, analysis.Iso70001_Criticality_HighMaxValue);
            await SettingManager.ChangeSettingForTenantAsync(tenantId, RoRiskEvaluationSettingNames.Iso70001_Criticality_ExtremeMaxValue, analysis.Iso70001_Criticality_ExtremeMaxValue);
        }

        /// <summary>
        /// Reads the tenant's risk evaluation settings, RoSettingProvider's default where the
        /// tenant stored no value.
        /// </summary>
        private async Task<RoRiskEvaluationSettings> CollectSettings(ComplianceDbContext cntx, int tenantId)
        {
            // The fifteen reads run one after another, in the same order as the writes in
            // UpdateSettings. A tenant value wins, then the application value, and only then the
            // RoSettingProvider default.
            return new RoRiskEvaluationSettings()
            {
                RiskMapActiveWorkflow = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.RiskMapActiveWorkflow, tenantId),
                RiskAnalysisActiveWorkflow = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.RiskAnalysisActiveWorkflow, tenantId),
                RiskTreatmentActiveWorkflow = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.RiskTreatmentActiveWorkflow, tenantId),
                Iso70001_ScaleMin = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_ScaleMin, tenantId),
                Iso70001_ScaleMax = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_ScaleMax, tenantId),
                Iso70001_UseStepForRange = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_UseStepForRange, tenantId),
                Iso70001_StepForRange = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_StepForRange, tenantId),
                Iso70001_VulnerabilityValue = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_VulnerabilityValue, tenantId),
                Iso70001_AspectImpactValue = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_AspectImpactValue, tenantId),
                Iso70001_SensibleParticularValue = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_SensibleParticularValue, tenantId),
                Iso70001_Aspect9intCIAValue = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_Aspect9intCIAValue, tenantId),
                Iso70001_Criticality_LowMaxValue = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_Criticality_LowMaxValue, tenantId),
                Iso70001_Criticality_MediumMaxValue = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_Criticality_MediumMaxValue, tenantId),
                Iso70001_Criticality_HighMaxValue = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_Criticality_HighMaxValue, tenantId),
                Iso70001_Criticality_ExtremeMaxValue = await SettingManager.GetSettingValueForTenantAsync(RoRiskEvaluationSettingNames.Iso70001_Criticality_ExtremeMaxValue, tenantId)
            };
        }
    }
}
