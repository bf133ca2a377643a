using Abp.Authorization.Users;
using Abp.Organizations;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.Web
{
    /// <summary>
    /// What a new database starts with: tenant 1's admin (user 1) and one organization unit that
    /// holds the admin.
    /// </summary>
    public static class HostDataSeeder
    {
        public static void Seed(ComplianceDbContext context)
        {
            context.Users.Add(new User { Id = 1, TenantId = 1, UserName = "admin", Name = "admin", Surname = "admin", EmailAddress = "admin@defaulttenant.com" });
            context.OrganizationUnits.Add(new OrganizationUnit { Id = 1, TenantId = 1, Code = "00001", DisplayName = "Default" });
            context.UserOrganizationUnits.Add(new UserOrganizationUnit { TenantId = 1, UserId = 1, OrganizationUnitId = 1 });
            context.SaveChanges();
        }
    }
}
