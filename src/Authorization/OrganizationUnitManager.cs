/*
 * Domain service for organization units. It resolves a unit's ancestor chain into a path of ids,
 * adds a user to a unit at most once, and names a unit's distribution list. UserManager matches
 * against that list name to find a unit's members.
 */
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Organizations;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peltafen.Compliance.OrganizationUnitEx
{
    public class OrganizationUnitDetails
    {
        /// <summary>
        /// The unit ids from the root down to the unit itself; empty for no unit.
        /// </summary>
        public long[] ActualPath { get; set; }
    }

    public class OrganizationUnitManager : DomainService
    {
        private readonly IRepository<OrganizationUnit, long> _organizationUnitRepository;
        private readonly IRepository<UserOrganizationUnit, long> _userOrganizationUnitRepository;

        public OrganizationUnitManager(
            IRepository<OrganizationUnit, long> organizationUnitRepository,
            IRepository<UserOrganizationUnit, long> userOrganizationUnitRepository)
        {
            _organizationUnitRepository = organizationUnitRepository;
            _userOrganizationUnitRepository = userOrganizationUnitRepository;
        }

        /// <summary>
        /// Walks up ParentId from the unit and inserts each id at the front so the root comes
        /// first. For example, unit 7 under unit 3 under unit 1 gives [1, 3, 7]. A null id, or an
        /// id not found for the tenant, gives an empty path.
        /// </summary>
        public async Task<OrganizationUnitDetails> GetOrganizationUnitDetailsAsync(int tenantId, long? organizationUnitId)
        {
            var path = new List<long>();
            var unit = organizationUnitId == null ? null : await _organizationUnitRepository.FirstOrDefaultAsync(ou => ou.TenantId == tenantId && ou.Id == organizationUnitId);

            while (unit != null)
            {
                path.Insert(0, unit.Id);
                unit = unit.ParentId == null ? null : await _organizationUnitRepository.FirstOrDefaultAsync(unit.ParentId.Value);
            }

            return new OrganizationUnitDetails { ActualPath = path.ToArray() };
        }

        public async Task AddUserToOrganizationUnitAsync(long? userId, long? organizationUnitId)
        {
            // Null ids make the call a no-op rather than an error.
            if (userId == null || organizationUnitId == null)
                return;

            // An existing membership also makes it a no-op, so calling twice still leaves one row.
            if (await _userOrganizationUnitRepository.GetAll().AnyAsync(uou => uou.UserId == userId && uou.OrganizationUnitId == organizationUnitId))
                return;

            // GetAsync throws when the unit does not exist. The new membership takes the unit's
            // tenant, not a tenant supplied by the caller.
            var unit = await _organizationUnitRepository.GetAsync(organizationUnitId.Value);
            await _userOrganizationUnitRepository.InsertAsync(new UserOrganizationUnit { TenantId = unit.TenantId, UserId = userId.Value, OrganizationUnitId = unit.Id });
        }

        /// <summary>
        /// The name of the unit's distribution list, the group its notifications go to.
        /// </summary>
        public string DistributionListName(long organizationUnitId)
        {
            // For example, unit 42 gives "OU-42". GrantRoleToGroupFollowersAsync compares group
            // names against exactly this text.
            return $"OU-{organizationUnitId}";
        }
    }
}
