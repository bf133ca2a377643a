/*
 * Declares the risk evaluation settings with their defaults. Each can be set at application and
 * tenant level and is sent to client-side scripts. RoSettingsApplicationService reads and writes
 * exactly these names, so a setting added here needs matching lines there.
 */
using Abp.Configuration;
using System.Collections.Generic;
using Peltafen.Compliance.Configuration;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// Registered through ABP's setting system. It holds no state and only supplies definitions.
    /// </summary>
    public class RoSettingProvider : SettingProvider
    {
        /// <summary>
        /// ABP resolves a tenant value first when one is present, then the application value, then
        /// the default given here.
        /// </summary>
        public override IEnumerable<SettingDefinition> GetSettingDefinitions(SettingDefinitionProviderContext context)
        {
            // All defaults are strings and callers parse them. The three workflow settings default
            // to an empty string. The scale runs from 1 to 5, UseStepForRange defaults to "1" and
            // StepForRange to "4". The criticality maxima climb 50, 75, 100 and end with the text
            // "Infinity" for the extreme maximum, which cannot be read as an integer.
            return new[] {
                new SettingDefinition(RoRiskEvaluationSettingNames.RiskMapActiveWorkflow, defaultValue: string.Empty, scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.RiskAnalysisActiveWorkflow, defaultValue: string.Empty, scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.RiskTreatmentActiveWorkflow, defaultValue: string.Empty, scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_ScaleMin, defaultValue: "1", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_ScaleMax, defaultValue: "5", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_UseStepForRange, defaultValue: "1", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_StepForRange, defaultValue: "4", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_VulnerabilityValue, defaultValue: "30", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_AspectImpactValue, defaultValue: "10", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_SensibleParticularValue, defaultValue: "30", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_Aspect9intCIAValue, defaultValue: "10", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_Criticality_LowMaxValue, defaultValue: "50", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_Criticality_MediumMaxValue, defaultValue: "75", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_Criticality_HighMaxValue, defaultValue: "100", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true),
                new SettingDefinition(RoRiskEvaluationSettingNames.Iso70001_Criticality_ExtremeMaxValue, defaultValue: "Infinity", scopes: SettingScopes.Application | SettingScopes.Tenant, isVisibleToClients: true)
            };
        }
    }
}
