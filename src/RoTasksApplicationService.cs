/*
 * Lists and counts the work items assigned to the signed-in user in the current tenant: control
 * executions, action plans and risk map evaluations. Each list method builds a read-only base
 * query on tenant, responsible user and a workflow State of 1, then lets SetPendingTasksFilters
 * narrow it. It counts the filtered set and returns one page, newest first.
 * GetPendingTasksListData returns the three unfiltered totals.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.RoModule.Operational;

namespace Peltafen.Compliance.RoModule
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize(RoPermissionNames.Tenant)]
    public partial class RoTasksApplicationService : RoApplicationServiceBase, IRoTasksApplicationService
    {
        [HttpPost]
        public async Task<PagedResultDto<RoControlEjecucionDto>> GetPendingControlesEjecucion(RoPendingTasksListInput input)
        {
            var context = await GetComplianceDbContext();
            var tenantId = AbpSession.GetTenantId();
            var userId = AbpSession.GetUserId();

            // The condition walks RiskEvaluation, Activity and Workflow, so an execution whose
            // chain does not reach a workflow is not listed.
            var baseQuery = context.RoControlEjecuciones.AsNoTracking().Where(e => e.TenantId == tenantId && e.ResponsibleUserId == userId && e.RiskEvaluation.Activity.Workflow.State == 1);

            // The helper takes the query by ref and may replace it, so it must run before counting
            // and paging.
            SetPendingTasksFilters(ref baseQuery, input);

            // The count is taken after filtering but before Skip and Take, so TotalCount is the
            // size of the whole filtered set, not of the page.
            var totalCount = await baseQuery.CountAsync();
            // If SkipCount() returns 20 and MaxResultCount is 10, this returns items 21 to 30 of
            // the filtered set, newest first by CreationTime.
            var result = await baseQuery.OrderByDescending(e => e.CreationTime).Skip(input.SkipCount()).Take(input.MaxResultCount).ToListAsync();        

            return new PagedResultDto<RoControlEjecucionDto>(totalCount, result.Select(e => new RoControlEjecucionDto(e)).ToArray());
        }

        [HttpPost]
        public async Task<PagedResultDto<RoPlanDeAccionDto>> GetPendingPlanesDeAccion(RoPendingTasksListInput input)
        {
            var context = await GetComplianceDbContext();
            var tenantId = AbpSession.GetTenantId();
            var userId = AbpSession.GetUserId();

            // Action plans reach the workflow through Evaluacion and match on ResponsibleId.
            // Otherwise they follow the same steps as the control execution list.
            var baseQuery = context.RoPlanesDeAccion.AsNoTracking().Where(e => e.TenantId == tenantId && e.ResponsibleId == userId && e.Evaluacion.Activity.Workflow.State == 1);

            SetPendingTasksFilters(ref baseQuery, input);

            var totalCount = await baseQuery.CountAsync();
            var result = await baseQuery.OrderByDescending(e => e.CreationTime).Skip(input.SkipCount()).Take(input.MaxResultCount).ToListAsync();

            return new PagedResultDto<RoPlanDeAccionDto>(totalCount, result.Select(e => new RoPlanDeAccionDto(e)).ToArray());
        }

        [HttpPost]
        public async Task<PagedResultDto<RoRiskMapEvaluationDto>> GetPendingRiskMapEvaluations(RoPendingTasksListInput input)
        {
            var context = await GetComplianceDbContext();
            var tenantId = AbpSession.GetTenantId();
            var userId = AbpSession.GetUserId();

            // Evaluations hold their Activity directly, so the workflow condition is one step
            // shorter here.
            var baseQuery = context.RoRiskMapEvaluations.AsNoTracking().Where(e => e.TenantId == tenantId && e.ResponsibleUserId == userId && e.Activity.Workflow.State == 1);

            SetPendingTasksFilters(ref baseQuery, input);

            var totalCount = await baseQuery.CountAsync();
            var result = await baseQuery.OrderByDescending(e => e.CreationTime).Skip(input.SkipCount()).Take(input.MaxResultCount).ToListAsync();

            return new PagedResultDto<RoRiskMapEvaluationDto>(totalCount, result.Select(e => new RoRiskMapEvaluationDto(e)).ToArray());
        }

        [HttpGet]
        public async Task<RoPendingTasksListOutput> GetPendingTasksListData()
        {
            var context = await GetComplianceDbContext();
            var tenantId = AbpSession.GetTenantId();

            // Each count repeats a list method's base condition without the input filters, so
            // these totals can exceed a list's TotalCount once filters are applied. The user is
            // compared through the nullable AbpSession.UserId here.
            var pendingControles = await context.RoControlEjecuciones.Where(e => e.TenantId == tenantId && e.ResponsibleUserId == AbpSession.UserId && e.RiskEvaluation.Activity.Workflow.State == 1).CountAsync();
            var pendingPlanes = await context.RoPlanesDeAccion.Where(e => e.TenantId == tenantId && e.ResponsibleId == AbpSession.UserId && e.Evaluacion.Activity.Workflow.State == 1).CountAsync();
            var pendingEvals = await context.RoRiskMapEvaluations.Where(e => e.TenantId == tenantId && e.ResponsibleUserId == AbpSession.UserId && e.Activity.Workflow.State == 1).CountAsync();

            // The action plan count goes into PendingDdAs.
            return new RoPendingTasksListOutput()
            {
                PendingControles = pendingControles,
                PendingEvals = pendingEvals,
                PendingDdAs = pendingPlanes
            };

        }
    }
}
