/*
 * Feeds the risk dashboards of the session tenant. GetTopLevelNodes lists the top-level risk map
 * nodes, and GetRiskCountChartData turns three counts about one node into chart entries.
 * GetMapaRiesgoResidual builds one bubble per activity under a node, and optionally under a second
 * parent, from the latest evaluation's residual probability and impact and the activity's action
 * plan count. The last two methods return null when a requested node is not found for the tenant.
 */
using Abp.Application.Services;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.RoModule.Parametrization;

namespace Peltafen.Compliance.RoModule.Visualization
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize(RoPermissionNames.Tenant)]
    public class RoVisualizationApplicationService : RoApplicationServiceBase, IRoVisualizationApplicationService
    {
        [HttpGet]
        public async Task<RoRiskMapDto[]> GetTopLevelNodes()
        {
            var context = await GetComplianceDbContext();
            var tenantId = AbpSession.GetTenantId();
            var nodes = await context.RoRiskMaps.Where(e => e.TenantId == tenantId && e.ParentId == RoConsts.DefaultRootEntryId.ToString()).ToArrayAsync();

            return ObjectMapper.Map<RoRiskMapDto[]>(nodes);
        }

        [HttpGet]
        public async Task<ChartData[]> GetRiskCountChartData(string riskMapId)
        {
            var context = await GetComplianceDbContext();
            var tenantId = AbpSession.GetTenantId();
            var map = await context.RoRiskMaps.FirstOrDefaultAsync(e => e.TenantId == tenantId && e.Id == riskMapId);
            // The default for an array return type is null, so callers get null rather than an
            // empty chart when the id is unknown.
            if (map == null)
                return default;

            return new ChartData[]
            {
                new ChartData()
                {
                    // The titles are display text and are sent as they are.
                    Title = "Mapas",
                    Value = await context.RoRiskMaps.CountAsync(e => e.ParentProcessId == map.Id || e.SubProcessId == map.Id)
                },
                new ChartData()
                {
                    Title = "Evaluaciones",
                    Value = await context.RoRiskMapEvaluations.CountAsync(e => e.NodeId == map.Id)
                },
                new ChartData()
                {
                    Title = "Planes de acción",
                    Value = await context.RoPlanesDeAccion.CountAsync(e => e.RiskId == map.Id)
                }
            };
        }

        [HttpGet]
        public async Task<BubbleItem[]> GetMapaRiesgoResidual(string riskMapId, string parentId = "")
        {
            var context = await GetComplianceDbContext();
            var tenantId = AbpSession.GetTenantId();
            var map = await context.RoRiskMaps.FirstOrDefaultAsync(e => e.TenantId == tenantId && e.Id == riskMapId);

            if (map == null)
                return default;

            RoRiskMap parent = null;

            // An empty or blank parentId skips the parent lookup. A parentId that matches no
            // tenant node returns null, just like an unknown riskMapId.
            if (!string.IsNullOrWhiteSpace(parentId))
            {
                parent = await context.RoRiskMaps.FirstOrDefaultAsync(e => e.TenantId == tenantId && e.Id == parentId);

                if(parent == null)
                    return default;
            }

            // Only Activity nodes are kept: those directly under the map, plus those directly
            // under the parent when parentId is set.
            var result = await context.RoRiskMaps.Where(e => e.TenantId == tenantId && e.MapType == RoRiskMapTypes.Activity && (e.ParentId == map.Id || e.ParentId == parentId)).ToListAsync();

            // The array is sized to match the list, so each bubble keeps the order of result. No
            // activities gives an empty array, not null.
            var response = new BubbleItem[result.Count];

            for (int i = 0; i < response.Length; i++)
            {
                var item = result[i];
                // Two queries run per activity, one for the latest evaluation by CreationTime and
                // one for the action plan count. For N activities this adds 2N queries to the
                // first ones.
                var evaluation = await context.RoRiskMapEvaluations.Where(e => e.TenantId == tenantId && e.NodeId == item.Id)
                    .OrderByDescending(e => e.CreationTime)
                    .FirstOrDefaultAsync();

                // Without any evaluation the bubble sits at probability 1 and impact 1. For
                // example, an unevaluated activity with two action plans yields a bubble of 1, 1
                // and 2.
                var probabilidadResidual = evaluation == null ? 1 : evaluation.EstimacionRiesgoResidual_Probabilidad;
                var impactoResidual = evaluation == null ? 1 : evaluation.EstimacionRiesgoResidual_Impacto;

                // The action plan count sets the bubble's action-plan value.
                var cantidadDdAs = await context.RoPlanesDeAccion.CountAsync(e => e.RiskId == item.Id);

                response[i] = new BubbleItem(item, probabilidadResidual, impactoResidual, cantidadDdAs, map);
            }

            return response;

        }
    }
}
