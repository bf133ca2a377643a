/*
 * Tenant-side application service for risk-map controls. It lists, reads, creates, updates,
 * soft-deletes and restores controls, and returns the risks tied to a control through its current
 * evaluations. It also exposes a control's executions: creating, saving, registering and finding
 * the active one go to RoProcessService, while reads and history walks query the unit of work's
 * ComplianceDbContext. Every public method first requires a session tenant through
 * GetCurrentTenantOrCrash. Most also scope the unit of work to that tenant and filter on TenantId
 * explicitly. Writes go through the repository and context ...AndSaveSession helpers.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.ObjectMapping;
using Abp.Organizations;
using Abp.Runtime.Session;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Ro;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;
using Peltafen.Compliance.Workflows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.RoModule
{
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Ro.Tenant", "Ro.Tenant.RiskMap", "Ro.Tenant.RiskMap.Manager")]
    public partial class RoControlesApplicationService : RoApplicationServiceBase, IRoControlesApplicationService
    {
        /// <summary>
        /// Receives all execution-workflow operations; this class passes it the tenant id and the
        /// session user id.
        /// </summary>
        private readonly RoProcessService _roProcessService;
        /// <summary>
        /// String-keyed control repository, used for lookups and for saving controls on insert,
        /// update and delete.
        /// </summary>
        private readonly IRepository<RoControl, string> _roControlRepository;

        public RoControlesApplicationService(
            RoProcessService roProcessService,
            IRepository<RoControl, string> roControlRepository)
        {
            _roProcessService = roProcessService;
            _roControlRepository = roControlRepository;
        }

        /// <summary>
        /// Because the SoftDelete filter is off, input.IsDeleted alone decides visibility: null
        /// returns live and trashed controls, false only live ones, and true only the trash. Name
        /// matches by substring, and a null Name skips that filter.
        /// </summary>
        [HttpPost]
        public async Task<FullPagedResultDto<RoControlDto>> GetControlesForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            
            using (CurrentUnitOfWork.SetTenantId(tenantId))
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var cntx = CurrentUnitOfWork.GetDbContext<ComplianceDbContext>();

                var query = cntx.RoControls
                    .AsNoTracking()
                    .Where( rc => rc.TenantId == tenantId )
                    .WhereIf(input.Name != null, x => x.Name.Contains(input.Name))
                    .WhereIf(input.IsDeleted == false, x => !x.IsDeleted)
                    .WhereIf(input.IsDeleted == true, x => x.IsDeleted);

                // Counted on the filtered query before Include and paging, so the total covers
                // every page and not just the returned one.
                int count = await query.CountAsync();

                // The category is included for the DTO mapping. Ordering by Name before PageBy
                // keeps page boundaries consistent between requests.
                var list = await query.Include(c => c.CategoriaControl)
                    .OrderBy(m => m.Name)
                    .PageBy(input)
                    .ToListAsync();

                return new FullPagedResultDto<RoControlDto>(
                    count,
                    ObjectMapper.Map<List<RoControlDto>>(list)
                );
            }
        }

        /// <summary>
        /// Risks are found indirectly. The control's current evaluations give risk ids through
        /// their NodeId, and those risks are loaded with their four evaluation links and mapped.
        /// Evaluations named by the risk events of those risks are then loaded with their
        /// probability assessments to fill the per-time probability DTOs.
        /// </summary>
        [HttpGet]
        public async Task<RoRiskMapDto[]> GetRiesgosAsociadosAlControl(string controlId)
        {

            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {

                var cntx = CurrentUnitOfWork.GetDbContext<ComplianceDbContext>();

                var control = await cntx.RoControls.AsNoTracking()
                                .Where(rc => rc.TenantId == tenantId && rc.Id == controlId)
                                .Include(rc => rc.EjecucionActiva)
                                .Include(rc => rc.EvaluacionesVigentes)
                                .FirstOrDefaultAsync();

                // An unknown id and another tenant's control both end here, so the caller cannot
                // tell them apart.
                if (control == null)
                    throw new UserFriendlyException("Control con identificador no existente");

                // en base a evaluaciones vigentes buscamos las ids de risk en evaluaciones

                var riskIdsQuery = cntx.RoRiskMapEvaluations
                                        .AsNoTracking()
                                        .Where(e => control.EvaluacionesVigentes.Select(ev => ev.Id).Contains(e.Id))
                                        .Select(e => e.NodeId);

                // riskIdsQuery is still an IQueryable, so it is composed into this query and into
                // evalIdsQuery as a subquery instead of running on its own.
                RoRiskMap[] risks = await cntx.RoRiskMaps
                    .AsNoTracking()
                    .Where(rr => riskIdsQuery.Contains(rr.Id))
                    .Include(rr => rr.PriorEvaluation)
                    .Include(rr => rr.PostEvaluation)
                    .Include(rr => rr.ResEvaluation)
                    .Include(rr => rr.CurrentEvaluation)
                    .ToArrayAsync();

                RoRiskMapDto[] dtoArray = ObjectMapper.Map<RoRiskMapDto[]>(risks);

                // Takes every evaluation referenced by any event of these risks, not only the
                // current and residual ones. The loop below picks from this set by id.
                var evalIdsQuery = cntx.RoRiskEvents
                    .AsNoTracking()
                    .Where(e => riskIdsQuery.Contains(e.RoRiskMapId))
                    .Select(e => e.EvaluationId);

                var evaluations = await cntx.RoRiskMapEvaluations
                    .AsNoTracking()
                    .Where(ev => evalIdsQuery.Contains(ev.Id))
                    .Include(e => e.ProbabilityAssessments)
                    .ToArrayAsync();

                foreach (var risk in dtoArray)
                {
                    // Only risks with a current evaluation get EvaluacionVigente. The matching
                    // evaluation is looked up by id in the event-based set, so when no event
                    // references it, Map receives null.
                    if (risk.CurrentEvaluation != null)
                    {
                        risk.EvaluacionVigente = new RoRiskMapEvaluationDto();

                        risk.EvaluacionVigente.ProbabilidadPorTiempo = new RoRiskProbabilityByTimeEvaluationDto();

                        risk.EvaluacionVigente.ProbabilidadPorTiempo.Map(
                            evaluations.FirstOrDefault(e => e.Id == risk.CurrentEvaluation.Id)
                        );
                    }

                    // Same pattern for the residual evaluation, filling EvaluacionResidual from
                    // ResEvaluation's id.
                    if (risk.ResEvaluation != null)
                    {
                        risk.EvaluacionResidual = new RoRiskMapEvaluationDto();

                        risk.EvaluacionResidual.ProbabilidadPorTiempo = new RoRiskProbabilityByTimeEvaluationDto();

                        risk.EvaluacionResidual.ProbabilidadPorTiempo.Map(
                            evaluations.FirstOrDefault(e => e.Id == risk.ResEvaluation.Id)
                        );

                    }
                }

                return dtoArray;
            }
        }

        /// <summary>
        /// Creates the control when Id is null; otherwise loads the tenant's stored control into
        /// input.Control, applies the changed fields to it and syncs its organisation units.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task CreateOrUpdateControl(RoControlEditInput input)
        {
            // Checked before branching. The create path checks again inside CreateControlAsync,
            // which also scopes the unit of work to the tenant.
            var tenantId = GetCurrentTenantOrCrash();

            // Control nuevo?
            if (input.Id == null)
            {
                // Creating a new Control
                await CreateControlAsync(input);
                return;
            }

            // Set by any changed tracked field or any added or removed organisation link. Only
            // when it is true is DisenhoCode redrawn and the update saved.
            bool modificado = false;

            // No SetTenantId scope is opened on this path, so the explicit TenantId predicate is
            // what limits the lookup to the caller's tenant.
            input.Control = await _roControlRepository.FirstOrDefaultAsync(f => f.TenantId == tenantId && f.Id == input.Id);
            await _roControlRepository.EnsurePropertyLoadedAsync(input.Control, x => x.Organizaciones, () => CurrentUnitOfWork.GetDbContext<ComplianceDbContext>());

            if (input.Control.Code != input.Code)
            {
                input.Control.Code = input.Code;
                modificado = true;
            }

            if (input.Control.Name != input.Nombre)
            {
                input.Control.Name = input.Nombre;
                modificado = true;
            }

            if ( input.Control.Disenho != input.Disenho )
            {
                input.Control.Disenho = input.Disenho;
                modificado = true;
            }

            if (input.Control.Historia != input.Historia)
            {
                input.Control.Historia = input.Historia;
                modificado = true;
            }

            if (input.Control.Objetivo != input.Objetivo)
            {
                input.Control.Objetivo = input.Objetivo;
                modificado = true;
            }

            if (input.Control.Origen != input.Origen)
            {
                input.Control.Origen = input.Origen;
                modificado = true;
            }

            if (input.Control.Tipologia != input.Tipologia)
            {
                input.Control.Tipologia = input.Tipologia;
                modificado = true;
            }

            if (input.Control.TiempoEjecucion != input.TiempoEjecucion)
            {
                input.Control.TiempoEjecucion = input.TiempoEjecucion;
                modificado = true;
            }


            // CategoriaControlId is nullable. The first test catches a change between null and a
            // value, for example stored null and input 5. The second compares values only when
            // both are set, so stored 3 and input 3 changes nothing.
            if (input.Control.CategoriaControlId.HasValue != input.CategoriaControlId.HasValue )
            {
                input.Control.CategoriaControlId = input.CategoriaControlId;
                modificado = true;
            }
            else if ( input.Control.CategoriaControlId.HasValue)
            {
                if (input.Control.CategoriaControlId != input.CategoriaControlId)
                {
                    input.Control.CategoriaControlId = input.CategoriaControlId;
                    modificado = true;
                }
            }

            if (input.Control.Ejecucion != input.Ejecucion )
            {
                input.Control.Ejecucion = input.Ejecucion;
                modificado = true;
            }

            if (input.Control.Frecuencia != input.Frecuencia)
            {
                input.Control.Frecuencia = input.Frecuencia;
                modificado = true;
            }

            if (input.Control.Tarea != input.Tarea)
            {
                input.Control.Tarea = input.Tarea;
                modificado = true;
            }

            if (input.Control.MitigatesIntegrity != input.MitigatesIntegrity)
            {
                input.Control.MitigatesIntegrity = input.MitigatesIntegrity;
                modificado = true;
            }

            if (input.Control.MitigatesConfidentiality != input.MitigatesConfidentiality)
            {
                input.Control.MitigatesConfidentiality = input.MitigatesConfidentiality;
                modificado = true;
            }

            if (input.Control.MitigatesAvailability != input.MitigatesAvailability)
            {
                input.Control.MitigatesAvailability = input.MitigatesAvailability;
                modificado = true;
            }

            // Assigned without a comparison, so a change to Observacion alone does not set
            // modificado or redraw DisenhoCode.
            input.Control.Observacion = input.Observacion;


            var cntx = CurrentUnitOfWork.GetDbContext<ComplianceDbContext>();

            // Validated only after the field changes are applied to the loaded entity but before
            // any link is touched. A null or empty list throws a user-friendly error naming the
            // control.
            int[] organizaciones = input.Organizaciones;
        
            if (organizaciones == null || organizaciones.Length == 0)
                throw new UserFriendlyException("Debe seleccionar al menos una organización o área para el control " + input.Nombre);

            List<RoControlInst> controlInstances = await cntx.RoControlInst.Where( ri => ri.RoControlId == input.Control.Id ).ToListAsync();


            // Lazy query, evaluated again at each Count and Contains. For example, stored links
            // for units {1,2} and input {2,3}: the link to 1 is removed, a link to 3 is added, and
            // 2 is kept.
            var idsToDelete = controlInstances.Where( c => !organizaciones.Contains((int)c.OrganizationUnitId) ).Select( c => c.Id );

            if ( idsToDelete.Count() > 0 )
            {
                await _roControlRepository.EnsureCollectionLoadedAsync(input.Control, rm => rm.Organizaciones, () => CurrentUnitOfWork.GetDbContext<ComplianceDbContext>());
                
                // ToList snapshots the matches so each removal does not alter the collection being
                // enumerated. Each removal is saved immediately.
                foreach (var f in input.Control.Organizaciones.Where( c => idsToDelete.Contains(c.Id) ).ToList())
                {
                    await cntx.RoControlInst.RemoveAndSaveSessionAsync(f);
                    modificado = true;
                }
            }

            // Adds a link only for units with no existing link, and each new link is saved at
            // once.
            foreach ( var org in organizaciones )
            {
                if (controlInstances.Any( c => c.OrganizationUnitId == org ))
                    continue;

                await _roControlRepository.EnsureCollectionLoadedAsync(input.Control, rm => rm.Organizaciones, () => CurrentUnitOfWork.GetDbContext<ComplianceDbContext>());

                await cntx.RoControlInst.AddAndSaveSessionAsync(new RoControlInst
                {
                    OrganizationUnitId = org,
                    RoControl = input.Control
                });

                modificado = true;
            }

            // Any effective change gives the control a fresh DisenhoCode from the treatment-design
            // code schema before it is saved.
            if ( modificado )
            {
                input.Control.DisenhoCode = await GetNextCode(tenantId, RoConsts.CODE_SCHEMA_TREATMENT_DISENHO);

                await _roControlRepository.UpdateAndSaveSessionAsync(input.Control);
            }
        }

        /// <summary>
        /// Opens the tenant scope for the unit of work so that the creation's queries and inserts
        /// run under that tenant.
        /// </summary>
        private async Task CreateControlAsync(RoControlEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                await SelfCreateControlAsync(tenantId, input);
            }
        }

        /// <summary>
        /// Builds and inserts a new control and then one link per selected organisation unit. Both
        /// the control code and the design code may come from the tenant's code schemas.
        /// </summary>
        private async Task SelfCreateControlAsync(int tenantId, RoControlEditInput input)
        {
            var cntx = CurrentUnitOfWork.GetDbContext<ComplianceDbContext>();

            var code = input.Code;

            bool codeTaken;

            // Keeps the requested code unless a control of this tenant already has it. In that
            // case it draws codes from CODE_SCHEMA_CONTROL until one is free. For example, a taken
            // "C-1" is replaced by the first drawn code that no control uses.
            do
            {
                codeTaken = await cntx.RoControls.FirstOrDefaultAsync(c => c.TenantId == tenantId && c.Code == code) != null;

                if (codeTaken)
                    code = await GetNextCode(tenantId, RoConsts.CODE_SCHEMA_CONTROL);

            } while (codeTaken);

            // DisenhoCode is always drawn from the treatment-design schema on creation, whatever
            // the input carries.
            var newControl = new RoControl()
            {
                TenantId = tenantId,
                Code = code,
                Name = input.Nombre,
                Disenho = input.Disenho,
                Ejecucion = input.Ejecucion,
                Frecuencia = input.Frecuencia,
                Tarea = input.Tarea,
                TiempoEjecucion = input.TiempoEjecucion,
                Historia = input.Historia,
                Objetivo = input.Objetivo,
                Origen = input.Origen,
                Tipologia = input.Tipologia,
                DisenhoCode = await GetNextCode(tenantId, RoConsts.CODE_SCHEMA_TREATMENT_DISENHO),
                Observacion = input.Observacion,
                CategoriaControlId = input.CategoriaControlId,
                MitigatesIntegrity = input.MitigatesIntegrity,
                MitigatesConfidentiality = input.MitigatesConfidentiality,
                MitigatesAvailability = input.MitigatesAvailability
            };

            int[] ous = input.Organizaciones;

            // Checked after the codes are drawn but before the insert, so an empty list throws
            // without storing a control.
            if (ous == null || ous.Length == 0)
                throw new UserFriendlyException("Debe seleccionar al menos una organización o área para el control " + input.Nombre);
            
            // Saved first so that the links below reference a stored control.
            await _roControlRepository.InsertAndSaveSessionAsync(newControl);

            // One link per entry with no deduplication, so a unit id listed twice gets two links.
            foreach (var orgId in ous)
                await cntx.RoControlInst.AddAndSaveSessionAsync(new RoControlInst
                {
                    OrganizationUnitId = orgId,
                    RoControl = newControl
                });
        }


        /// <summary>
        /// With the default soft-delete filter, a control already in the trash is not found and
        /// throws. RecoverControl reverses the delete by clearing IsDeleted.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task DeleteControl(EntityDto<string> input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                var control = await _roControlRepository.FirstOrDefaultAsync(f => f.TenantId == tenantId && f.Id == input.Id);

                if (control == null)
                    throw new UserFriendlyException("Control con identificador no existente");

                await _roControlRepository.DeleteAndSaveSessionAsync(control);
            }
        }

        /// <summary>
        /// IgnoreQueryFilters makes trashed controls visible. The tenant match therefore rests on
        /// the explicit TenantId predicate, and a control that is not trashed is rejected.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task RecoverControl(EntityDto<string> input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                var cntx = CurrentUnitOfWork.GetDbContext<ComplianceDbContext>();
                var control = await cntx.RoControls.IgnoreQueryFilters().FirstOrDefaultAsync(f => f.TenantId == tenantId && f.Id == input.Id);
                if (control == null)
                    throw new UserFriendlyException("Control con identificador no existente");

                if (control.IsDeleted == false)
                    throw new UserFriendlyException("El control no está en la papelera.");

                control.IsDeleted = false;
                control.DeleterUserId = null;

                await _roControlRepository.UpdateAndSaveSessionAsync(control);
            }
        }

        /// <summary>
        /// Returns the control together with everything its edit dialog needs. The probability and
        /// impact scales are chosen by the tenant's Impactos descriptive, alongside control
        /// categories and the ids of linked organisation units.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task<RoControlEditDto> GetControlForEdit(EntityDto<string> input )
        {
            var tenantId = GetCurrentTenantOrCrash();
            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                var control = await _roControlRepository.FirstOrDefaultAsync(f => f.TenantId == tenantId && f.Id == input.Id);
                if (control == null)
                    throw new UserFriendlyException("Control con identificador no existente");


                var descriptives = await RoDataService.GetMappedDescriptivesAsync(tenantId, TableIndices.Controles, TableIndices.Impactos);

                var categorias = await RoDataService.GetMappedDescriptivesAsync(tenantId, TableIndices.CategoriaControl);

                var unidades = await RoOrganizationResolver.GetAvailableOrganizationService().ResolveToArray(tenantId);

                await WorkflowDefinition.GetDefinitionForAsync(tenantId, "risk");

                await _roControlRepository.EnsureCollectionLoadedAsync(control, rm => rm.Organizaciones, () => CurrentUnitOfWork.GetDbContext<ComplianceDbContext>());

                var dto = ObjectMapper.Map<RoControlDto>(control);

                // Ids come from the link rows' OrganizationUnitId, cast to int, in the order the
                // collection was loaded.
                int[] organizaciones = control.Organizaciones.Select(o => (int)o.OrganizationUnitId).ToArray();

                return new RoControlEditDto
                {
                    Control = dto,
                    Probabilidades = GetProbabilidades(descriptives[TableIndices.Impactos]),
                    Impactos = GetImpactos(descriptives[TableIndices.Impactos]),
                    CategoriasControl = categorias,
                    Organizaciones = organizaciones
                };
            }
        }

        /// <summary>
        /// Delegates to the process service with the tenant and the session user. GetUserId throws
        /// when the session has no user.
        /// </summary>
        [HttpPost]
        public async Task<RoWorkItemCreationResult> CreateEjecucion(RoCreateControlEjecucionEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            return await _roProcessService.CreateControlEjecucionAsync(tenantId, AbpSession.GetUserId(), input);
        }

        /// <summary>
        /// Saves execution data through the process service under the current tenant and user.
        /// </summary>
        [HttpPost]
        public async Task SaveControlEjecucion(RoControlEjecucionEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            await _roProcessService.SaveControlEjecucionAsync(tenantId, AbpSession.GetUserId(), input);
        }

        /// <summary>
        /// Registers the execution through the process service under the current tenant and user.
        /// </summary>
        [HttpPost]
        public async Task RegisterControlEjecucion(RoControlEjecucionEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            await _roProcessService.RegisterControlEjecucionAsync(tenantId, AbpSession.GetUserId(), input);
        }

        /// <summary>
        /// Returns whatever id the process service resolves as the control's active execution.
        /// </summary>
        [HttpGet]
        public async Task<string> GetActiveControlEjecucion(string controlId)
        {
            var tenantId = GetCurrentTenantOrCrash();

            return await _roProcessService.GetActiveControlEjecucionIdForControlAsync(tenantId, controlId);
        }

        /// <summary>
        /// Loads one execution and its stored large-text data, then maps both into the edit DTO.
        /// Here the tenant restriction comes only from the SetTenantId scope's data filter, not
        /// from an explicit predicate.
        /// </summary>
        [HttpGet]
        public async Task<RoControlEjecucionEditDto> GetControlEjecucionForTreatment(string id)
        {
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                var cntx = CurrentUnitOfWork.GetDbContext<ComplianceDbContext>();

                var ejec = await cntx.Set<RoControlEjecucion>().FirstOrDefaultAsync(c => c.Id == id);

                if (ejec == null)
                    throw new UserFriendlyException("Ejecución con identificador no existente");
                
                var clob = await cntx.Set<RoClobData>().FirstOrDefaultAsync(c => c.Id == ejec.RoClobDataId);

                var dto = new RoControlEjecucionEditDto();

                dto.Map(ejec, clob);

                return dto;
            }
        }

        /// <summary>
        /// Follows PreviousControlEjecucionId links backwards and excludes the starting execution.
        /// For example, C→B→A returns [B, A], nearest predecessor first, and an execution with no
        /// predecessor returns an empty array.
        /// </summary>
        [HttpGet]
        public async Task<RoControlEjecucionDto[]> GetEjecucionHistoryFromEjecucion(string id)
        {
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                var cntx = CurrentUnitOfWork.GetDbContext<ComplianceDbContext>();

                var ejec = await cntx.Set<RoControlEjecucion>().FirstOrDefaultAsync(c => c.Id == id);

                if (ejec == null)
                    throw new UserFriendlyException("Ejecución con identificador no existente");

                var history = new List<RoControlEjecucionDto>();

                while (ejec.PreviousControlEjecucionId != null)
                {
                    var prevEjecId = ejec.PreviousControlEjecucionId;

                    ejec = await cntx.Set<RoControlEjecucion>().FirstOrDefaultAsync(c => c.Id == prevEjecId);

                    // A predecessor that is gone or filtered out ends the walk.
                    if (ejec == null)
                        break;

                    var dto = new RoControlEjecucionDto();
                    dto.Map(ejec);

                    history.Add(dto);
                }

                return history.ToArray();
            }
        }

        /// <summary>
        /// Builds the control's execution history. When an active execution exists, it returns the
        /// registered executions of that execution's workflow instance, newest first, and the
        /// active execution's units replace the control's own.
        /// </summary>
        [HttpGet]
        public async Task<RoControlEjecucionHistDto> GetEjecucionHistoryForControl(string controlId)
        {
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                var cntx = CurrentUnitOfWork.GetDbContext<ComplianceDbContext>();

                var control = await cntx.Set<RoControl>().Include(c => c.EjecucionActiva).Include(c => c.Organizaciones).ThenInclude(o => o.OrganizationUnit).FirstOrDefaultAsync(c => c.TenantId == tenantId && c.Id == controlId);

                if (control == null)
                    throw new UserFriendlyException("Control con identificador no existente");
                
                // Default unit list taken from the control's links. It is kept only when the
                // control has no active execution.
                var selectedOUs = control.Organizaciones.Select( c => new {Id = c.Id, Name = c.Name }).ToArray();

                List<RoControlEjecucion> history = null;

                var dto = new RoControlEjecucionHistDto();

                if (control.EjecucionActiva != null)
                {
                    // Queremos acceder al pasado
                    var workItem = await cntx.Set<RoControlEjecucion>().Include( c => c.Workflow ).Include(c => c.Organizaciones).ThenInclude(o => o.OrganizationUnit)
                                                    .FirstOrDefaultAsync(c => c.TenantId == tenantId && c.Id == control.EjecucionActiva.Id);

                    // Matches on the discriminator column holding the RoEjecucionRegistrada type
                    // name, so only registered executions of the same workflow instance are
                    // listed.
                    history = await cntx.Set<RoControlEjecucion>()
                                .Where(c => c.TenantId == tenantId && c.Workflow.InstanceId == workItem.Workflow.InstanceId &&
                                                typeof(RoEjecucionRegistrada).Name == c.TypeDiscriminator).OrderByDescending(c => c.CreationTime).ToListAsync();

                    selectedOUs = workItem.Organizaciones.Select(c => new { Id = c.Id, Name = c.Name }).ToArray();
                }

                dto.Id = control.Id;
                dto.Code = control.Code;
                dto.Name = control.Name;
                dto.SelectedOUs = selectedOUs;
                // Counts the recovery buttons already granted, so only the first, newest execution
                // that can be recovered and is not paused shows one. For example, [paused,
                // recoverable, recoverable] marks only the second.
                var contador = 0; 
                if(history != null)
                {
                    foreach (var e  in history)
                    {
                        if ( e.CanRecover && e.Status != RoConsts.WORKFLOW_STATUS_PAUSADO &&  contador == 0)
                        {
                            e.RecoverDisplayButton = true;
                            contador++;
                        }
                        else
                        {
                            e.RecoverDisplayButton = false;
                        }

                    }
                }
                // Stays null when the control has no active execution.
                dto.History = history;     


                return dto;
            }
        }

        /// <summary>
        /// Prefills the new-execution dialog with the control's id, code and name. The responsible
        /// area is the display name of the first linked organisation unit the query returns, or
        /// null when none is linked.
        /// </summary>
        [HttpGet]
        public async Task<RoCreateControlEjecucionEditDto> GetCreateEjecucionDialogData(string controlId)
        {
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.SetTenantId(tenantId))
            {
                var cntx = CurrentUnitOfWork.GetDbContext<ComplianceDbContext>();

                var control = await cntx.Set<RoControl>().FirstOrDefaultAsync(c => c.TenantId == tenantId && c.Id == controlId);

                if (control == null)
                    throw new UserFriendlyException("Control con identificador no existente");

                var organization = await cntx.Set<RoControlInst>().Where(c => c.RoControlId == controlId && c.OrganizationUnit != null).Select(c => c.OrganizationUnit).ToArrayAsync();                

                var ejec = new RoCreateControlEjecucionEditDto();

                ejec.ControlId = control.Id;
                ejec.CodigoControl = control.Code;
                ejec.NombreControl = control.Name;
                ejec.AreaResponsable = organization.FirstOrDefault()?.DisplayName;

                await WorkflowDefinition.GetDefinitionForAsync(tenantId, "risk");

                return ejec;
            }
        }
    }
}
