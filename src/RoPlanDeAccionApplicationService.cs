/*
 * Serves tenant-side action plans attached to risk events. One read returns the material
 * documentation a plan's source record holds for treatment. Another builds a full view by joining
 * the plan with its document file, risk event, users, optional partner, creation history and
 * treatment details. Two posts record the plan's steps: each overwrites plan fields, records a
 * history detail for the state change and saves. Every method opens its own compliance context and
 * loads the plan with FirstAsync, so an unknown id throws instead of returning null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.AutoMapper;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Ro.RoModule.Operational;
using Peltafen.Compliance.RoApplication.Operational;
using Abp.UI;
using Peltafen.Compliance.Ro.RoApplication.Operational.Dtos;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Operational.Services;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// ABP limits the service to the tenant side and to callers granted the "Ro.Tenant" permission.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Ro.Tenant")]
    public class RoPlanDeAccionApplicationService : RoApplicationServiceBase, IRoPlanDeAccionApplicationService
    {

        public RoPlanDeAccionApplicationService(RoProcessService roProcessService)
        {

        }

        [HttpGet]
        public async Task<RoPlanDeAccionEditDto> GetPlanDeAccionForTreatment(string id)
        {
            var context = await GetComplianceDbContext();
            // FirstAsync throws when no plan has this id, so callers never get an empty dto for an
            // unknown plan.
            var plan = await context.RoPlanesDeAccion.FirstAsync(
                e => e.Id == id);
            var result = new RoPlanDeAccionEditDto();
            // Control-management, potential-risk, tutela and queja plans each have a source
            // record to read the material documentation from; each lookup throws if the plan
            // has no matching record.
            if (plan.RoEventType==RoEventType.GestionDeControl)
            {
                var control = await context.RoControlEjecuciones.FirstAsync(
                    e=>e.PlanDeAccionId == plan.Id);
                result.DocumentacionMaterial = control.DocumentacionMaterial;
            }
            else if (plan.RoEventType == RoEventType.RoPotenciales)
            {
                var roRiskMapEvaluation = await context.RoRiskMapEvaluations.FirstAsync(
                    e => e.PlanDeAccionId == plan.Id);
                result.DocumentacionMaterial = roRiskMapEvaluation.DocumentacionMaterial;
            }
            else if (plan.RoEventType == RoEventType.Tutelas)
            {
                var tutela = await context.RoProcessTutelas.FirstAsync(e => e.PlanDeAccionId == plan.Id);
                result.DocumentacionMaterial = tutela.DocumentacionMaterial;
            }
            else if (plan.RoEventType == RoEventType.Quejas)
            {
                var queja = await context.RoProcessQuejas.FirstAsync(e => e.PlanDeAccionId == plan.Id);
                result.DocumentacionMaterial = queja.DocumentacionMaterial;
            }
            // For an event type outside the four handled above, the dto comes back with
            // DocumentacionMaterial left at its default rather than raising an error.
            return result;
           
        }

        [HttpGet]
        public async Task<RoPlanDeAccionDto> GetPlanDeAccionForView(string id)
        {
            var context = await GetComplianceDbContext();
            var plan = await context.RoPlanesDeAccion.FirstAsync(e => e.Id == id);
            var document = await context.CoreDocumentFiles.FirstAsync(e => e.Id == plan.DocumentFileId);
            var roEvento = await context.RoRiskEvents.FirstAsync(e => e.Id == plan.RoEventId);
            // The declarant is the user who created the risk event, not the plan's coordinator.
            var declarant = await context.Users.FirstAsync(e => e.Id == roEvento.CreatorUserId);
            var coordinator = await context.Users.FirstAsync(e => e.Id == plan.CoordinatorId);
            // The mapping copies the plan's own fields, and the lines after it add display values
            // the plan holds only as ids.
            var result = plan.MapTo<RoPlanDeAccionDto>();
            result.DocumentFileName = document.FileName;
            result.DocumentToken = document.Token;
            result.DocumentTokenControl = document.TokenControl;
            result.RoEventCode = roEvento.Code;
            result.DeclarantFullName = declarant.FullName;
            result.CoordinatorFullName = coordinator.FullName;
            // Every case either assigns this wrapper or throws, so it is always set before the
            // deadline is computed further down.
            RoProcessPlan roProcessPlan;
            switch (plan.RoEventType) 
            {
                case RoEventType.Tutelas:
                    {
                        var t= await context.RoProcessTutelas.FirstAsync(e=>e.PlanDeAccionId == plan.Id);
                        roProcessPlan = new RoProcessTutela(t);
                        break; 
                    }
                case RoEventType.Quejas:
                    {
                        var t = await context.RoProcessQuejas.FirstAsync(e => e.PlanDeAccionId == plan.Id);
                        roProcessPlan = new RoProcessQueja(t);
                        break;
                    }
                case RoEventType.GestionDeControl:
                    {
                        var t = await context.RoControlEjecuciones.FirstAsync(e => e.PlanDeAccionId == plan.Id);
                        roProcessPlan = new RoProcessControlEjecucion(t);
                        break;
                    }
                case RoEventType.RoPotenciales:
                    {
                        var t = await context.RoRiskMapEvaluations.FirstAsync(e => e.PlanDeAccionId == plan.Id);
                        roProcessPlan = new RoProcessRiskEvaluation(t);
                        break;
                    }
                default:
                    // Unlike the treatment read, which returns an empty dto for other event types,
                    // the view refuses to build one.
                    throw new UserFriendlyException("Opción no evaluada");

            }
            Partner partner;
            // With no partner id, the Partner_ fields of the dto stay unset.
            if (plan.PartnerId != null) 
            {
                partner = await context.Partners.FirstAsync(e => e.Id == plan.PartnerId);
                result.Partner_CodEmpresa = partner.Id;
                result.Partner_Nombre = partner.Name;
                result.Partner_Nit = partner.NitPartner;
                result.Partner_Telephone = partner.Telephone;
            }
            // The creation date comes from the history entry with action Crear, and with no
            // ordering, FirstAsync takes whichever matching entry the database returns first if
            // there are several.
            var crear = await context.RoPlanActivityHistories.Where(e => e.RoPlanDeAccionId == plan.Id && e.Accion == RoPlanActivityHistoryAction.Crear).FirstAsync();
            // The history's Username value is matched against user ids, so it holds a user id.
            var creador = await context.Users.Where(e => e.Id == crear.Username).FirstAsync();
            result.FechaCreacion=crear.FechaHora.MapTo<HistoricoCambioEstado>().FechaHora;
            // The creation deadline is computed by the wrapper chosen for the event type and
            // passed through the same mapping as the creation date.
            result.FechaCreacionLimite= roProcessPlan.CalcularLimiteCreacionPlan().MapTo<HistoricoCambioEstado>().FechaHora;
            result.CreadorFullName = creador.FullName;
            // All treatment details for the plan are loaded, in whatever order the query returns
            // them.
            result.RoHistoryDetalles=(await context.RoPlanTreatmentDetails.
                Where(e => e.RoPlanDeAccionId == plan.Id).ToListAsync()).
                MapTo<List<RoPlanTreatmentDetailDto>>();
            return result;

                

        }

        [HttpPost]
        public async Task RegisterExecutionOfStep1(RoPlanDeAccionStep1EditInput input) 
        {
            var context = await GetComplianceDbContext();
            var plan = await context.RoPlanesDeAccion.FirstAsync(e => e.Id == input.Id);
            plan.Causa = input.Causa;
            plan.MejoraParaMostraData = input.MejoraParaMostraData;
            plan.MejoraParaMostraConList = input.MejoraParaMostraConList;
            plan.ConsecuenciasActuales = input.ConsecuenciasActuales;
            plan.ConsecuenciasPotenciales = input.ConsecuenciasPotenciales;
            plan.PlanMejoramientoNecesario = input.PlanMejoramientoNecesario;
            plan.EficaciaDeCompromisosMejoraPassados = input.EficaciaDeCompromisosMejoraPassados;
            plan.EficaciaDeCompromisosMejoraPassadosDescripcion = input.EficaciaDeCompromisosMejoraPassadosDescripcion;
            plan.EficaciaDeAccionesPlanDeMejoraImplementadas = input.EficaciaDeAccionesPlanDeMejoraImplementadas;
            plan.EficaciaDeAccionesPlanDeMejoraImplementadasDescripcion = input.EficaciaDeAccionesPlanDeMejoraImplementadasDescripcion;
            var relatedRoEventState = RoRiskEventStateBuilder.Tratado;
            // Recorded before the state is assigned, so the history shows the state the plan
            // came from and Tratado.
            AddHistoryDetail(plan.Id, RoPlanActivityHistoryAction.Tratar, "", plan.RoRiskEventState, relatedRoEventState);
            plan.RoRiskEventState = relatedRoEventState;
            
            // A single save persists the overwritten fields together with the new state.
            await context.SaveChangesAsync();
            
            

        }

        [HttpPost]
        public async Task RegisterExecutionOfStep2(RoPlanDeAccionStep2EditInput input)
        {
            var context = await GetComplianceDbContext();
            var plan = await context.RoPlanesDeAccion.FirstAsync(e => e.Id == input.Id);
            plan.AccionesCorrectivasPropuestas = input.AccionesCorrectivasPropuestas;
            plan.MecanismosVerificacionEficacia = input.MecanismosVerificacionEficacia;
            plan.RelatedDocumentsToPlan = input.RelatedDocumentsToPlan;
            plan.PlannedEndDate = input.PlannedEndDate;
            plan.ResponsiblePartnerUserId = input.ResponsiblePartnerUserId;
            var relatedRoEventState = RoRiskEventStateBuilder.PendienteDeConclusion;
            // Recorded before the state is assigned, so the history shows the state the plan
            // came from and PendienteDeConclusion.
            AddHistoryDetail(plan.Id, RoPlanActivityHistoryAction.Accionar, "", plan.RoRiskEventState, relatedRoEventState);
            plan.RoRiskEventState = relatedRoEventState;
            // As in step 1, the field changes and the new state are saved in one call.
            await context.SaveChangesAsync();



        }

    }
}
