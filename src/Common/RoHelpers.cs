using Abp.Dependency;
using Abp.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Ro;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.RoModule
{
    public static class AppLocales
    {
        public static class User
        {
            public const string MigrationUser = "migration";
        }

        public static class Taxonomy
        {
            public const string WorkItem_Assessment = "Evaluación";
        }
    }

    public class RoShared : ITransientDependency
    {
        private readonly IDbContextProvider<ComplianceDbContext> _dbContextProvider;

        public RoShared(IDbContextProvider<ComplianceDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        /// <summary>
        /// Every node under the parent, level by level (the parent itself left out).
        /// </summary>
        public async Task<RoRiskMap[]> GetRiskMapSubtree(ComplianceDbContext cntx, string parentId, bool noTracking = false, string[] loadIncludes = null)
        {
            var result = new List<RoRiskMap>();
            var parentIds = new List<string> { parentId };

            while (parentIds.Any())
            {
                var query = cntx.RoRiskMaps.Where(n => parentIds.Contains(n.ParentId));
                if (noTracking)
                    query = query.AsNoTracking();

                var level = await query.Include(loadIncludes ?? new string[0]).ToArrayAsync();
                result.AddRange(level);
                parentIds = level.Select(n => n.Id).ToList();
            }

            return result.ToArray();
        }

        /// <summary>
        /// Whether the node is a live category node, the kind that holds tasks.
        /// </summary>
        public Task<bool> InspectRiskCategory(RoRiskMap node)
        {
            return Task.FromResult(node != null && !node.IsDeleted && node.NodeType != NodeType.Task);
        }

        public async Task<bool> InspectRiskCategory(string nodeId)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            return await InspectRiskCategory(await cntx.RoRiskMaps.AsNoTracking().FirstOrDefaultAsync(n => n.Id == nodeId));
        }
    }

    public class RoTaxonomyAvatarHelper
    {
        public static RoTaxonomyAvatarHelper Instance { get; } = new RoTaxonomyAvatarHelper();

        /// <summary>
        /// A new node's avatar for one score type, at the lowest level of its scale.
        /// </summary>
        public RoRiskTaxonomyAvatar GetInitialAvatar(int? tenantId, RiskScoreType scoreType)
        {
            return new RoRiskTaxonomyAvatar
            {
                TenantId = tenantId,
                ScoreType = scoreType,
                Score = scoreType == RiskScoreType.Probability
                    ? Commons.Descriptive.PROBABILITY_LEVELS_LIST[0].Name
                    : Commons.Descriptive.IMPACT_LEVELS_LIST[0].Name
            };
        }
    }

    public static class RoTaxonomyValidatorHelper
    {
        /// <summary>
        /// The id of the first organization unit the user belongs to, or null.
        /// </summary>
        public static Task<long?> GetCurrentUserOrganizationUnitCode(ComplianceDbContext cntx, long? userId)
        {
            return cntx.UserOrganizationUnits.Where(uou => uou.UserId == userId).OrderBy(uou => uou.Id).Select(uou => (long?)uou.OrganizationUnitId).FirstOrDefaultAsync();
        }

        /// <summary>
        /// The id of the tenant's risk evaluation workflow, or null when it has none.
        /// </summary>
        public static Task<string> GetEvaluationWorkflow(ComplianceDbContext cntx)
        {
            return cntx.WorkflowDefinitions.Where(w => w.TenantId == cntx.TenantId && w.Kind == "risk").Select(w => w.Id).FirstOrDefaultAsync();
        }
    }
}
