using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// A tenant's workflow for one kind of process ("risk" for risk evaluations).
    /// </summary>
    public class WorkflowDefinition : Entity<string>, IMustHaveTenant
    {
        public int TenantId { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string ConsolidatedGroupId { get; set; }
        public WorkflowDefinition ConsolidatedGroup { get; set; }
    }

    public class WorkflowDefinitionStore : ITransientDependency
    {
        private readonly IDbContextProvider<ComplianceDbContext> _dbContextProvider;

        public WorkflowDefinitionStore(IDbContextProvider<ComplianceDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        /// <summary>
        /// The tenant's workflow definition of the kind, or null.
        /// </summary>
        public async Task<WorkflowDefinition> GetDefinitionForAsync(int tenantId, string kind)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            return await cntx.WorkflowDefinitions.FirstOrDefaultAsync(w => w.TenantId == tenantId && w.Kind == kind);
        }
    }

    /// <summary>
    /// One step of a running workflow; the steps of one run share InstanceId, and State 1 marks a
    /// step waiting for its user.
    /// </summary>
    public class WorkflowInstance : Entity<string>
    {
        public string InstanceId { get; set; }
        public int State { get; set; }
    }

    public class RoWorkflowDefinitionDto : EntityDto<string>
    {
        public string Name { get; set; }
        public string Kind { get; set; }
        public string ConsolidatedGroupName { get; set; }
    }
}
