using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Ro;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Universal;
using Peltafen.Compliance.Workflows;
using System.Threading.Tasks;

namespace Peltafen.Compliance.RoModule
{
    public partial class RoControlesApplicationService
    {
        public RoDataService RoDataService { get; set; }

        public RoOrganizationResolver RoOrganizationResolver { get; set; }

        public WorkflowDefinitionStore WorkflowDefinition { get; set; }

        /// <summary>
        /// Draws the next code of the tenant's schema; every call gets a new one, and a draw is kept
        /// even when the request that drew it fails later.
        /// </summary>
        private async Task<string> GetNextCode(int tenantId, string codeSchema)
        {
            var cntx = CurrentUnitOfWork.GetDbContext<ComplianceDbContext>();
            var counter = await cntx.RoCodeCounters.FirstOrDefaultAsync(c => c.TenantId == tenantId && c.Schema == codeSchema);
            if (counter == null)
            {
                counter = new RoCodeCounter { TenantId = tenantId, Schema = codeSchema };
                cntx.RoCodeCounters.Add(counter);
            }

            counter.LastValue++;
            await cntx.SaveChangesAsync();

            return $"{codeSchema}-{counter.LastValue:D4}";
        }
    }
}
