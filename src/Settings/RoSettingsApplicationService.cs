using Abp.Application.Services;
using Abp.Authorization;
using Abp.EntityFrameworkCore;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.RoModule.Settings
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize(RoPermissionNames.Tenant_Configuraciones)]
    public class RoSettingsApplicationService : RoApplicationServiceBase, IRoSettingsApplicationService
    {
        /// <summary>
        /// The context provider is taken but not kept; the context comes from the base class.
        /// </summary>
        public RoSettingsApplicationService(
            IDbContextProvider<ComplianceDbContext> dbContextProvider)
        {
        }

        public async Task<RoSettingsEditDto> GetSettings()
        {
            var context = await GetComplianceDbContext();
            var tenantId = AbpSession.GetTenantId();
            // Workflow definitions are loaded for the tenant, but the result is not used in the
            // output.
            var workflows = await context.WorkflowDefinitions.Where(e => e.TenantId == tenantId).ToArrayAsync();

            var output = new RoSettingsEditDto()
            {
                AnalysisSettings = await CollectSettings(context, tenantId)
            };

            return output;
        }

        /// <summary>
        /// Returns at once; nothing is stored.
        /// </summary>
        public Task UpdateSettings(RoSettingsEditDto settings)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns an empty settings object; the context and tenant are not read.
        /// </summary>
        private async Task<RoRiskEvaluationSettings> CollectSettings(ComplianceDbContext cntx, int tenantId)
        {
            return new RoRiskEvaluationSettings()
            {
            };
        }
    }
}
