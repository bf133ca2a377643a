/*
 * Checks who may edit risk map nodes and creates a node's risk avatar. The edit check needs a
 * signed-in tenant user who has an organization unit membership in that same tenant. The avatar
 * helper builds the avatar, links it to the node and saves it at once.
 */
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.RoModule.Parametrization;
using System.Threading.Tasks;

namespace Peltafen.Compliance.RoModule
{
    public partial class RoRiskManagementApplicationService
    {
        private readonly RoProcessService _roProcessService;
        private readonly IRepository<RoRiskMap, string> _roRiskMapRepository;
        private readonly IRepository<RoRelationControlRisk, long> _roRelationControlRiskRepository;
        private readonly IRepository<RoRiskMapNodeTypification, long> _roRiskMapNodeTypificationRepository;

        public RoShared RoShared { get; set; }

        /// <summary>
        /// Risk map nodes are edited by tenant users who belong to one of the tenant's organization
        /// units.
        /// </summary>
        private async Task<bool> AllowedToEditNode()
        {
            // Host users and anonymous callers are refused here, before any database query.
            if (AbpSession.TenantId == null || AbpSession.UserId == null)
                return false;

            var cntx = await GetComplianceDbContext();
            // Matching the membership row's TenantId too means a membership held under another
            // tenant does not count.
            return await cntx.UserOrganizationUnits.AnyAsync(uou => uou.UserId == AbpSession.UserId && uou.TenantId == AbpSession.TenantId);
        }

        /// <summary>
        /// Adds and saves the node's risk avatar at its initial score.
        /// </summary>
        private async Task<RoRiskTaxonomyAvatar> CreateTaxonomyAvatar(ComplianceDbContext cntx, RoRiskMap node, int? tenantId)
        {
            // Risk is not Probability, so the score starts at the first impact level, "B".
            var avatar = RoTaxonomyAvatarHelper.Instance.GetInitialAvatar(tenantId, Ro.RiskScoreType.Risk);
            // The node's Id must already be set, because the avatar refers to the node only
            // through this string.
            avatar.RelatedObjectId = node.Id;
            cntx.RoRiskDomainAvatars.Add(avatar);
            // The save happens here, so the avatar is written even if the caller never saves
            // again.
            await cntx.SaveChangesAsync();
            return avatar;
        }
    }
}
