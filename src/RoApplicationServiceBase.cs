/*
 * Base class for the Ro application services. It offers two ways to reach ComplianceDbContext: the
 * unit of work's shared context, or a new context that the caller owns. It appends action-plan
 * treatment history rows to the unit of work and enforces that a session has a tenant. It also
 * builds the probability and impact option lists of a risk-map scale, where a size string chooses
 * a short or a long scale.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using Abp.Organizations;
using Abp.Runtime.Session;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Ro;
using Peltafen.Compliance.Ro.RoModule.Operational;
using Peltafen.Compliance.RoModule.Operational;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.RoModule
{
    public abstract class RoApplicationServiceBase : ApplicationService
    {
        /// <summary>
        /// Set by property injection. GetDbContext uses it to resolve the registered
        /// DbContextOptions for each new context it builds.
        /// </summary>
        public IIocResolver IocResolver { get; set; }

        /// <summary>
        /// The unit of work's context; the unit of work saves and disposes it.
        /// </summary>
        protected Task<ComplianceDbContext> GetComplianceDbContext()
        {
            // The lookup is synchronous. It is wrapped in an already-completed task, so awaiting
            // it never yields.
            return Task.FromResult(CurrentUnitOfWork.GetDbContext<ComplianceDbContext>());
        }

        /// <summary>
        /// A new context that the caller owns, saves and disposes, bound to the session's tenant.
        /// </summary>
        protected ComplianceDbContext GetDbContext(MultiTenancySides side)
        {
            // The host side gets TenantId null, and the tenant side copies the session's TenantId.
            // For example, with MultiTenancySides.Tenant and session tenant 7 the context is bound
            // to 7, while a host session yields null either way.
            return new ComplianceDbContext(IocResolver.Resolve<DbContextOptions<ComplianceDbContext>>())
            {
                AbpSession = AbpSession,
                TenantId = side == MultiTenancySides.Tenant ? AbpSession.TenantId : null
            };
        }

        /// <summary>
        /// Records a step of an action plan's treatment in the unit of work's context, saved with it.
        /// </summary>
        protected void AddHistoryDetail(string planDeAccionId, RoPlanActivityHistoryAction action, string detail, string fromState, string toState)
        {
            // The row is only added to the change tracker, so it is written when the unit of work
            // saves and discarded if it rolls back. The user comes from the session and the time
            // from Abp.Timing.Clock.
            CurrentUnitOfWork.GetDbContext<ComplianceDbContext>().RoPlanTreatmentDetails.Add(new RoPlanTreatmentDetail
            {
                RoPlanDeAccionId = planDeAccionId,
                Accion = action,
                Detalle = detail,
                EstadoAnterior = fromState,
                EstadoNuevo = toState,
                UserId = AbpSession.UserId,
                FechaHora = Abp.Timing.Clock.Now
            });
        }

        /// <summary>
        /// Returns the session's tenant id. Host or anonymous sessions, whose TenantId is null, get
        /// an InvalidOperationException instead of a fallback value.
        /// </summary>
        protected int GetCurrentTenantOrCrash()
        {
            if (!AbpSession.TenantId.HasValue)
                throw new InvalidOperationException("Acceso a la información del tenant actual no permitido. Este método debe escribirse para que no lo requiera.");

            return AbpSession.TenantId.Value;
        }

        /// <summary>
        /// Entries are NameValueDto(name, value) in insertion order, and several names share a
        /// value. With RoConsts.RM1B the list is Improbable, three middle entries and Certain,
        /// which makes 5. Any other size, null included, yields Improbable, eight middle entries
        /// and Certain, which makes 10.
        /// </summary>
        protected NameValueDto[] GetProbabilidades(string size)
        {
            List<NameValueDto> probabilidades = new List<NameValueDto>();
            probabilidades.Add(new NameValueDto("Improbable", "Improbable"));

            if (size == RoConsts.RM1B)
            {
                probabilidades.Add(new NameValueDto("Possible", "Posible"));
                probabilidades.Add(new NameValueDto("Quite possible", "Probable"));
                probabilidades.Add(new NameValueDto("Common", "Muy Probable"));
            }
            else
            {
                probabilidades.Add(new NameValueDto("Very unlikely", "Muy Improbable"));
                probabilidades.Add(new NameValueDto("Unlikely", "Improbable"));
                probabilidades.Add(new NameValueDto("Fairly unlikely", "Improbable"));
                probabilidades.Add(new NameValueDto("Possible", "Posible"));
                probabilidades.Add(new NameValueDto("Likely i90 some extent", "Posible"));
                probabilidades.Add(new NameValueDto("Likely", "Probable"));
                probabilidades.Add(new NameValueDto("Quite likely", "Probable"));
                probabilidades.Add(new NameValueDto("Almost certain", "Muy Probable"));
            }
            // Added after either branch, so both scales end with Certain.
            probabilidades.Add(new NameValueDto("Certain", "Cierto"));

            return probabilidades.ToArray();
        }

        /// <summary>
        /// Both scales start at Negligible and, unlike probabilities, have no shared closing entry.
        /// RM1B adds four entries, making 5 in all. Any other size adds nine, making 10, where
        /// Minor appears twice with different values, so a name alone does not identify an entry.
        /// </summary>
        protected NameValueDto[] GetImpactos(string size)
        {
            List<NameValueDto> impactos = new List<NameValueDto>();
            impactos.Add(new NameValueDto("Negligible", "Muy Bajo"));

            if (size == RoConsts.RM1B)
            {
                impactos.Add(new NameValueDto("Minor", "Bajo"));
                impactos.Add(new NameValueDto("Serious", "Medio"));
                impactos.Add(new NameValueDto("Critical", "Alto"));
                impactos.Add(new NameValueDto("Disaster", "Muy Alto"));
            }
            else
            {
                impactos.Add(new NameValueDto("Immaterial", "Muy Bajo"));
                impactos.Add(new NameValueDto("Minor", "Muy Bajo i105 some extent"));
                impactos.Add(new NameValueDto("Minor", "Bajo"));
                impactos.Add(new NameValueDto("Significant", "Medio"));
                impactos.Add(new NameValueDto("Critical", "Alto"));
                impactos.Add(new NameValueDto("Substantial", "Alto i108 some extent"));
                impactos.Add(new NameValueDto("Important", "Muy Alto i108 some extent"));
                impactos.Add(new NameValueDto("Devastating", "Muy Alto"));
                impactos.Add(new NameValueDto("Disaster", "Muy Alto"));
            }

            return impactos.ToArray();
        }
    }
}
