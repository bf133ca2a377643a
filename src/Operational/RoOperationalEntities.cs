/*
 * Entity Framework Core entities of the operational Ro work: control executions, risk-map
 * evaluations and action plans. They come with their participants, audit entries, per-period
 * probabilities, long text, code counters and state enums. The three kinds of work derive from
 * RoWorkItem and share its columns, and each subclass adds its own properties. Executions and
 * action plans point at an evaluation, and evaluations point at a RoRiskMap node, each through a
 * string foreign key paired with a navigation property. Classes that implement IMustHaveTenant are
 * limited by ABP's tenant filter to the current tenant's rows.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Ro.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.Workflows;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.RoModule.Operational
{
    /// <summary>
    /// Base of every Ro work item (executions, evaluations, action plans) and the entity of the
    /// activity entries; one table, the type name stored in TypeDiscriminator.
    /// </summary>
    public class RoWorkItem : AuditedEntity<string>, IMustHaveTenant
    {
        /// <summary>
        /// Required by IMustHaveTenant; ABP's tenant filter compares reads against it.
        /// </summary>
        public int TenantId { get; set; }
        public string TypeDiscriminator { get; set; }
        public long? UserId { get; set; }
        public long? ResponsibleUserId { get; set; }
        public string ParentId { get; set; }
        public string EstadoOperandoId { get; set; }
        public string Status { get; set; }
        public string Nombre { get; set; }
        public string Description { get; set; }
        public string SystemLog { get; set; }
        public string Tipo { get; set; }
        public long? UnidadOrganizativaId { get; set; }
        public string RoClobDataId { get; set; }
        public string WorkflowId { get; set; }
        public WorkflowInstance Workflow { get; set; }
        /// <summary>
        /// Participants carry the work item's id in RoWorkItemParticipant.RoWorkItemId, each with a
        /// free-text string Role.
        /// </summary>
        public ICollection<RoWorkItemParticipant> Participants { get; set; }
    }

    public class RoWorkItemParticipant : Entity<long>
    {
        public string RoWorkItemId { get; set; }
        public string Role { get; set; }
        public long? UserId { get; set; }
    }

    public class RoControlEjecucion : RoWorkItem
    {
        public string ControlId { get; set; }
        public string Programme { get; set; }
        public DateTime FechaProgramada { get; set; }
        public string Periodo { get; set; }
        public DateTime StartDate { get; set; }
        public bool RequiereEvidencias { get; set; }
        public DateTime? CierreEjecFecha { get; set; }
        public DateTime? FechaEjecucion { get; set; }
        public DateTime? CierreLogFecha { get; set; }
        public DateTime? FechaRechazo { get; set; }
        /// <summary>
        /// A non-nullable TimeSpan, so an execution with no duration set stores zero.
        /// </summary>
        public TimeSpan Duration { get; set; }
        public string PlanDeAccionId { get; set; }
        public string DocumentacionMaterial { get; set; }
        public string PreviousControlEjecucionId { get; set; }
        public bool CanRecover { get; set; }
        public string RiskId { get; set; }
        public string Result { get; set; }
        /// <summary>
        /// Nullable here but non-nullable on RoRiskMapEvaluation, so an execution may lack a moment
        /// while an evaluation always has one.
        /// </summary>
        public DateTime? Moment { get; set; }
        public string RiskEvaluationId { get; set; }
        public RoRiskMapEvaluation RiskEvaluation { get; set; }
        /// <summary>
        /// RoControlInst rows whose RoControlEjecucionId points at this execution.
        /// </summary>
        public ICollection<RoControlInst> Organizaciones { get; set; }

        /// <summary>
        /// Not stored in the database: it is set in memory after loading and is false on every
        /// freshly loaded entity.
        /// </summary>
        [NotMapped]
        public bool RecoverDisplayButton { get; set; }
    }

    /// <summary>
    /// A registered (closed) execution of a control's workflow instance.
    /// </summary>
    public class RoEjecucionRegistrada : RoControlEjecucion
    {
    }

    public class RoRiskMapEvaluation : RoWorkItem
    {
        public string NodeId { get; set; }
        public RoRiskMap Node { get; set; }
        public bool Active { get; set; }
        public int Year { get; set; }
        public string TotalLevel { get; set; }
        public string InherentMagnitude { get; set; }
        public string InherentProbability { get; set; }
        public string ConsolidatedMagnitude { get; set; }
        public string ConsolidatedProbability { get; set; }
        /// <summary>
        /// The residual estimates are decimals, while the inherent and consolidated magnitudes and
        /// probabilities above are strings.
        /// </summary>
        public decimal EstimacionRiesgoResidual_Probabilidad { get; set; }
        public decimal EstimacionRiesgoResidual_Impacto { get; set; }
        public DateTime Moment { get; set; }
        public DateTime? EvaluationClosed { get; set; }
        public DateTime? FechaEvaluacion { get; set; }
        public string PlanDeAccionId { get; set; }
        public string DocumentacionMaterial { get; set; }
        public long? TotalInherentWorstCategoryId { get; set; }
        public RoParameter TotalInherentWorstCategory { get; set; }
        public long? TotalResidualWorstCategoryId { get; set; }
        public RoParameter TotalResidualWorstCategory { get; set; }
        public string ActivityId { get; set; }
        /// <summary>
        /// Typed as the base RoWorkItem, so it can point at any work item row, such as an activity
        /// entry.
        /// </summary>
        public RoWorkItem Activity { get; set; }
        public ICollection<RoRiskMapEvaluationAuditLog> RiskMapEvaluationAuditLogs { get; set; }
        /// <summary>
        /// Read by RoRiskProbabilityByTimeEvaluationDto.Map, which yields null when this collection
        /// has not been loaded.
        /// </summary>
        public ICollection<RoProbabilityAssessment> ProbabilityAssessments { get; set; }
    }

    public class RoRiskMapEvaluationAuditLog : Entity<long>
    {
        public string RoRiskMapEvaluationId { get; set; }
        public string Action { get; set; }
        public DateTime Moment { get; set; }
    }

    /// <summary>
    /// The probability of a risk assessed for one period of time.
    /// </summary>
    public class RoProbabilityAssessment : Entity<long>
    {
        public string RoRiskMapEvaluationId { get; set; }
        public string Period { get; set; }
        public string Probability { get; set; }
    }

    /// <summary>
    /// The step-one and step-two edit inputs write the fields from Causa downward, which keep the
    /// same names here.
    /// </summary>
    public class RoPlanDeAccion : RoWorkItem
    {
        public string RiskId { get; set; }
        public string RiskMapEvalId { get; set; }
        public RoRiskMapEvaluation Evaluacion { get; set; }
        public RoEventType RoEventType { get; set; }
        public string RoEventId { get; set; }
        public string DocumentFileId { get; set; }
        public long? CoordinatorId { get; set; }
        public long? ResponsibleId { get; set; }
        public string PartnerId { get; set; }
        public DateTime? FechaRechazo { get; set; }
        public DateTime? EfectividadOperacionalDelControl { get; set; }
        public string RoRiskEventState { get; set; }
        public string Causa { get; set; }
        public string MejoraParaMostraData { get; set; }
        public string MejoraParaMostraConList { get; set; }
        public string ConsecuenciasActuales { get; set; }
        public string ConsecuenciasPotenciales { get; set; }
        public bool? PlanMejoramientoNecesario { get; set; }
        public bool? EficaciaDeCompromisosMejoraPassados { get; set; }
        public string EficaciaDeCompromisosMejoraPassadosDescripcion { get; set; }
        public bool? EficaciaDeAccionesPlanDeMejoraImplementadas { get; set; }
        public string EficaciaDeAccionesPlanDeMejoraImplementadasDescripcion { get; set; }
        public string AccionesCorrectivasPropuestas { get; set; }
        public string MecanismosVerificacionEficacia { get; set; }
        public string RelatedDocumentsToPlan { get; set; }
        public DateTime? PlannedEndDate { get; set; }
        public long? ResponsiblePartnerUserId { get; set; }
    }

    /// <summary>
    /// Long text of a work item (its evaluation or explanation).
    /// </summary>
    public class RoClobData : Entity<string>, IMustHaveTenant
    {
        public int TenantId { get; set; }
        public string Content { get; set; }
    }

    public class RoCodeCounter : Entity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }
        public string Schema { get; set; }
        public int LastValue { get; set; }
    }

    /// <summary>
    /// Numbered 0 to 4 in declaration order. EF Core stores enums as these numbers unless a
    /// conversion is configured, so inserting or reordering members changes the meaning of stored
    /// rows.
    /// </summary>
    public enum RoOperandStates
    {
        Created,
        Opened,
        Completed,
        Cancelled,
        EfectiveControl
    }

    public enum RoAlertTypes
    {
        Info,
        Warning,
        Error
    }

    public enum RoParticipantRole
    {
        Owner,
        Participant
    }
}
