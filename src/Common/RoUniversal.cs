/*
 * Shared pieces of the Ro module: DTOs for organization units and work item creation, audit fields
 * for edit inputs, and building client routes. It also holds a resolver that hands out the service
 * listing a tenant's organization units.
 */
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Organizations;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.RoModule.Universal
{
    public class RoOrgUnitListDto : EntityDto<long>
    {
        public long? ParentId { get; set; }
        public string Code { get; set; }
        public string DisplayName { get; set; }
    }

    public class RoWorkItemCreationResult
    {
        public string WorkItemId { get; set; }
        public string AlertType { get; set; }
        public string AditionalData { get; set; }
        public string Message { get; set; }
        public string Url { get; set; }
        public string[] SystemLogs { get; set; }
        public bool Created { get; set; }
    }

    /// <summary>
    /// Audit data that the edit inputs carry to the entity they create or change.
    /// </summary>
    public abstract class RoEditInputBase
    {
        public DateTime? CreationTime { get; set; }
        public DateTime? LastModificationTime { get; set; }

        public void FillMissingModificationProps()
        {
            // Stamps the current ABP clock time on every call, whatever the field held before;
            // CreationTime is not touched here.
            LastModificationTime = Abp.Timing.Clock.Now;
        }
    }

    public static class EntityRoutesHelper
    {
        /// <summary>
        /// The client route of an entity's page; the name travels as the fragment.
        /// </summary>
        public static string Get(string entityTypeName, string id, string name)
        {
            // Both parts are escaped, and null becomes empty. For example, ("control", "a b",
            // "x/y") gives "/ro/control/a%20b#x%2Fy", and a null id leaves the path ending in
            // "/ro/control/".
            return $"/ro/{entityTypeName}/{Uri.EscapeDataString(id ?? "")}#{Uri.EscapeDataString(name ?? "")}";
        }
    }

    /// <summary>
    /// The organization units a tenant's controls and risks can be assigned to.
    /// </summary>
    public class RoOrganizationService : ITransientDependency
    {
        private readonly IRepository<OrganizationUnit, long> _organizationUnitRepository;

        public RoOrganizationService(IRepository<OrganizationUnit, long> organizationUnitRepository)
        {
            _organizationUnitRepository = organizationUnitRepository;
        }

        public Task<OrganizationUnit[]> ResolveToArray(int tenantId)
        {
            // Returns every unit of the tenant as a flat array, with no order requested.
            return _organizationUnitRepository.GetAll().Where(ou => ou.TenantId == tenantId).ToArrayAsync();
        }
    }

    public class RoOrganizationResolver : ITransientDependency
    {
        private readonly RoOrganizationService _organizationService;

        public RoOrganizationResolver(RoOrganizationService organizationService)
        {
            _organizationService = organizationService;
        }

        public RoOrganizationService GetAvailableOrganizationService()
        {
            // Returns the instance injected into this resolver; no choice is made between
            // services.
            return _organizationService;
        }
    }
}
