/*
 * Tenant-side application service for a risk map tree. It creates, edits, soft-deletes and
 * recovers nodes, and reads branches, root-to-node paths, subtrees, edit-dialog lookups and
 * evolution charts. It also covers the evaluation work on those nodes. Every method opens its own
 * tenant DbContext through GetDbContext, queries or writes, and maps the entities to DTOs with
 * ObjectMapper, so no entity tracking is shared between calls. Write methods also check
 * AllowedToEditNode; when it fails they return null or do nothing. Evaluation create, save and
 * register calls pass the current tenant and user id to the injected process service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore;
using Abp.MultiTenancy;
using Abp.ObjectMapping;
using Abp.Runtime.Session;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Universal;
using Abp.Organizations;
using Peltafen.Compliance.Workflows;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.RoModule
{
    [AbpAuthorize("Ro.Tenant", "Ro.Tenant.RiskMap")]
    [MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Tenant)]
    public partial class RoRiskManagementApplicationService : RoApplicationServiceBase, IRoRiskManagementApplicationService
    {
        /// <summary>
        /// Stores the process service and the three repositories in the service's fields; of these,
        /// only the process service and the typification repository are read by the methods here.
        /// </summary>
        public RoRiskManagementApplicationService
        (
            RoProcessService roProcessService,
            IRepository<Parametrization.RoRiskMap, string> roRiskMapRepository,
            IRepository<Parametrization.RoRelationControlRisk, long> roRelationControlRiskRepository,
            IRepository<Parametrization.RoRiskMapNodeTypification, long> roRiskMapNodeTypificationRepository
        )
        {
            _roProcessService = roProcessService;
            _roRiskMapRepository = roRiskMapRepository;
            _roRelationControlRiskRepository = roRelationControlRiskRepository;
            _roRiskMapNodeTypificationRepository = roRiskMapNodeTypificationRepository;
        }

        /// <summary>
        /// Creates a node when input.Id matches no stored node and updates it otherwise, then
        /// returns the saved node with at most one avatar and its control relations. Returns null
        /// when AllowedToEditNode fails.
        /// </summary>
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        [HttpPost]
        public async Task<RoRiskMapDto> CreateOrUpdateRiskMapNode(RoRiskMapEditInput input)
        {
            if (await AllowedToEditNode())
            {
                using var cntx = GetDbContext(MultiTenancySides.Tenant);
                // The node is loaded untracked with its DomNode, so the later Update call attaches
                // the whole detached graph and marks it modified.
                var node = await cntx.RoRiskMaps.Include(n => n.DomNode).AsNoTracking().FirstOrDefaultAsync(n => n.Id == input.Id);
                // An Id that is absent from the table takes the create path, so callers choose the
                // create path just by sending an unknown Id.
                var isNew = node == null;

                if (isNew)
                {
                    input.FillMissingCreationProps();
                    node = ObjectMapper.Map<RoRiskMap>(input);
                }
                else
                {
                    input.FillMissingModificationProps();
                    // Maps the input onto the loaded instance rather than a new one, so properties
                    // the mapping does not touch keep their stored values.
                    ObjectMapper.Map(input, node);
                    // The stored ProcessPath is cleared on every update, whatever the input holds.
                    node.ProcessPath = null;
                }

                var tenantId = cntx.TenantId;
                // Looked up before the save, by the node's Id; on the create path that Id comes
                // from the mapped input.
                var avatar = await cntx.RoRiskDomainAvatars.Where(av => av.RelatedObjectId == node.Id).AsNoTracking().FirstOrDefaultAsync();

                if (isNew)
                {
                    // Every new node gets one Impact, one Probability and one Risk avatar.
                    var impactAvatar = RoTaxonomyAvatarHelper.Instance.GetInitialAvatar(tenantId, Peltafen.Compliance.RoModule.Ro.RiskScoreType.Impact);
                    var probabilityAvatar = RoTaxonomyAvatarHelper.Instance.GetInitialAvatar(tenantId, Peltafen.Compliance.RoModule.Ro.RiskScoreType.Probability);
                    var riskAvatar = RoTaxonomyAvatarHelper.Instance.GetInitialAvatar(tenantId, Peltafen.Compliance.RoModule.Ro.RiskScoreType.Risk);

                   
                    // These three initial avatars are attached only on create and are inserted
                    // along with the node.
                    node.TaxonomyAvatars = new List<RoRiskTaxonomyAvatar>
                    {
                        impactAvatar,
                        probabilityAvatar,
                        riskAvatar
                    };

                    node.RiskMapNodeTypifications = new List<RoRiskMapNodeTypification>();

                    // Every typification row whose TypificationType equals the input's becomes a
                    // link on the new node.
                    var processTypifications = await _roRiskMapNodeTypificationRepository.GetAll().Include(e => e.Parent).Where(e => e.TypificationType == input.TypificationType).ToListAsync();

                    foreach (var typification in processTypifications) 
                    {
                        // Links to the parent parameter when one is set, otherwise to the row
                        // itself. For example, ParentId 7 gives ParameterId 7, while a null or -1
                        // ParentId gives the row's own Id.
                        node.RiskMapNodeTypifications.Add(new RoRiskMapNodeTypification 
                        {
                            ParameterId = typification.ParentId != null && typification.ParentId > -1 ? typification.ParentId : typification.Id,
                        });
                    }

                    // A frozen input starts the node at EndCalibration; any other input starts it
                    // at Calibration.
                    node.RiskMapStates = !input.IsFrozen ? RiskMapState.Calibration : RiskMapState.EndCalibration;

                    // A fresh GUID goes into ConsolidatedId, so this single audit entry forms its
                    // own consolidation group.
                    Guid guid = Guid.NewGuid();

                    // The initial audit history is written only for new nodes, holding one entry
                    // with the session user and tenant.
                    var modifications = new List<AuditLog>
                    {
                        new AuditLog
                        {
                            Action = RoModuleStatus.MODIFICATED,
                            DateTime = DateTime.Now,
                            Modifications = "Configuración inicial de riesgo",
                            UserId = AbpSession.UserId,
                            TenantId = AbpSession.TenantId,
                            RelatedObjectId = node != null ? node.Id : "",
                            RelatedObjectTypeName = typeof(RoRiskMap).AssemblyQualifiedName,
                            EntityInfo = node.Id,
                            EntityLabel = node.Name,
                            ConsolidatedId = guid.ToString()
                        }
                    };

                    node.ModificationsHistory = modifications;

                }

                if (isNew)
                {
                    cntx.RoRiskMaps.Add(node);
                }
                else
                {
                    cntx.RoRiskMaps.Update(node);
                }
                // One SaveChangesAsync persists the node together with its avatars, typification
                // links and audit log in the create case.
                await cntx.SaveChangesAsync();

                // An existing node with no avatar gets one created after the save. On the create
                // path the lookup ran before the insert, so avatar is usually still null there.
                if (avatar == null && !isNew)
                {
                    avatar = await CreateTaxonomyAvatar(cntx, node, tenantId);
                }
                var res = ObjectMapper.Map<RoRiskMapDto>(node);
                // This replaces whatever avatar list the mapping produced: the result holds the
                // single avatar found or created, or null when there is none.
                res.TaxonomyAvatars = avatar != null ? new List<RoRiskTaxonomyAvatarDto>
                {
                    ObjectMapper.Map<RoRiskTaxonomyAvatarDto>(avatar),
                } : null;
                if (cntx.RoRelationControlRisks != null)
                {
                    // ToListAsync returns a list, possibly empty, so RelationControlRisk is set to
                    // an empty list when the node has no control relations.
                    var relations = await cntx.RoRelationControlRisks.Where(x => x.RiskId == node.Id).ToListAsync();
                    if (relations != null)
                    {
                        List<RoRelationControlRiskDto> relationControlRiskDtos = new List<RoRelationControlRiskDto>();
                        foreach(var relation in relations)
                        {
                            relationControlRiskDtos.Add(ObjectMapper.Map<RoRelationControlRiskDto>(relation));
                        }
                        res.RelationControlRisk = relationControlRiskDtos;
                    }
                    
                }

                return res;
            }

            return null;
        }

        /// <summary>
        /// Inserts a risk map from the input without any existence check, stamps it and returns the
        /// mapped entity. Returns null when AllowedToEditNode fails.
        /// </summary>
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        [HttpPost]
        public async Task<RoRiskMapDto> CreateRiskMap(RoCreateRiskMapInput input)
        {
            if (await AllowedToEditNode())
            {
                using var cntx = GetDbContext(MultiTenancySides.Tenant);

                var newRisk = ObjectMapper.Map<RoRiskMap>(input);
               
                // Creator is always set to the locale's migration user, not the session user, and
                // ReleaseDate to local server time.
                newRisk.Creator = AppLocales.User.MigrationUser;
                newRisk.ReleaseDate = DateTime.Now;

                await cntx.RoRiskMaps.AddAsync(newRisk);

                await cntx.SaveChangesAsync();

                return ObjectMapper.Map<RoRiskMapDto>(newRisk);
            }
            else 
            {
                return null;
            }
        }

        /// <summary>
        /// Soft delete: only IsDeleted is set on the tracked entity, so the row and its relations
        /// stay in the table.
        /// </summary>
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        [HttpPost]
        public async Task DeleteRiskMapNode(EntityDto<string> input)
        {
            if (await AllowedToEditNode())
            {
                using var cntx = GetDbContext(MultiTenancySides.Tenant);
                // The Id must exist; FirstOrDefaultAsync yields null for an unknown Id and the
                // next assignment would then throw.
                var node = await cntx.RoRiskMaps.Where(n => n.Id == input.Id).Include(rm => rm.ProcessControls).FirstOrDefaultAsync();
                node.IsDeleted = true;
                await cntx.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Returns the subtree under parentId as built by the shared helper, untracked and with
        /// each node's ProcessControls loaded.
        /// </summary>
        [HttpGet]
        public async Task<RoRiskMapDto[]> GetBranch(string parentId)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);

            var include = new string[] { nameof(RoRiskMap.ProcessControls) };
            var branch = await RoShared.GetRiskMapSubtree(cntx, parentId, noTracking: true, loadIncludes: include);
            return ObjectMapper.Map<RoRiskMapDto[]>(branch);
        }

        /// <summary>
        /// Returns the controls related to a risk, each carrying the execution recorded for that
        /// risk and control, when there is one.
        /// </summary>
        [HttpGet]
        public async Task<RoControlDto[]> GetControlesAsociadosAlRiesgo(string riskId) {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);

            // controlIds stays an IQueryable, so it is sent as a subquery inside the controls
            // query below instead of being loaded separately.
            var controlIds = cntx.RoRelationControlRisks.Where(x => x.RiskId == riskId).Select(x => x.ProcessControlId);

            var controls = await cntx.RoControls.Where(x => controlIds.Contains(x.Id)).ToArrayAsync();

            var controlsResult = ObjectMapper.Map<Parametrization.RoControlDto[]>(controls);

            // All executions for the risk are loaded once and then matched in memory, avoiding a
            // query per control.
            var ctrlEjec = await cntx.RoControlEjecuciones.Where(ce => ce.RiskId == riskId).ToArrayAsync();

            for (var i = 0; i < controlsResult.Length; i++)
            {
                var c = controlsResult[i];
                // If several executions share a risk and control, the first in the loaded array is
                // used. Controls without an execution keep the default values of the three
                // execution fields.
                var ce = ctrlEjec.FirstOrDefault(ce => ce.RiskId == riskId && ce.ControlId == c.Id);
                if (ce != null)
                {
                    c.ControlExecutionId = ce.Id;
                    c.ControlExecutionCurrentResult = ce.Result;
                    c.ControlExecutionCurrentDate = ce.Moment;
                }
            }

            return controlsResult;
        }

        /// <summary>
        /// Loads one node untracked with its avatars and typification links.
        /// </summary>
        [HttpGet]
        public async Task<RoRiskMapDto> GetRiskMapNode(EntityDto<string> input)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);

            var include = new string[] { nameof(RoRiskMap.TaxonomyAvatars), nameof(RoRiskMap.RiskMapNodeTypifications) };
            var node = await cntx.RoRiskMaps.AsNoTracking().Include(include).FirstOrDefaultAsync(n => n.Id == input.Id);

            var tenantId = cntx.TenantId;
            // When the avatar collection is null, three initial avatars and an empty typification
            // list are attached in memory only; nothing here saves them.
            if (node != null && node.TaxonomyAvatars == null)
            {
                var impactAvatar = RoTaxonomyAvatarHelper.Instance.GetInitialAvatar(tenantId, Peltafen.Compliance.RoModule.Ro.RiskScoreType.Impact);
                var probabilityAvatar = RoTaxonomyAvatarHelper.Instance.GetInitialAvatar(tenantId, Peltafen.Compliance.RoModule.Ro.RiskScoreType.Probability);
                var riskAvatar = RoTaxonomyAvatarHelper.Instance.GetInitialAvatar(tenantId, Peltafen.Compliance.RoModule.Ro.RiskScoreType.Risk);

                node.TaxonomyAvatars = new List<RoRiskTaxonomyAvatar>
                {
                    impactAvatar,
                    probabilityAvatar,
                    riskAvatar
                };

                node.RiskMapNodeTypifications = new List<RoRiskMapNodeTypification>();

            }

            return ObjectMapper.Map<RoRiskMapDto>(node);

        }

        /// <summary>
        /// Builds everything the node edit dialog needs: the node, or an empty one when
        /// input.WithId is false, plus lookup lists and the node's current typification picks.
        /// </summary>
        [HttpPost]
        public async Task<RoRiskMapNodeEditDto> GetRiskMapNodeEditData(RoRiskMapNodeEditInput input)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);
            RoRiskMap node;
            if (input.WithId)
            {
                var include = new string[] { nameof(RoRiskMap.TaxonomyAvatars), nameof(RoRiskMap.RiskMapNodeTypifications) };
                node = await cntx.RoRiskMaps.AsNoTracking().Include(include).FirstOrDefaultAsync(n => n.Id == input.Id);
            }
            else
            {
                node = new RoRiskMap();
            }

            
            // The lookups cover typification and division parameters, all controls, the org units
            // of the context's tenant, and every workflow definition with its consolidated group.
            var typifications = await cntx.RoParameters.Where(p => p.ValueType == ValueType.Typification).ToArrayAsync();
            var divisions = await cntx.RoParameters.Where(p => p.ValueType == ValueType.Division).ToArrayAsync();
            var controls = await cntx.RoControls.ToListAsync();
            var orgUnits = await cntx.OrganizationUnits.Where(ou => ou.TenantId == cntx.TenantId).ToArrayAsync();

            var res = new RoRiskMapNodeEditDto()
            {
                RiskMap = ObjectMapper.Map<RoRiskMapDto>(node),
                TypificationValues = ObjectMapper.Map<Commons.DescriptiveDto[]>(typifications),
                TypeValues = ObjectMapper.Map<Commons.DescriptiveDto[]>(divisions),
                Owners = ObjectMapper.Map<Universal.RoOrgUnitListDto[]>(orgUnits),
                Controls = ObjectMapper.Map<RoControlDto[]>(controls),
                WorkflowDefinitions = ObjectMapper.Map<RoWorkflowDefinitionDto[]>(await cntx.WorkflowDefinitions.Include(ou => ou.ConsolidatedGroup).ToArrayAsync())

            };

            // Each stored typification link is matched to a typification parameter by ParameterId
            // and placed by its TypificationType. Links whose parameter is not found are skipped.
            if (node.RiskMapNodeTypifications != null)
            {
                var typificationsDescriptives = ObjectMapper.Map<Commons.DescriptiveDto[]>(typifications);

                foreach (var typification in node.RiskMapNodeTypifications)
                {
                    if (typificationsDescriptives != null)
                    {
                        var typificationFiltered = typificationsDescriptives.FirstOrDefault(p => p.Id == typification.ParameterId);
                        if (typificationFiltered != null)
                        {
                            switch (typification.TypificationType)
                            {
                                // Single-valued slots are overwritten, so with two Model links the
                                // later one in the collection wins.
                                case TypificationType.Model:
                                    res.Model = typificationFiltered;
                                    break;
                                case TypificationType.BusinessLine:
                                    res.BusinessLine = typificationFiltered;
                                    break;
                                case TypificationType.ProcessNature:
                                    res.ProcessNature = typificationFiltered;
                                    break;
                                case TypificationType.Process:
                                    res.Process = typificationFiltered;
                                    break;
                                case TypificationType.Division:
                                    res.Division = typificationFiltered;
                                    break;
                                case TypificationType.ControlApply:
                                    // ControlApply is the one type that gathers every match into a
                                    // list, created on the first match.
                                    if (res.ControlApplicationList == null)
                                    {
                                        res.ControlApplicationList = new List<Commons.DescriptiveDto>();
                                    }
                                    res.ControlApplicationList.Add(typificationFiltered);
                                    break;
                            }
                        }
                    }
                }
            }
           

            return res;
        }

        /// <summary>
        /// Returns eight chart series for a node, in a fixed order. The first four are raw inherent
        /// and consolidated magnitude and probability over Moment; the last four are step series of
        /// the same values turned into levels.
        /// </summary>
        [HttpGet]
        public async Task<ChartDataWithSeries[]> GetRiskMapNodeEvolution(EntityDto<string> input)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);

            var node = await cntx.RoRiskMaps.FindAsync(input.Id);

            var mf = await JsonHistoryService.GetEvolutionHistoryChartFlat(cntx, input.Id, rme => rme.InherentMagnitude, rme => rme.Moment);
            var rf = await JsonHistoryService.GetEvolutionHistoryChartFlat(cntx, input.Id, rme => rme.ConsolidatedMagnitude, rme => rme.Moment);
            var pf = await JsonHistoryService.GetEvolutionHistoryChartFlat(cntx, input.Id, rme => rme.InherentProbability, rme => rme.Moment);
            var rpf = await JsonHistoryService.GetEvolutionHistoryChartFlat(cntx, input.Id, rme => rme.ConsolidatedProbability, rme => rme.Moment);
            // The Order values of the impact levels give the step chart's allowed levels for both
            // magnitude series.
            var impactLevels = Descriptive.IMPACT_LEVELS_LIST.Select(l => l.Order).ToArray();
            // Magnitude values are converted as written: "M" gives 3, "A" gives 2, and any other
            // value, including null, gives 1.
            var smf = await JsonHistoryService.GetEvolutionHistoryStepChartFlat(cntx, input.Id, rme => rme.InherentMagnitude, rme => rme.Moment, impactLevels, v => v == "M" ? 3m : v == "A" ? 2m : 1m);
            var srf = await JsonHistoryService.GetEvolutionHistoryStepChartFlat(cntx, input.Id, rme => rme.ConsolidatedMagnitude, rme => rme.Moment, impactLevels, v => v == "M" ? 3m : v == "A" ? 2m : 1m);
            var probabilityLevels = Descriptive.PROBABILITY_LEVELS_LIST.Select(l => l.Order).ToArray();
            // Probability step series use the shared level conversion rather than an inline
            // mapping.
            var spf = await JsonHistoryService.GetEvolutionHistoryStepChartFlat(cntx, input.Id, rme => rme.InherentProbability, rme => rme.Moment, probabilityLevels, Descriptive.ProbabilityLevelToNumberConversion);
            var srpf = await JsonHistoryService.GetEvolutionHistoryStepChartFlat(cntx, input.Id, rme => rme.ConsolidatedProbability, rme => rme.Moment, probabilityLevels, Descriptive.ProbabilityLevelToNumberConversion);


            // Series order matches the label order: four raw series first, then their four level
            // counterparts.
            return new ChartDataWithSeries[]
            {
                new ChartDataWithSeries { SeriesName = Descriptive.RISK_MAG_LABEL, Data = mf },
                new ChartDataWithSeries { SeriesName = Descriptive.RESIDUAL_RISK_MAG_LABEL, Data= rf },
                new ChartDataWithSeries { SeriesName = Descriptive.RISK_PROB_LABEL, Data = pf },
                new ChartDataWithSeries { SeriesName = Descriptive.RESIDUAL_RISK_PROB_LABEL, Data = rpf },
                new ChartDataWithSeries { SeriesName = Descriptive.RISK_MAG_LEVEL_LABEL, Data = smf },
                new ChartDataWithSeries { SeriesName = Descriptive.RESIDUAL_RISK_MAG_LEVEL_LABEL, Data = srf },
                new ChartDataWithSeries { SeriesName = Descriptive.RISK_PROB_LEVEL_LABEL, Data = spf },
                new ChartDataWithSeries { SeriesName = Descriptive.RESIDUAL_RISK_PROB_LEVEL_LABEL, Data = srpf },
            };

        }

        /// <summary>
        /// Returns the ancestors of a node followed by the node itself, root first.
        /// </summary>
        [HttpGet]
        public async Task<RoRiskMapDto[]> GetRiskMapPathForNode(EntityDto<string> input)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);

            var node = await cntx.RoRiskMaps.FindAsync(input.Id);

            var parents = new List<RoRiskMap>() { node };

            // Walks the ParentId links upward until a lookup finds nothing, inserting each parent
            // at the front. For example, C under B under A yields [A, B, C]. The walk ends only if
            // the chain of ParentId links ends.
            var parent = await cntx.RoRiskMaps.FindAsync(node.ParentId);

            while (parent != null)
            {
                parents.Insert(0, parent);
                parent = await cntx.RoRiskMaps.FindAsync(parent.ParentId);
            }

            return ObjectMapper.Map<RoRiskMapDto[]>(parents);
        }

        /// <summary>
        /// Returns the direct children of a node with their ProcessControls, or an empty array when
        /// the category check on the Id fails.
        /// </summary>
        [HttpPost]
        public async Task<RoRiskMapDto[]> GetTreeChildren(RoGetTreeInput input)
        {
            if (!await RoShared.InspectRiskCategory(input.Id))
            {
                return new RoRiskMapDto[] { };
            }

            using var cntx = GetDbContext(MultiTenancySides.Tenant);

            // Deleted children are left out unless input.IncludeDeleted is set.
            var children = cntx.RoRiskMaps.AsNoTracking().Where(n => n.ParentId == input.Id && (input.IncludeDeleted || !n.IsDeleted));

            var include = new string[] { nameof(RoRiskMap.ProcessControls) };
            var loadedChildren = await children.Include(include).ToArrayAsync(); // load related

            return ObjectMapper.Map<RoRiskMapDto[]>(loadedChildren);
        }

        /// <summary>
        /// Finds the assessable Task children of a node that have an evaluation with the requested
        /// TotalLevel and Year. It can also add their parents that have such an evaluation too.
        /// Returns an empty array when the category check fails or nothing matches.
        /// </summary>
        [HttpPost]
        public async Task<RoRiskMapDto[]> GetTreeFiltered(RoGetTreeInput input)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);

            var node = await cntx.RoRiskMaps.AsNoTracking().FirstOrDefaultAsync(n => n.Id == input.Id);

            if (!await RoShared.InspectRiskCategory(node))
            {
                return new RoRiskMapDto[] { };
            }

            var foundNodes = new List<RoRiskMap>();

            // The evaluation test runs in memory after AsEnumerable. tasks stays a deferred
            // enumerable, so each enumeration, here and in the parentIds Select, runs the database
            // query again.
            var tasks = cntx.RoRiskMaps.Where(c => c.ParentId == input.Id
                && c.NodeType == NodeType.Task
                && c.IsAssessable
                && (input.IncludeDeleted || !c.IsDeleted))
                .Include(c => c.Evaluations)
                .AsNoTracking()
                .AsEnumerable()
                .Where(c => c.Evaluations.Any(e => e.TotalLevel == input.TotalLevel && e.Year == input.Year));

            foundNodes.AddRange(tasks);

            if (input.IncludeParents)
            {
                var parentIds = tasks.Select(t => t.ParentId).ToArray();

                // A parent is added only when it has a matching evaluation of its own, and it may
                // be added once per matching task.
                var parents = cntx.RoRiskMaps.Where(c => 
                    parentIds.Contains(c.Id)
                    && (input.IncludeDeleted || !c.IsDeleted))
                    .Include(c => c.Evaluations)
                    .AsNoTracking()
                    .AsEnumerable()
                    .Where(c => c.Evaluations.Any(e => e.TotalLevel == input.TotalLevel && e.Year == input.Year))
                    .ToList();

                foundNodes.AddRange(parents);
            }

            if (!foundNodes.Any())
            {
                return new RoRiskMapDto[] { };
            }

            return ObjectMapper.Map<RoRiskMapDto[]>(foundNodes);
        }

        /// <summary>
        /// Returns the node with the given id and all of its descendants, depth first, with each
        /// parent before its children. For example, A with children B (which has child D) and C
        /// gives A, B, D, C.
        /// </summary>
        public async Task<RoRiskMapDto[]> GetTreeForNode(string id)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);

            var foundNodes = new List<RoRiskMap>();

            // A local recursive function that appends to the captured foundNodes list. Each child
            // is fetched again with FindAsync and its children are queried, so every node costs
            // two queries. No IsDeleted filter is applied here.
            async Task<RoRiskMap> TreeForNodeHelper(RoRiskMap parent, RoRiskMap[] children)
            {
                foundNodes.Add(parent);
                foreach (var child in children)
                {
                    var node = await cntx.RoRiskMaps.FindAsync(child.Id);
                    var nodeChildren = await cntx.RoRiskMaps.Where(n => n.ParentId == node.Id).ToArrayAsync();
                    await TreeForNodeHelper(node, nodeChildren);

                }
                return parent;
            }

            var root = await cntx.RoRiskMaps.FindAsync(id);
            var rootChildren = await cntx.RoRiskMaps.Where(n => n.ParentId == id).ToArrayAsync();
            await TreeForNodeHelper(root, rootChildren);

            return ObjectMapper.Map<RoRiskMapDto[]>(foundNodes);
        }

        /// <summary>
        /// Undoes the soft delete by clearing IsDeleted on the tracked entity; it requires
        /// AllowedToEditNode to pass.
        /// </summary>
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        [HttpPost]
        public async Task RecoverRiskMapNode(EntityDto<string> input)
        {
            if (await AllowedToEditNode())
            {
                using var cntx = GetDbContext(MultiTenancySides.Tenant);
                var node = await cntx.RoRiskMaps.FindAsync(input.Id);
                node.IsDeleted = false;
                await cntx.SaveChangesAsync();
            }
        }
        #region EVALUATION METHODS
        /// <summary>
        /// Creates the work item correspondent to the riskmap node evaluation
        /// </summary>
        public async Task<RoWorkItemCreationResult> CreateEvaluation(RoCreateRiskEvaluationEditInput input)
        {
            // Creation is delegated to the process service with the current tenant and the session
            // user id.
            return await _roProcessService.CreateRiskEvaluationAsync(GetCurrentTenantOrCrash(), AbpSession.GetUserId(), input);
        }

        /// <summary>
        /// Returns the Id of the first active evaluation of the node, or null. The included parent
        /// evaluations and worst categories are loaded but do not affect the returned Id.
        /// </summary>
        [HttpGet]
        public async Task<string> FindWorstChildEvaluationIdOfRiskNode(string id)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);

            var evaluation = await cntx.RoRiskMapEvaluations
                .Include(e => e.Node.Parent.Evaluations)
                .Include(e => e.TotalInherentWorstCategory)
                .Include(e => e.TotalResidualWorstCategory)
                .Where(e => e.NodeId == id && e.Active)
                .FirstOrDefaultAsync();

            return evaluation?.Id;
        }

        [HttpGet]
        public async Task<string> GetActiveRiskEvaluation(string riskId)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);

            // Only an active evaluation created in the current calendar year, by local server
            // time, counts; otherwise this returns null.
            return (await cntx.RoRiskMapEvaluations.Where(re => re.NodeId == riskId && re.Active && re.CreationTime.Year == DateTime.Now.Year).AsNoTracking().FirstOrDefaultAsync())?.Id;
        }

        /// <summary>
        /// Prefills the create-evaluation dialog from the risk, the current user's org unit and the
        /// evaluation workflow.
        /// </summary>
        [HttpGet]
        public async Task<RoCreateRiskEvaluationEditDto> GetCreateEvaluationDialogData(string riskId)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);

            var risk = await cntx.RoRiskMaps.Where(rm => rm.Id == riskId)
                .Include(rm => rm.TaxonomyAvatars)
                .AsNoTracking()
                .FirstOrDefaultAsync();

            // When the user has no org unit code, unit stays null and ResponsibleUnit is mapped
            // from null.
            var userUnitId = await RoTaxonomyValidatorHelper.GetCurrentUserOrganizationUnitCode(cntx,AbpSession.UserId);

            var unit = userUnitId != null ? await cntx.OrganizationUnits.Where(ou => ou.Id == userUnitId).FirstOrDefaultAsync() : null;

            return new RoCreateRiskEvaluationEditDto
            {
                Name = AppLocales.Taxonomy.WorkItem_Assessment + $" '{risk.Name}'",
                Title = AppLocales.Taxonomy.WorkItem_Assessment,
                RiskName = risk.Name,
                Identifier = risk.Identifier,
                ResponsibleUnit = ObjectMapper.Map<Universal.RoOrgUnitListDto>(unit),
                WorkflowId = await RoTaxonomyValidatorHelper.GetEvaluationWorkflow(cntx),
                RiskMapName = risk.Name,
                RiskMapIdentifier = risk.Identifier,
                RiskMapId = risk.Id,
                NodeState = (int)RiskMapState.Evaluation,

                // evaluation data
                
                InherentProbability = risk.TaxonomyAvatars.First(a => a.ScoreType == Ro.RiskScoreType.Probability).Score,
                InherentMagnitude = risk.TaxonomyAvatars.First(a => a.ScoreType == Ro.RiskScoreType.Impact).Score,
                ConsolidatedProbability = risk.TaxonomyAvatars.First(a => a.ScoreType == Ro.RiskScoreType.Probability).Score,
                ConsolidatedMagnitude = risk.TaxonomyAvatars.First(a => a.ScoreType == Ro.RiskScoreType.Impact).Score,
                Year = DateTime.Now.Year
            };
        }

        /// <summary>
        /// Describes an evaluation for treatment using its node and the node's two ancestor levels;
        /// the evaluation, its parent and its grandparent must all exist.
        /// </summary>
        [HttpGet]
        public async Task<RoRiskEvaluationDto> GetEvaluationForTreatment(string id)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);
            var eval = await cntx.RoRiskMapEvaluations.Where(re => re.Id == id).Include(re => re.Node.Parent.Parent).AsNoTracking().FirstOrDefaultAsync();
            
            return new RoRiskEvaluationDto
            {
                Mitigat = eval.Node.Parent.Parent.Name,
                Category = eval.Node.Parent.Name,
                Risk = eval.Node.Name,
                Periodicity = eval.Node.Parent.Periodicity,
                MagnitudeResidual = eval.ConsolidatedMagnitude,
                ProbabilityResidual = eval.ConsolidatedProbability
            };
        }

        /// <summary>
        /// Returns every evaluation of the same node that has a COMPLETED audit entry dated before
        /// now.
        /// </summary>
        [HttpGet]
        public async Task<RoRiskMapEvaluationDto[]> GetEvaluationHistoryFromEvaluation(EntityDto<string> input)
        {
            using var cntx = GetDbContext(MultiTenancySides.Tenant);
            var evaluation = await cntx.RoRiskMapEvaluations.FindAsync(input.Id);

            // All evaluations of the node are loaded with their audit logs, and the COMPLETED
            // filter runs in memory.
            var history = (await cntx.RoRiskMapEvaluations.Where(re => re.NodeId == evaluation.NodeId).Include(re => re.RiskMapEvaluationAuditLogs).AsNoTracking().ToListAsync())
                .Where(re => re.RiskMapEvaluationAuditLogs.Any(a => a.Action == RoModuleStatus.COMPLETED && a.Moment < DateTime.Now)).ToArray();
            if (history == null || history.Length == 0)
            {
                history = new RoRiskMapEvaluation[] { evaluation }; // no history: fall back to the base evaluation
            }
            return ObjectMapper.Map<RoRiskMapEvaluationDto[]>(history);
        }

        /// <summary>
        /// Stamps modification properties on the input before handing it to the process service.
        /// </summary>
        [HttpPost]
        public async Task SaveRiskEvaluation(RoRiskEvaluationEditInput input)
        {
            input.FillMissingModificationProps();
            await _roProcessService.SaveRiskEvaluationAsync(GetCurrentTenantOrCrash(), AbpSession.GetUserId(), input);
        }

        #endregion

        // EVALUATION PROCESS BASED METHODS

        /// <summary>
        /// Registers a VoluntaryEvaluation
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task RegisterRiskEvaluation(RoRiskEvaluationEditInput input)
        {
            // Same stamping as the save path, but the process service registers the evaluation
            // instead of saving it.
            input.FillMissingModificationProps();
            await _roProcessService.RegisterRiskEvaluationAsync(GetCurrentTenantOrCrash(), AbpSession.GetUserId(), input);

        }
    }
}
