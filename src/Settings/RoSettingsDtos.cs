/*
 * Declares the contract that reads and updates a tenant's Ro settings, along with the DTOs it
 * exchanges: RoSettingsEditDto wraps one RoRiskEvaluationSettings.
 */
using Abp.Application.Services;
using System.Threading.Tasks;

namespace Peltafen.Compliance.RoModule.Settings
{
    public interface IRoSettingsApplicationService : IApplicationService
    {
        Task<RoSettingsEditDto> GetSettings();
        Task UpdateSettings(RoSettingsEditDto settings);
    }

    public class RoSettingsEditDto
    {
        /// <summary>
        /// There is no initializer, so a new RoSettingsEditDto holds null here until it is filled.
        /// </summary>
        public RoRiskEvaluationSettings AnalysisSettings { get; set; }
    }

    /// <summary>
    /// The tenant's risk evaluation settings, one property per name in
    /// RoRiskEvaluationSettingNames, values kept as strings.
    /// </summary>
    public class RoRiskEvaluationSettings
    {
        /// <summary>
        /// Flags, scales and thresholds are strings like the workflow names, so any parsing into
        /// numbers or booleans happens outside this class.
        /// </summary>
        public string RiskMapActiveWorkflow { get; set; }
        public string RiskAnalysisActiveWorkflow { get; set; }
        public string RiskTreatmentActiveWorkflow { get; set; }
        public string Iso70001_ScaleMin { get; set; }
        public string Iso70001_ScaleMax { get; set; }
        public string Iso70001_UseStepForRange { get; set; }
        public string Iso70001_StepForRange { get; set; }
        public string Iso70001_VulnerabilityValue { get; set; }
        public string Iso70001_AspectImpactValue { get; set; }
        public string Iso70001_SensibleParticularValue { get; set; }
        public string Iso70001_Aspect9intCIAValue { get; set; }
        public string Iso70001_Criticality_LowMaxValue { get; set; }
        public string Iso70001_Criticality_MediumMaxValue { get; set; }
        public string Iso70001_Criticality_HighMaxValue { get; set; }
        public string Iso70001_Criticality_ExtremeMaxValue { get; set; }
    }
}
