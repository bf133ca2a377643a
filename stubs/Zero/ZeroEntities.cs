// Stand-in for Abp.ZeroCore (not served here): the entities the application uses (organization units, roles, settings).
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Abp.Organizations
{
    /// <summary>
    /// Only the parent's id is kept; Abp.ZeroCore's OrganizationUnit also has Parent and Children
    /// navigation properties.
    /// </summary>
    public class OrganizationUnit : FullAuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long? ParentId { get; set; }

        public string Code { get; set; }

        public string DisplayName { get; set; }
    }
}

namespace Abp.Authorization.Users
{
    public class UserOrganizationUnit : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long UserId { get; set; }

        public long OrganizationUnitId { get; set; }
    }

    public class UserRole : CreationAuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long UserId { get; set; }

        public int RoleId { get; set; }
    }
}

namespace Abp.Authorization.Roles
{
    public class Role : FullAuditedEntity<int>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public string Name { get; set; }
    }
}

namespace Abp.Configuration
{
    public class Setting : AuditedEntity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public long? UserId { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
