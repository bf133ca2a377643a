/*
 * Serves a tenant's risk map as a tree that a node picker expands one level at a time.
 * GetRootNodes and GetChildren each return a single level, filtered to the session tenant by
 * ParentId. GetTreeForNodes rebuilds the branches needed to show nodes that are already chosen.
 * CollectParentNodes walks from each chosen node up towards the top level and adds the node's
 * siblings at every step. All chosen nodes share one result list, so each node appears once.
 */
using Abp.Application.Services;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.RoModule.Parametrization;

namespace Peltafen.Compliance.RoModule
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize(RoPermissionNames.Tenant_RiskMap)]
    public class RoRiskNodeSelectorApplicationService : RoApplicationServiceBase, IRoRiskNodeSelectorApplicationService
    {
        private readonly IRepository<RoRiskMap, string> _roRiskMapRepository;

        public RoRiskNodeSelectorApplicationService(
            IRepository<RoRiskMap, string> roRiskMapRepository)
        {
            _roRiskMapRepository = roRiskMapRepository;
        }

        /// <summary>
        /// Retrieve all child nodes for a specific node (ideal to retrieve the next level when expanding the current one)
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<RoRiskMapNodeOption[]> GetChildren(string id)
        {
            // Ids are strings, so an unknown id yields an empty array. Nodes of other tenants are
            // excluded by the TenantId filter.
            var children = await _roRiskMapRepository.GetAll()
                .Where(e => e.TenantId == AbpSession.GetTenantId() && e.ParentId == id)
                .ToArrayAsync();

            return children.Select(e => new RoRiskMapNodeOption(e)).ToArray();
        }

        /// <summary>
        /// Retrieve the root nodes (those whose parent is the default root Id)
        /// </summary>
        /// <returns></returns>
        public async Task<RoRiskMapNodeOption[]> GetRootNodes()
        {
            // Top-level nodes are those whose ParentId equals the text form of
            // RoConsts.DefaultRootEntryId.
            var children = await _roRiskMapRepository.GetAll()
                .Where(e => e.TenantId == AbpSession.GetTenantId() && e.ParentId == RoConsts.DefaultRootEntryId.ToString())
                .ToArrayAsync();

            return children.Select(e => new RoRiskMapNodeOption(e)).ToArray();
        }

        /// <summary>
        /// Retrieve the entire tree of the given nodes (the node plus all the ancestors)
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<RoRiskMapNodeOption[]> GetTreeForNodes(RoGetRiskTreeInput input)
        {
            // Requested ids that are not found for this tenant are dropped without error, so the
            // result may cover fewer nodes than were asked for.
            var nodes = await _roRiskMapRepository.GetAll()
                .Where(e => e.TenantId == AbpSession.GetTenantId() && input.NodeIds.Contains(e.Id))
                .ToArrayAsync();
            // The list is filled in walk order, not tree order. For node C under B under a
            // top-level A, the output is C, C's siblings, B, B's siblings, A.
            var result = new List<RoRiskMap>();
            foreach (var node in nodes)
            {
                await CollectParentNodes(result, node);
            }

            return result.Select(e => new RoRiskMapNodeOption(e)).ToArray();
        }

        private async Task CollectParentNodes(List<RoRiskMap> result, RoRiskMap node)
        {
            // The Id check stops the walk at a node that was already collected, so ancestors
            // shared by several chosen nodes are walked only once.
            if (result.Exists(e => e.Id == node.Id)) return;
            result.Add(node);

            // A top-level node ends the walk, so siblings at the top level are never added.
            if (node.ParentId == RoConsts.DefaultRootEntryId.ToString()) return;

            // If the parent is not found, the siblings below are still added and the walk ends
            // after them.
            var parent = await _roRiskMapRepository.FirstOrDefaultAsync(e => e.Id == node.ParentId);
            var children = await _roRiskMapRepository.GetAll()
                .Where(e => e.TenantId == AbpSession.GetTenantId() && e.ParentId == node.ParentId)
                .ToArrayAsync();

            foreach (var item in children)
            {
                if (result.Exists(e => e.Id == item.Id)) continue;
                result.Add(item);
            }

            if (parent != null)
                await CollectParentNodes(result, parent);
        }
    }
}
