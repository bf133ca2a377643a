/*
 * Defines the user entity and a domain service over users, unit memberships and roles. Its reads
 * compose repository queries so that the database does the filtering.
 * GrantRoleToGroupFollowersAsync turns a distribution list name back into a unit's members by
 * asking OrganizationUnitManager for each membership's list name. It then finds or creates the
 * role in that tenant and links each member to it.
 */
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.OrganizationUnitEx;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Authorization.Users
{
    public class User : FullAuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string EmailAddress { get; set; }

        /// <summary>
        /// Built from Name and Surname on each read and never stored. For example, the seeded admin
        /// with Name "admin" and Surname "admin" gives "admin admin".
        /// </summary>
        [NotMapped]
        public string FullName => $"{Name} {Surname}";
    }

    public class UserManager : DomainService
    {
        private readonly IRepository<User, long> _userRepository;
        private readonly IRepository<UserOrganizationUnit, long> _userOrganizationUnitRepository;
        private readonly IRepository<UserRole, long> _userRoleRepository;
        private readonly IRepository<Role, int> _roleRepository;
        private readonly OrganizationUnitManager _organizationUnitManager;

        public UserManager(
            IRepository<User, long> userRepository,
            IRepository<UserOrganizationUnit, long> userOrganizationUnitRepository,
            IRepository<UserRole, long> userRoleRepository,
            IRepository<Role, int> roleRepository,
            OrganizationUnitManager organizationUnitManager)
        {
            _userRepository = userRepository;
            _userOrganizationUnitRepository = userOrganizationUnitRepository;
            _userRoleRepository = userRoleRepository;
            _roleRepository = roleRepository;
            _organizationUnitManager = organizationUnitManager;
        }

        public Task<User> GetUserByIdAsync(long userId)
        {
            // GetAsync throws when no user has the id, so it never returns null.
            return _userRepository.GetAsync(userId);
        }

        /// <summary>
        /// The memberships of every unit the user belongs to, the user's own included.
        /// </summary>
        public async Task<IEnumerable<UserOrganizationUnit>> GetUsersInOrganizationUnitByUserIdAsync(long userId)
        {
            // This query of the user's unit ids is not run on its own. It is composed into the
            // next query as a subquery, so one round trip returns every membership of those units.
            var units = _userOrganizationUnitRepository.GetAll().Where(uou => uou.UserId == userId).Select(uou => uou.OrganizationUnitId);
            return await _userOrganizationUnitRepository.GetAll().Where(uou => units.Contains(uou.OrganizationUnitId)).ToListAsync();
        }

        public async Task<IList<string>> GetRolesAsync(User user)
        {
            // Same pattern: the role ids become a subquery of the query for role names.
            var roleIds = _userRoleRepository.GetAll().Where(ur => ur.UserId == user.Id).Select(ur => ur.RoleId);
            return await _roleRepository.GetAll().Where(r => roleIds.Contains(r.Id)).Select(r => r.Name).ToListAsync();
        }

        /// <summary>
        /// Gives the role to every member of the unit behind the distribution list, creating the
        /// role for the unit's tenant when it does not exist yet.
        /// </summary>
        public async Task GrantRoleToGroupFollowersAsync(string groupName, string roleName, string url)
        {
            // All memberships are loaded first because the list name is built in C# and cannot be
            // translated to SQL. For example, "OU-5" keeps the memberships of unit 5.
            var followers = (await _userOrganizationUnitRepository.GetAllListAsync())
                .Where(uou => _organizationUnitManager.DistributionListName(uou.OrganizationUnitId) == groupName)
                .ToList();
            if (!followers.Any())
                return;

            // The tenant is taken from the first member and used both for the role lookup and for
            // the new user-role links.
            var tenantId = followers[0].TenantId;
            var role = await _roleRepository.FirstOrDefaultAsync(r => r.TenantId == tenantId && r.Name == roleName);
            if (role == null)
            {
                role = new Role { TenantId = tenantId, Name = roleName };
                await _roleRepository.InsertAsync(role);
                // Saved at once so the new role has its Id before the links below refer to it.
                await CurrentUnitOfWork.SaveChangesAsync();
            }

            foreach (var follower in followers)
            {
                // Members who already hold the role are skipped, so repeated calls add no
                // duplicate links.
                if (!await _userRoleRepository.GetAll().AnyAsync(ur => ur.UserId == follower.UserId && ur.RoleId == role.Id))
                    await _userRoleRepository.InsertAsync(new UserRole { TenantId = tenantId, UserId = follower.UserId, RoleId = role.Id });
            }
        }
    }
}
