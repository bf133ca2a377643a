/*
 * Declares the contracts of the Ro application services: controls and their executions, risk map
 * nodes and their evaluations, a risk node picker, pending task lists, visualization data and
 * action plans. Each one extends IApplicationService, which in ABP is a transient dependency the
 * container can register by convention. Ids are strings throughout, passed bare or wrapped in
 * EntityDto<string>.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;
using System.Threading.Tasks;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// Controls go through list, edit, delete and recover. An execution is created, then saved or
    /// registered with the same input type, and later read back for treatment or history.
    /// </summary>
    public interface IRoControlesApplicationService : IApplicationService
    {
        Task<FullPagedResultDto<RoControlDto>> GetControlesForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);
        Task<RoRiskMapDto[]> GetRiesgosAsociadosAlControl(string controlId);
        Task CreateOrUpdateControl(RoControlEditInput input);
        Task DeleteControl(EntityDto<string> input);
        Task RecoverControl(EntityDto<string> input);
        Task<RoControlEditDto> GetControlForEdit(EntityDto<string> input);
        /// <summary>
        /// CreateEjecucion and CreateEvaluation both return RoWorkItemCreationResult.
        /// </summary>
        Task<RoWorkItemCreationResult> CreateEjecucion(RoCreateControlEjecucionEditInput input);
        Task SaveControlEjecucion(RoControlEjecucionEditInput input);
        Task RegisterControlEjecucion(RoControlEjecucionEditInput input);
        Task<string> GetActiveControlEjecucion(string controlId);
        Task<RoControlEjecucionEditDto> GetControlEjecucionForTreatment(string id);
        Task<RoControlEjecucionDto[]> GetEjecucionHistoryFromEjecucion(string id);
        Task<RoControlEjecucionHistDto> GetEjecucionHistoryForControl(string controlId);
        Task<RoCreateControlEjecucionEditDto> GetCreateEjecucionDialogData(string controlId);
    }

    /// <summary>
    /// Reads and edits risk map nodes singly or in groups (branch, children, path, filtered tree),
    /// and runs evaluations through create, save and register calls that match those of control
    /// executions.
    /// </summary>
    public interface IRoRiskManagementApplicationService : IApplicationService
    {
        Task<RoRiskMapDto> CreateOrUpdateRiskMapNode(RoRiskMapEditInput input);
        Task<RoRiskMapDto> CreateRiskMap(RoCreateRiskMapInput input);
        Task DeleteRiskMapNode(EntityDto<string> input);
        Task<RoRiskMapDto[]> GetBranch(string parentId);
        Task<RoControlDto[]> GetControlesAsociadosAlRiesgo(string riskId);
        Task<RoRiskMapDto> GetRiskMapNode(EntityDto<string> input);
        Task<RoRiskMapNodeEditDto> GetRiskMapNodeEditData(RoRiskMapNodeEditInput input);
        Task<ChartDataWithSeries[]> GetRiskMapNodeEvolution(EntityDto<string> input);
        Task<RoRiskMapDto[]> GetRiskMapPathForNode(EntityDto<string> input);
        Task<RoRiskMapDto[]> GetTreeChildren(RoGetTreeInput input);
        Task<RoRiskMapDto[]> GetTreeFiltered(RoGetTreeInput input);
        Task<RoRiskMapDto[]> GetTreeForNode(string id);
        Task RecoverRiskMapNode(EntityDto<string> input);
        Task<RoWorkItemCreationResult> CreateEvaluation(RoCreateRiskEvaluationEditInput input);
        Task<string> FindWorstChildEvaluationIdOfRiskNode(string id);
        Task<string> GetActiveRiskEvaluation(string riskId);
        Task<RoCreateRiskEvaluationEditDto> GetCreateEvaluationDialogData(string riskId);
        Task<RoRiskEvaluationDto> GetEvaluationForTreatment(string id);
        Task<RoRiskMapEvaluationDto[]> GetEvaluationHistoryFromEvaluation(EntityDto<string> input);
        Task SaveRiskEvaluation(RoRiskEvaluationEditInput input);
        Task RegisterRiskEvaluation(RoRiskEvaluationEditInput input);
    }

    public interface IRoRiskNodeSelectorApplicationService : IApplicationService
    {
        Task<RoRiskMapNodeOption[]> GetChildren(string id);
        Task<RoRiskMapNodeOption[]> GetRootNodes();
        Task<RoRiskMapNodeOption[]> GetTreeForNodes(RoGetRiskTreeInput input);
    }

    /// <summary>
    /// Three paged lists, one per kind of pending work item, all taking the same
    /// RoPendingTasksListInput, plus one call for the data of the list as a whole.
    /// </summary>
    public interface IRoTasksApplicationService : IApplicationService
    {
        Task<PagedResultDto<RoControlEjecucionDto>> GetPendingControlesEjecucion(RoPendingTasksListInput input);
        Task<PagedResultDto<RoPlanDeAccionDto>> GetPendingPlanesDeAccion(RoPendingTasksListInput input);
        Task<PagedResultDto<RoRiskMapEvaluationDto>> GetPendingRiskMapEvaluations(RoPendingTasksListInput input);
        Task<RoPendingTasksListOutput> GetPendingTasksListData();
    }
}

namespace Peltafen.Compliance.RoModule.Visualization
{
    public interface IRoVisualizationApplicationService : IApplicationService
    {
        Task<RoRiskMapDto[]> GetTopLevelNodes();
        Task<ChartData[]> GetRiskCountChartData(string riskMapId);
        /// <summary>
        /// When the caller omits parentId, it arrives as an empty string, not null.
        /// </summary>
        Task<BubbleItem[]> GetMapaRiesgoResidual(string riskMapId, string parentId = "");
    }
}

namespace Peltafen.Compliance.RoApplication.Operational
{
    public interface IRoPlanDeAccionApplicationService : IApplicationService
    {
        /// <summary>
        /// Here "Ro." resolves through the enclosing Peltafen.Compliance namespace, which picks the
        /// DTO declared beside the plan entities.
        /// </summary>
        Task<Ro.RoApplication.Operational.Dtos.RoPlanDeAccionEditDto> GetPlanDeAccionForTreatment(string id);
        Task<RoPlanDeAccionDto> GetPlanDeAccionForView(string id);
        /// <summary>
        /// Step 1 and step 2 are registered through separate calls, each with its own input type.
        /// </summary>
        Task RegisterExecutionOfStep1(RoPlanDeAccionStep1EditInput input);
        Task RegisterExecutionOfStep2(RoPlanDeAccionStep2EditInput input);
    }
}
