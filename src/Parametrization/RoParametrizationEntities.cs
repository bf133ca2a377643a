/*
 * Entities of the Ro parametrization: controls, their links to organization units, tenant
 * parameters and the risk-map tree. Each RoRiskMap row is a node. It points to its parent by
 * ParentId, to another node through DomNodeId, and to four single evaluations from the operational
 * module, and it also holds the collection of all its evaluations. Controls and risks are tied
 * together by RoRelationControlRisk rows holding both string ids, and nodes carry typifications
 * that point at RoParameter rows. The enums list the kinds of typification, calibration state,
 * node and map.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Organizations;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Ro;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Ro;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    /// <summary>
    /// FullAuditedEntity adds ABP soft deletion, so deleted controls are hidden from queries while
    /// the soft-delete filter is on.
    /// </summary>
    public class RoControl : FullAuditedEntity<string>, IMustHaveTenant
    {
        public int TenantId { get; set; }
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
        public bool RequiereEvidenciasDefecto { get; set; }
        public long? UnidadOrganizativaId { get; set; }
        public long? CategoriaControlId { get; set; }
        public RoParameter CategoriaControl { get; set; }
        /// <summary>
        /// Points at one execution of this control, kept apart from the Organizaciones and
        /// evaluation collections.
        /// </summary>
        public string EjecucionActivaId { get; set; }
        public RoControlEjecucion EjecucionActiva { get; set; }
        public ICollection<RoControlInst> Organizaciones { get; set; }
        public ICollection<RoRiskMapEvaluation> EvaluacionesVigentes { get; set; }
    }

    /// <summary>
    /// Links a control (or one of its executions) to an organization unit.
    /// </summary>
    public class RoControlInst : Entity<long>
    {
        public string RoControlId { get; set; }
        public RoControl RoControl { get; set; }
        /// <summary>
        /// A nullable string, so a row can exist without being tied to an execution.
        /// </summary>
        public string RoControlEjecucionId { get; set; }
        public long OrganizationUnitId { get; set; }
        public OrganizationUnit OrganizationUnit { get; set; }

        /// <summary>
        /// Read from the loaded OrganizationUnit, so it is null when that navigation was not
        /// included in the query.
        /// </summary>
        [NotMapped]
        public string Name => OrganizationUnit?.DisplayName;
    }

    /// <summary>
    /// Parameters and descriptives of a tenant: typifications, divisions and the descriptive tables.
    /// </summary>
    public class RoParameter : Entity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }
        public ValueType? ValueType { get; set; }
        public TableIndices? Table { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Derives from AuditedEntity and does not declare ISoftDelete, so IsDeleted is an ordinary
    /// column that ABP's soft-delete filter does not apply to.
    /// </summary>
    public class RoRiskMap : AuditedEntity<string>, IMustHaveTenant
    {
        public int TenantId { get; set; }
        public string Name { get; set; }
        public string Identifier { get; set; }
        /// <summary>
        /// ParentId and Parent build the node tree, each node pointing to at most one parent.
        /// </summary>
        public string ParentId { get; set; }
        public RoRiskMap Parent { get; set; }
        public string ParentProcessId { get; set; }
        public string SubProcessId { get; set; }
        public string DomNodeId { get; set; }
        public RoRiskMap DomNode { get; set; }
        public string ProcessPath { get; set; }
        public string Periodicity { get; set; }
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
        public string PriorEvaluationId { get; set; }
        public RoRiskMapEvaluation PriorEvaluation { get; set; }
        public string PostEvaluationId { get; set; }
        public RoRiskMapEvaluation PostEvaluation { get; set; }
        public string ResEvaluationId { get; set; }
        public RoRiskMapEvaluation ResEvaluation { get; set; }
        public string CurrentEvaluationId { get; set; }
        public RoRiskMapEvaluation CurrentEvaluation { get; set; }
        public ICollection<RoRiskMapEvaluation> Evaluations { get; set; }
        public ICollection<RoRiskTaxonomyAvatar> TaxonomyAvatars { get; set; }
        public ICollection<RoRiskMapNodeTypification> RiskMapNodeTypifications { get; set; }
        public ICollection<RoRelationControlRisk> ProcessControls { get; set; }
        public ICollection<AuditLog> ModificationsHistory { get; set; }
    }

    public class RoRelationControlRisk : Entity<long>
    {
        public string RiskId { get; set; }
        public string ProcessControlId { get; set; }
    }

    public class RoRiskMapNodeTypification : Entity<long>
    {
        public string RiskMapId { get; set; }
        public TypificationType TypificationType { get; set; }
        public long? ParameterId { get; set; }
        public long? ParentId { get; set; }
        public RoParameter Parent { get; set; }
    }

    public class RoRiskTaxonomyAvatar : Entity<long>
    {
        /// <summary>
        /// Nullable, and the class does not implement IMustHaveTenant, so ABP's tenant filter does
        /// not limit these rows.
        /// </summary>
        public int? TenantId { get; set; }
        public string RelatedObjectId { get; set; }
        public RiskScoreType ScoreType { get; set; }
        public string Score { get; set; }
    }

    /// <summary>
    /// Numbered 0 to 5 in declaration order, so stored values depend on that order.
    /// </summary>
    public enum TypificationType
    {
        Model,
        BusinessLine,
        ProcessNature,
        Process,
        Division,
        ControlApply
    }

    public enum RiskMapState
    {
        Calibration,
        EndCalibration,
        Evaluation
    }

    public enum NodeType
    {
        Category,
        Task
    }

    public enum RoRiskMapTypes
    {
        Map,
        Activity
    }
}
