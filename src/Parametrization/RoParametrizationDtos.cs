/*
 * Transfer shapes for the Ro parametrization: controls and the risk-map tree with its nodes,
 * typifications, taxonomy scores and control-risk links. The DTOs mirror the columns of RoControl,
 * RoRiskMap and their child entities. RoRiskMapDto nests evaluation DTOs from the operational
 * module for its current, residual and in-force evaluations. The edit inputs carry what a client
 * sends, and RoRiskMapEditInput can complete a new node with a generated id and a creation time
 * before it is stored. The tree inputs select nodes by id and carry flags for deleted and parent
 * nodes, a year and a level.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Ro;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Universal;
using Peltafen.Compliance.Workflows;
using System;
using System.Collections.Generic;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    /// <summary>
    /// CategoriaControlName is a flattened copy of the category's name, next to its id. The three
    /// ControlExecution fields describe one execution of the control.
    /// </summary>
    public class RoControlDto : EntityDto<string>
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Disenho { get; set; }
        public string DisenhoCode { get; set; }
        public string Historia { get; set; }
        public string Objetivo { get; set; }
        public string Origen { get; set; }
        public string Tipologia { get; set; }
        public string TiempoEjecucion { get; set; }
        public string Ejecucion { get; set; }
        public string Frecuencia { get; set; }
        public string Tarea { get; set; }
        public string Observacion { get; set; }
        public bool MitigatesIntegrity { get; set; }
        public bool MitigatesConfidentiality { get; set; }
        public bool MitigatesAvailability { get; set; }
        public long? CategoriaControlId { get; set; }
        public string CategoriaControlName { get; set; }
        public bool IsDeleted { get; set; }
        public string ControlExecutionId { get; set; }
        public string ControlExecutionCurrentResult { get; set; }
        public DateTime? ControlExecutionCurrentDate { get; set; }
    }

    /// <summary>
    /// Carries both a whole RoControl entity and the same values as flat fields, and nothing here
    /// keeps the two in step.
    /// </summary>
    public class RoControlEditInput
    {
        public string Id { get; set; }
        public RoControl Control { get; set; }
        public string Code { get; set; }
        public string Nombre { get; set; }
        public string Disenho { get; set; }
        public string Historia { get; set; }
        public string Objetivo { get; set; }
        public string Origen { get; set; }
        public string Tipologia { get; set; }
        public string TiempoEjecucion { get; set; }
        public string Ejecucion { get; set; }
        public string Frecuencia { get; set; }
        public string Tarea { get; set; }
        public string Observacion { get; set; }
        public long? CategoriaControlId { get; set; }
        public bool MitigatesIntegrity { get; set; }
        public bool MitigatesConfidentiality { get; set; }
        public bool MitigatesAvailability { get; set; }
        /// <summary>
        /// Organization unit ids as int, while RoControlInst.OrganizationUnitId is long. The values
        /// widen without loss when copied across.
        /// </summary>
        public int[] Organizaciones { get; set; }
    }

    public class RoControlEditDto
    {
        public RoControlDto Control { get; set; }
        public NameValueDto[] Probabilidades { get; set; }
        public NameValueDto[] Impactos { get; set; }
        /// <summary>
        /// Control categories keyed by TableIndices, with one display string per key.
        /// </summary>
        public Dictionary<TableIndices, string> CategoriasControl { get; set; }
        public int[] Organizaciones { get; set; }
    }

    public class RoRiskMapDto : EntityDto<string>
    {
        public string Name { get; set; }
        public string Identifier { get; set; }
        public string ParentId { get; set; }
        public string Periodicity { get; set; }
        public string ProcessPath { get; set; }
        public string Creator { get; set; }
        public DateTime? ReleaseDate { get; set; }
        public bool IsAssessable { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsDeleted { get; set; }
        public NodeType NodeType { get; set; }
        public RoRiskMapTypes MapType { get; set; }
        public RiskMapState RiskMapStates { get; set; }
        public long? UnidadOrganizativaResponsableId { get; set; }
        public string WorkflowDefinitionId { get; set; }
        /// <summary>
        /// Four evaluation slots, each a full evaluation DTO that may be null when the node has no
        /// such evaluation.
        /// </summary>
        public RoRiskMapEvaluationDto CurrentEvaluation { get; set; }
        public RoRiskMapEvaluationDto ResEvaluation { get; set; }
        public RoRiskMapEvaluationDto EvaluacionVigente { get; set; }
        public RoRiskMapEvaluationDto EvaluacionResidual { get; set; }
        public List<RoRiskTaxonomyAvatarDto> TaxonomyAvatars { get; set; }
        public List<RoRiskMapNodeTypificationDto> RiskMapNodeTypifications { get; set; }
        public List<RoRelationControlRiskDto> RelationControlRisk { get; set; }
    }

    public class RoRiskTaxonomyAvatarDto : EntityDto<long>
    {
        public Ro.RiskScoreType ScoreType { get; set; }
        public string Score { get; set; }
    }

    public class RoRiskMapNodeTypificationDto : EntityDto<long>
    {
        public TypificationType TypificationType { get; set; }
        public long? ParameterId { get; set; }
    }

    public class RoRelationControlRiskDto : EntityDto<long>
    {
        public string RiskId { get; set; }
        public string ProcessControlId { get; set; }
    }

    public class RoRiskMapEditInput : RoEditInputBase
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Identifier { get; set; }
        public string ParentId { get; set; }
        public string Periodicity { get; set; }
        public bool IsAssessable { get; set; }
        public bool IsFrozen { get; set; }
        public NodeType NodeType { get; set; }
        public RoRiskMapTypes MapType { get; set; }
        public TypificationType TypificationType { get; set; }
        public long? UnidadOrganizativaResponsableId { get; set; }
        public string WorkflowDefinitionId { get; set; }

        /// <summary>
        /// A new node gets its id and creation time here.
        /// </summary>
        public void FillMissingCreationProps()
        {
            // ??= keeps any id the client sent and generates a new GUID string only when Id is
            // null, so a second call does not change the id.
            Id ??= Guid.NewGuid().ToString();
            // CreationTime is inherited from RoEditInputBase and is nullable. Clock.Now follows
            // ABP's configured clock provider, so it may be local time or UTC.
            CreationTime ??= Abp.Timing.Clock.Now;
        }
    }

    public class RoCreateRiskMapInput
    {
        public string Name { get; set; }
        public string Identifier { get; set; }
        public string ParentId { get; set; }
        public NodeType NodeType { get; set; }
        public RoRiskMapTypes MapType { get; set; }
    }

    public class RoRiskMapNodeEditInput
    {
        public bool WithId { get; set; }
        public string Id { get; set; }
    }

    public class RoRiskMapNodeEditDto
    {
        public RoRiskMapDto RiskMap { get; set; }
        public DescriptiveDto[] TypificationValues { get; set; }
        public DescriptiveDto[] TypeValues { get; set; }
        public RoOrgUnitListDto[] Owners { get; set; }
        public RoControlDto[] Controls { get; set; }
        public RoWorkflowDefinitionDto[] WorkflowDefinitions { get; set; }
        public DescriptiveDto Model { get; set; }
        public DescriptiveDto BusinessLine { get; set; }
        public DescriptiveDto ProcessNature { get; set; }
        public DescriptiveDto Process { get; set; }
        public DescriptiveDto Division { get; set; }
        public List<DescriptiveDto> ControlApplicationList { get; set; }
    }

    public class RoGetTreeInput
    {
        public string Id { get; set; }
        public bool IncludeDeleted { get; set; }
        public bool IncludeParents { get; set; }
        public string TotalLevel { get; set; }
        public int Year { get; set; }
    }

    public class RoGetRiskTreeInput
    {
        public string[] NodeIds { get; set; }
    }

    public class RoRiskMapNodeOption
    {
        /// <summary>
        /// Copies three fields from a node. A null node throws NullReferenceException, and the
        /// class has no parameterless constructor.
        /// </summary>
        public RoRiskMapNodeOption(RoRiskMap node)
        {
            Id = node.Id;
            Name = node.Name;
            ParentId = node.ParentId;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string ParentId { get; set; }
    }
}
