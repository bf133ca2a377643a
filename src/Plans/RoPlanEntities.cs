/*
 * Declares the records behind Ro action plans and their events, plus three small DTOs. Rows tied
 * to a plan hold only its string id (RoPlanDeAccionId or PlanDeAccionId) and have no navigation
 * property. RoTutela and RoQueja carry the reception date that RoProcessTutela and RoProcessQueja
 * count their deadlines from. RoMappingProfile maps RoPlanTreatmentDetail to
 * RoPlanTreatmentDetailDto, which turns Accion from the enum into its name.
 */
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using System;

namespace Peltafen.Compliance.Ro.RoModule.Operational
{
    /// <summary>
    /// Ninguno is the zero member, so a field of this type that is never set reads as Ninguno.
    /// </summary>
    public enum RoEventType
    {
        Ninguno,
        GestionDeControl,
        RoPotenciales,
        Tutelas,
        Quejas
    }

    /// <summary>
    /// Used by both RoPlanActivityHistory and RoPlanTreatmentDetail; members are numbered from 0 in
    /// order, so inserting one in the middle shifts the numbers of those after it.
    /// </summary>
    public enum RoPlanActivityHistoryAction
    {
        Crear,
        Tratar,
        Accionar
    }

    public static class RoRiskEventStateBuilder
    {
        public const string Tratado = "Tratado";
        public const string PendienteDeConclusion = "PendienteDeConclusion";
    }

    /// <summary>
    /// IMustHaveTenant puts these rows under ABP's tenant filter, and CreationAuditedEntity adds
    /// CreationTime and CreatorUserId.
    /// </summary>
    public class RoRiskEvent : CreationAuditedEntity<string>, IMustHaveTenant
    {
        public int TenantId { get; set; }
        public string Code { get; set; }
        public string RoRiskMapId { get; set; }
        public string EvaluationId { get; set; }
    }

    public class RoPlanActivityHistory : Entity<long>
    {
        public string RoPlanDeAccionId { get; set; }
        public RoPlanActivityHistoryAction Accion { get; set; }
        public long? Username { get; set; }
        public DateTime FechaHora { get; set; }
    }

    public class RoPlanTreatmentDetail : Entity<long>
    {
        public string RoPlanDeAccionId { get; set; }
        public RoPlanActivityHistoryAction Accion { get; set; }
        public string Detalle { get; set; }
        public string EstadoAnterior { get; set; }
        public string EstadoNuevo { get; set; }
        public long? UserId { get; set; }
        public DateTime FechaHora { get; set; }
    }

    public class CoreDocumentFile : Entity<string>
    {
        public string FileName { get; set; }
        public string Token { get; set; }
        public string TokenControl { get; set; }
    }

    public class Partner : Entity<string>
    {
        public string Name { get; set; }
        public string NitPartner { get; set; }
        public string Telephone { get; set; }
    }

    public class RoTutela : Entity<string>
    {
        public string PlanDeAccionId { get; set; }
        public string DocumentacionMaterial { get; set; }
        public DateTime FechaRecepcion { get; set; }
    }

    public class RoQueja : Entity<string>
    {
        public string PlanDeAccionId { get; set; }
        public string DocumentacionMaterial { get; set; }
        public DateTime FechaRecepcion { get; set; }
    }
}

namespace Peltafen.Compliance.Ro.RoApplication.Operational.Dtos
{
    public class RoPlanDeAccionEditDto
    {
        public string DocumentacionMaterial { get; set; }
    }

    public class RoPlanTreatmentDetailDto
    {
        /// <summary>
        /// A string here, while the entity holds the enum; AutoMapper writes the member's name, so
        /// Tratar becomes "Tratar".
        /// </summary>
        public string Accion { get; set; }
        public string Detalle { get; set; }
        public string EstadoAnterior { get; set; }
        public string EstadoNuevo { get; set; }
        public long? UserId { get; set; }
        public DateTime FechaHora { get; set; }
    }

    /// <summary>
    /// RoMappingProfile builds one of these from a bare DateTime and puts that value in FechaHora.
    /// </summary>
    public class HistoricoCambioEstado
    {
        public DateTime FechaHora { get; set; }
    }
}
