/*
 * Collects the fixed strings and numbers that the Ro module shares: code schema prefixes,
 * permission names, workflow state and transition ids, module status values, two enums and the
 * setting names of risk evaluation. Because each value is const, it is copied into the assemblies
 * that use it at build time, so a change reaches them only after they are rebuilt.
 */
namespace Peltafen.Compliance.RoModule
{
    public static class RoConsts
    {
        public const string RM1B = "RM1B";

        /// <summary>
        /// RoCoreModule registers its XML enum localization source under this name, so lookups of
        /// enum texts must use the same name.
        /// </summary>
        public const string EnumLocalizationSourceName = "RoEnum";

        public const string FeatureTrialWaterMark = "Ro.TrialWaterMark";
        public const string FeatureTrialWaterMarkDescription = "Trial watermark";
        public const string FeatureTrialWaterMarkTooltip = "Text shown as watermark while the tenant is on trial";

        /// <summary>
        /// Passed as codeSchema to GetNextCode, a prefix yields codes like CTRL-0007 when the
        /// counter reaches 7; the D4 format pads to four digits but does not cut longer numbers, so
        /// 12345 gives CTRL-12345.
        /// </summary>
        public const string CODE_SCHEMA_CONTROL = "CTRL";
        public const string CODE_SCHEMA_TREATMENT_DISENHO = "DIS";

        public const string WORKFLOW_STATUS_PAUSADO = "Paused";

        public const int DefaultRootEntryId = 0;
    }

    public static class RoPermissionNames
    {
        /// <summary>
        /// Each permission name is its parent's name plus a dot and one more segment.
        /// </summary>
        public const string Tenant = "Ro.Tenant";
        public const string Tenant_RiskMap = "Ro.Tenant.RiskMap";
        public const string Tenant_RiskMap_Manager = "Ro.Tenant.RiskMap.Manager";
        public const string Tenant_Configuraciones = "Ro.Tenant.Configuraciones";
    }

    /// <summary>
    /// Workflow state and transition ids of the Ro processes.
    /// </summary>
    public static class Constants
    {
        public const string RO_CTRL_EJEC_NUEVO = "RO.CON.OPD.EXE.NEW";
        public const string RO_CTRL_EJEC_STEP1 = "RO.CON.OPD.EXE.STP1";
        public const string RO_CTRL_EJEC_STEP2 = "RO.CON.OPD.EXE.STP2";
        public const string RO_STATUS_TO_BE_APPROVED = "RO.CON.OPD.EXE.TBA";
        public const string RO_STATUS_REJECTED = "RO.CON.OPD.EXE.REJ";

        public const string RO_WORK_PLAN_STEP_FORM_TO_REJECTED = "RO.TRA.PLA.STP.REJ";
        public const string RO_WORK_PLAN_STEP_FORM_TO_COMPLETED = "RO.TRA.PLA.STP.COM";
        public const string RO_WORK_TEST_EXEC_FORM_TO_EFFECTIVE = "RO.TRA.TST.EXE.EF";
        public const string RO_WORK_TEST_EXEC_FORM_TO_NO_EFFECTIVE = "RO.TRA.TST.EXE.NEF";

        public const string RO_RISK_EVAL_NUEVA = "RO.CON.EMR.EVA.NEW";
        public const string RO_RISK_EVAL_STEP1 = "RO.CON.EMR.EVA.STP1";
        public const string RO_RISK_EVAL_STEP2 = "RO.CON.EMR.EVA.STP2";

        public const string RO_PLAN_ACTION_STEP1 = "RO.CON.PLA.STP1";

        public const string RO_ASSIGNATION_ROLE_NAME = "RoAssignation";
    }

    public static class RoModuleStatus
    {
        public const string MODIFICATED = "MODIFICATED";
        public const string COMPLETED = "COMPLETED";
    }

    /// <summary>
    /// Inside this namespace, an unqualified ValueType means this enum; in a file that imports both
    /// System and Peltafen.Compliance.RoModule, the bare name is ambiguous with System.ValueType
    /// and does not compile.
    /// </summary>
    public enum ValueType
    {
        Typification,
        Division
    }
}

namespace Peltafen.Compliance.RoModule.Ro
{
    /// <summary>
    /// Members are numbered from 0: Impact is 0, Probability 1 and Risk 2.
    /// </summary>
    public enum RiskScoreType
    {
        Impact,
        Probability,
        Risk
    }
}

namespace Peltafen.Compliance.Configuration
{
    /// <summary>
    /// Each value is "Ro.RiskEvaluation." followed by the constant's name with underscores turned
    /// into dots, so Iso70001_Criticality_LowMaxValue gives
    /// Ro.RiskEvaluation.Iso70001.Criticality.LowMaxValue; RoRiskEvaluationSettings has one
    /// property of the same name for each constant.
    /// </summary>
    public static class RoRiskEvaluationSettingNames
    {
        public const string RiskMapActiveWorkflow = "Ro.RiskEvaluation.RiskMapActiveWorkflow";
        public const string RiskAnalysisActiveWorkflow = "Ro.RiskEvaluation.RiskAnalysisActiveWorkflow";
        public const string RiskTreatmentActiveWorkflow = "Ro.RiskEvaluation.RiskTreatmentActiveWorkflow";
        public const string Iso70001_ScaleMin = "Ro.RiskEvaluation.Iso70001.ScaleMin";
        public const string Iso70001_ScaleMax = "Ro.RiskEvaluation.Iso70001.ScaleMax";
        public const string Iso70001_UseStepForRange = "Ro.RiskEvaluation.Iso70001.UseStepForRange";
        public const string Iso70001_StepForRange = "Ro.RiskEvaluation.Iso70001.StepForRange";
        public const string Iso70001_VulnerabilityValue = "Ro.RiskEvaluation.Iso70001.VulnerabilityValue";
        public const string Iso70001_AspectImpactValue = "Ro.RiskEvaluation.Iso70001.AspectImpactValue";
        public const string Iso70001_SensibleParticularValue = "Ro.RiskEvaluation.Iso70001.SensibleParticularValue";
        public const string Iso70001_Aspect9intCIAValue = "Ro.RiskEvaluation.Iso70001.Aspect9intCIAValue";
        public const string Iso70001_Criticality_LowMaxValue = "Ro.RiskEvaluation.Iso70001.Criticality.LowMaxValue";
        public const string Iso70001_Criticality_MediumMaxValue = "Ro.RiskEvaluation.Iso70001.Criticality.MediumMaxValue";
        public const string Iso70001_Criticality_HighMaxValue = "Ro.RiskEvaluation.Iso70001.Criticality.HighMaxValue";
        public const string Iso70001_Criticality_ExtremeMaxValue = "Ro.RiskEvaluation.Iso70001.Criticality.ExtremeMaxValue";
    }
}
