/*
 * Data shapes for the operational Ro screens: control executions, risk-map evaluations, action
 * plans and pending-task paging. The read DTOs copy fields from the matching entities in their
 * constructors or Map methods. The input classes carry what a client sends for creation, editing
 * and workflow transitions. RoControlEjecucionEditDto builds on the plain execution DTO: it calls
 * its Map first, then adds the longer fields and the evaluation text taken from a separate
 * RoClobData record. RoPendingTasksListInput turns its 1-based page number into a skip count.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Ro.RoApplication.Operational.Dtos;
using Peltafen.Compliance.Ro.RoModule.Operational;
using Peltafen.Compliance.RoModule.Universal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peltafen.Compliance.RoModule.Operational
{
    /// <summary>
    /// Flat view of a RoControlEjecucion. The parameterless constructor leaves every field at its
    /// default until Map is called.
    /// </summary>
    public class RoControlEjecucionDto : EntityDto<string>
    {
        public RoControlEjecucionDto() { }

        public RoControlEjecucionDto(RoControlEjecucion ejec)
        {
            Map(ejec);
        }

        public string Nombre { get; set; }
        public string ControlId { get; set; }
        public string Status { get; set; }
        public string EstadoOperandoId { get; set; }
        public string Periodo { get; set; }
        public DateTime FechaProgramada { get; set; }
        public DateTime? FechaEjecucion { get; set; }
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// Copies only the listed common fields. Description, the evidence flag, the material and
        /// the evaluation text are added by the edit DTO's two-argument overload.
        /// </summary>
        public void Map(RoControlEjecucion ejec)
        {
            Id = ejec.Id;
            Nombre = ejec.Nombre;
            ControlId = ejec.ControlId;
            Status = ejec.Status;
            EstadoOperandoId = ejec.EstadoOperandoId;
            Periodo = ejec.Periodo;
            FechaProgramada = ejec.FechaProgramada;
            FechaEjecucion = ejec.FechaEjecucion;
            CreationTime = ejec.CreationTime;
        }
    }

    public class RoControlEjecucionEditDto : RoControlEjecucionDto
    {
        public string Description { get; set; }
        public bool RequiereEvidencias { get; set; }
        public string DocumentacionMaterial { get; set; }
        public string Evaluation { get; set; }

        /// <summary>
        /// Runs the base Map first so the common fields are set, then the edit fields. A null clob
        /// leaves Evaluation null instead of throwing.
        /// </summary>
        public void Map(RoControlEjecucion ejec, RoClobData clob)
        {
            Map(ejec);
            Description = ejec.Description;
            RequiereEvidencias = ejec.RequiereEvidencias;
            DocumentacionMaterial = ejec.DocumentacionMaterial;
            Evaluation = clob?.Content;
        }
    }

    public class RoControlEjecucionHistDto
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public IEnumerable<object> SelectedOUs { get; set; }
        /// <summary>
        /// History holds the execution entities themselves, not DTOs.
        /// </summary>
        public List<RoControlEjecucion> History { get; set; }
    }

    public class RoCreateControlEjecucionEditDto
    {
        public string ControlId { get; set; }
        public string CodigoControl { get; set; }
        public string NombreControl { get; set; }
        public string AreaResponsable { get; set; }
    }

    public class RoCreateControlEjecucionEditInput
    {
        public string ControlId { get; set; }
        public DateTime FechaProgramada { get; set; }
    }

    public class RoControlEjecucionEditInput
    {
        public string OperandId { get; set; }
        public string EstadoOperandoId { get; set; }
        public string Evaluation { get; set; }
    }

    public class RoRiskMapEvaluationDto : EntityDto<string>
    {
        public RoRiskMapEvaluationDto() { }

        /// <summary>
        /// Copies the scalar fields of the evaluation. ProbabilidadPorTiempo is not set here and
        /// stays null until a caller fills it, for example through
        /// RoRiskProbabilityByTimeEvaluationDto.Map.
        /// </summary>
        public RoRiskMapEvaluationDto(RoRiskMapEvaluation evaluation)
        {
            Id = evaluation.Id;
            Nombre = evaluation.Nombre;
            NodeId = evaluation.NodeId;
            Status = evaluation.Status;
            EstadoOperandoId = evaluation.EstadoOperandoId;
            CreationTime = evaluation.CreationTime;
            Year = evaluation.Year;
            TotalLevel = evaluation.TotalLevel;
            InherentMagnitude = evaluation.InherentMagnitude;
            InherentProbability = evaluation.InherentProbability;
            ConsolidatedMagnitude = evaluation.ConsolidatedMagnitude;
            ConsolidatedProbability = evaluation.ConsolidatedProbability;
        }

        public string Nombre { get; set; }
        public string NodeId { get; set; }
        public string Status { get; set; }
        public string EstadoOperandoId { get; set; }
        public DateTime CreationTime { get; set; }
        public int Year { get; set; }
        public string TotalLevel { get; set; }
        public string InherentMagnitude { get; set; }
        public string InherentProbability { get; set; }
        public string ConsolidatedMagnitude { get; set; }
        public string ConsolidatedProbability { get; set; }
        public RoRiskProbabilityByTimeEvaluationDto ProbabilidadPorTiempo { get; set; }
    }

    /// <summary>
    /// The probabilities an evaluation assessed per period of time.
    /// </summary>
    public class RoRiskProbabilityByTimeEvaluationDto
    {
        public string EvaluationId { get; set; }
        public NameValueDto[] Probabilidades { get; set; }

        public void Map(RoRiskMapEvaluation evaluation)
        {
            // A null evaluation leaves both properties untouched instead of throwing.
            if (evaluation == null)
                return;

            EvaluationId = evaluation.Id;
            // If ProbabilityAssessments is null (not loaded), the array is null, and an empty
            // collection gives an empty array. Each assessment becomes one NameValueDto, with
            // Period as the name and Probability as the value, in collection order. For example,
            // assessments (Q1, High) and (Q2, Low) give two pairs.
            Probabilidades = evaluation.ProbabilityAssessments?.Select(p => new NameValueDto(p.Period, p.Probability)).ToArray();
        }
    }

    public class RoCreateRiskEvaluationEditInput
    {
        public string RiskId { get; set; }
    }

    public class RoRiskEvaluationEditInput : RoEditInputBase
    {
        public string OperandId { get; set; }
        public string WorkflowTransitionId { get; set; }
        public string Evaluation { get; set; }
    }

    public class RoCreateRiskEvaluationEditDto
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string RiskName { get; set; }
        public string Identifier { get; set; }
        public RoOrgUnitListDto ResponsibleUnit { get; set; }
        public string WorkflowId { get; set; }
        public string RiskMapName { get; set; }
        public string RiskMapIdentifier { get; set; }
        public string RiskMapId { get; set; }
        public int NodeState { get; set; }
        public string InherentProbability { get; set; }
        public string InherentMagnitude { get; set; }
        public string ConsolidatedProbability { get; set; }
        public string ConsolidatedMagnitude { get; set; }
        public int Year { get; set; }
    }

    public class RoRiskEvaluationDto
    {
        public string Mitigat { get; set; }
        public string Category { get; set; }
        public string Risk { get; set; }
        public string Periodicity { get; set; }
        public string MagnitudeResidual { get; set; }
        public string ProbabilityResidual { get; set; }
    }

    public class RoPlanDeAccionDto : EntityDto<string>
    {
        public RoPlanDeAccionDto() { }

        /// <summary>
        /// Copies only the identity, state, risk and event fields. The document, participant names,
        /// partner, creation-date and history fields stay at their defaults for the caller to fill.
        /// </summary>
        public RoPlanDeAccionDto(RoPlanDeAccion plan)
        {
            Id = plan.Id;
            Nombre = plan.Nombre;
            Status = plan.Status;
            EstadoOperandoId = plan.EstadoOperandoId;
            RiskId = plan.RiskId;
            RoEventType = plan.RoEventType;
            RoRiskEventState = plan.RoRiskEventState;
            CreationTime = plan.CreationTime;
        }

        public string Nombre { get; set; }
        public string Status { get; set; }
        public string EstadoOperandoId { get; set; }
        public string RiskId { get; set; }
        public RoEventType RoEventType { get; set; }
        public string RoRiskEventState { get; set; }
        public DateTime CreationTime { get; set; }
        public string DocumentFileName { get; set; }
        public string DocumentToken { get; set; }
        public string DocumentTokenControl { get; set; }
        public string RoEventCode { get; set; }
        public string DeclarantFullName { get; set; }
        public string CoordinatorFullName { get; set; }
        public string CreadorFullName { get; set; }
        public string Partner_CodEmpresa { get; set; }
        public string Partner_Nombre { get; set; }
        public string Partner_Nit { get; set; }
        public string Partner_Telephone { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaCreacionLimite { get; set; }
        public List<RoPlanTreatmentDetailDto> RoHistoryDetalles { get; set; }
    }

    /// <summary>
    /// First step of an action plan. Its fields carry the same names as the RoPlanDeAccion
    /// properties from Causa onward. The nullable bools keep a third, unset state besides true and
    /// false.
    /// </summary>
    public class RoPlanDeAccionStep1EditInput
    {
        public string Id { get; set; }
        public string OperandId { get; set; }
        public string EstadoOperandoId { get; set; }
        public string WorkflowTransitionId { get; set; }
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
    }

    /// <summary>
    /// Second step, matching the later RoPlanDeAccion fields: proposed corrective actions,
    /// verification mechanisms, related documents, planned end date and the responsible partner
    /// user.
    /// </summary>
    public class RoPlanDeAccionStep2EditInput
    {
        public string Id { get; set; }
        public string OperandId { get; set; }
        public string EstadoOperandoId { get; set; }
        public string WorkflowTransitionId { get; set; }
        public string Explanation { get; set; }
        public string AccionesCorrectivasPropuestas { get; set; }
        public string MecanismosVerificacionEficacia { get; set; }
        public string RelatedDocumentsToPlan { get; set; }
        public DateTime? PlannedEndDate { get; set; }
        public long? ResponsiblePartnerUserId { get; set; }
    }

    /// <summary>
    /// Paging and filters of the pending-task lists; Page counts from 1.
    /// </summary>
    public class RoPendingTasksListInput
    {
        /// <summary>
        /// With neither value sent, the defaults give the first page of ten rows.
        /// </summary>
        public int Page { get; set; } = 1;
        public int MaxResultCount { get; set; } = 10;
        public string Filter { get; set; }
        public string EstadoOperandoId { get; set; }

        public int SkipCount()
        {
            // Page 3 with MaxResultCount 10 skips (3 - 1) * 10 = 20 rows. A Page of 0 or below is
            // clamped to the first page and skips 0. MaxResultCount is not clamped and is used as
            // the step as given.
            return Math.Max(Page - 1, 0) * MaxResultCount;
        }
    }

    public class RoPendingTasksListOutput
    {
        public int PendingControles { get; set; }
        public int PendingEvals { get; set; }
        public int PendingDdAs { get; set; }
    }

    /// <summary>
    /// Raised when a finished evaluation opens an action plan that nobody is assigned to yet.
    /// </summary>
    public class RoRiskNoActionWarning : Abp.Events.Bus.EventData
    {
        /// <summary>
        /// Nullable, so the warning can also be raised where no tenant applies, which ABP treats as
        /// the host.
        /// </summary>
        public int? TenantId { get; set; }
        public string Message { get; set; }
        public Abp.Notifications.NotificationSeverity Severity { get; set; }
        /// <summary>
        /// The recipients; each UserIdentifier pairs a tenant id with a user id.
        /// </summary>
        public List<Abp.UserIdentifier> UserIds { get; set; }
    }
}
