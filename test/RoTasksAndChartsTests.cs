/*
 * Integration tests for the pending-task lists and the risk-map charts. SeedPending and SeedMap
 * write rows directly through UsingDbContext, which saves them before any service call. The
 * services then run as RoTestBase's tenant 1, user 1. The pending tests check filtering by tenant,
 * responsible user and workflow state, newest-first ordering, paging after filtering, and the
 * summary counts. The chart tests use one small map tree that mixes tenants, node types and
 * evaluations.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.RoModule;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Visualization;
using Peltafen.Compliance.Workflows;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    public class RoTasksAndChartsTests : RoTestBase
    {
        private readonly IRoTasksApplicationService _tasks;
        private readonly IRoVisualizationApplicationService _charts;

        public RoTasksAndChartsTests()
        {
            _tasks = Resolve<IRoTasksApplicationService>();
            _charts = Resolve<IRoVisualizationApplicationService>();
        }

        /// <summary>
        /// Seeds per state one evaluation with an execution and a plan on it; the evaluation's
        /// activity is at the given workflow state. Items are named by number, newest last.
        /// </summary>
        private void SeedPending(int tenantId, long userId, int state, params int[] numbers)
        {
            UsingDbContext(c =>
            {
                foreach (var n in numbers)
                {
                    var activity = new RoWorkItem { TenantId = tenantId, Workflow = new WorkflowInstance { State = state } };
                    // CreationTime grows by n days, so a higher number is newer; Year is 2020 + n,
                    // so item 2 carries 2022 and "L2".
                    var evaluation = new RoRiskMapEvaluation { TenantId = tenantId, Nombre = $"E{n}", Year = 2020 + n, TotalLevel = $"L{n}", ResponsibleUserId = userId, Activity = activity, CreationTime = DateTime.Now.AddDays(n) };
                    c.RoRiskMapEvaluations.Add(evaluation);
                    c.RoControlEjecuciones.Add(new RoControlEjecucion { TenantId = tenantId, Nombre = $"C{n}", ResponsibleUserId = userId, RiskEvaluation = evaluation, CreationTime = DateTime.Now.AddDays(n) });
                    // Odd numbers get "ODD" and even ones "EVEN", which gives the EstadoOperandoId
                    // filter something to split on.
                    c.RoPlanesDeAccion.Add(new RoPlanDeAccion { TenantId = tenantId, Nombre = $"P{n}", ResponsibleId = userId, Evaluacion = evaluation, CreationTime = DateTime.Now.AddDays(n), EstadoOperandoId = n % 2 == 0 ? "EVEN" : "ODD" });
                }
            });
        }

        [Fact]
        public async Task Pending_lists_hold_the_users_items_of_state_1_newest_first()
        {
            // Arguments are tenant, user, state, then item numbers. Only items 1 and 2 match
            // tenant 1, user 1 and state 1. Item 3 differs by state, 4 by user and 5 by tenant.
            SeedPending(1, 1, 1, 1, 2);
            SeedPending(1, 1, 2, 3);
            SeedPending(1, 2, 1, 4);
            SeedPending(2, 1, 1, 5);

            var controles = await _tasks.GetPendingControlesEjecucion(new RoPendingTasksListInput());
            var planes = await _tasks.GetPendingPlanesDeAccion(new RoPendingTasksListInput());
            var evals = await _tasks.GetPendingRiskMapEvaluations(new RoPendingTasksListInput());

            Assert.Equal(new[] { "C2", "C1" }, controles.Items.Select(i => i.Nombre));
            Assert.Equal(new[] { "P2", "P1" }, planes.Items.Select(i => i.Nombre));
            Assert.Equal(new[] { "E2", "E1" }, evals.Items.Select(i => i.Nombre));
            Assert.Equal((2022, "L2"), (evals.Items[0].Year, evals.Items[0].TotalLevel));
        }

        [Fact]
        public async Task Pending_list_filters_before_paging_and_counts_all_pages()
        {
            SeedPending(1, 1, 1, 1, 2, 3, 4, 5);

            // Newest first the plans run P5, P4, P3, P2, P1. Page 2 with two per page is P3, P2,
            // while TotalCount still reports all 5.
            var page2 = await _tasks.GetPendingPlanesDeAccion(new RoPendingTasksListInput { Page = 2, MaxResultCount = 2 });
            // ODD keeps P5, P3 and P1, so TotalCount is 3 and the first page of two holds P5 and
            // P3, showing the filter runs before paging.
            var odd = await _tasks.GetPendingPlanesDeAccion(new RoPendingTasksListInput { EstadoOperandoId = "ODD", MaxResultCount = 2 });
            var named = await _tasks.GetPendingRiskMapEvaluations(new RoPendingTasksListInput { Filter = "E3" });

            Assert.Equal(5, page2.TotalCount);
            Assert.Equal(new[] { "P3", "P2" }, page2.Items.Select(i => i.Nombre));
            Assert.Equal(3, odd.TotalCount);
            Assert.Equal(new[] { "P5", "P3" }, odd.Items.Select(i => i.Nombre));
            Assert.Equal("E3", Assert.Single(named.Items).Nombre);
        }

        [Fact]
        public async Task Pending_counts_are_the_three_lists_totals()
        {
            SeedPending(1, 1, 1, 1, 2);
            // The state-0 item is left out of every count, so each of the three totals is 2.
            SeedPending(1, 1, 0, 3);

            var counts = await _tasks.GetPendingTasksListData();

            Assert.Equal((2, 2, 2), (counts.PendingControles, counts.PendingEvals, counts.PendingDdAs));
        }

        private void SeedMap()
        {
            UsingDbContext(c =>
            {
                // Roots have ParentId "0". "other" belongs to tenant 2, so the top-level query
                // returns only "map".
                c.RoRiskMaps.Add(new RoRiskMap { Id = "map", TenantId = 1, Name = "Map", ParentId = "0" });
                c.RoRiskMaps.Add(new RoRiskMap { Id = "other", TenantId = 2, Name = "Other", ParentId = "0" });
                // "sub" points to "map" only through ParentProcessId, not ParentId.
                c.RoRiskMaps.Add(new RoRiskMap { Id = "sub", TenantId = 1, Name = "Sub", ParentId = "x", ParentProcessId = "map" });
                c.RoRiskMaps.Add(new RoRiskMap { Id = "a1", TenantId = 1, Name = "A1", ParentId = "map", MapType = RoRiskMapTypes.Activity });
                c.RoRiskMaps.Add(new RoRiskMap { Id = "a2", TenantId = 1, Name = "A2", ParentId = "map", MapType = RoRiskMapTypes.Activity });
                c.RoRiskMaps.Add(new RoRiskMap { Id = "m3", TenantId = 1, Name = "M3", ParentId = "map", MapType = RoRiskMapTypes.Map });
                // a1 has two evaluations a day apart; the later one (4, 3) is the one the residual
                // map must use.
                c.RoRiskMapEvaluations.Add(new RoRiskMapEvaluation { TenantId = 1, NodeId = "a1", CreationTime = DateTime.Now.AddDays(-1), EstimacionRiesgoResidual_Probabilidad = 2, EstimacionRiesgoResidual_Impacto = 2 });
                c.RoRiskMapEvaluations.Add(new RoRiskMapEvaluation { TenantId = 1, NodeId = "a1", CreationTime = DateTime.Now, EstimacionRiesgoResidual_Probabilidad = 4, EstimacionRiesgoResidual_Impacto = 3 });
                // An evaluation and a plan sit on the map node itself, next to those on its
                // children.
                c.RoRiskMapEvaluations.Add(new RoRiskMapEvaluation { TenantId = 1, NodeId = "map" });
                c.RoPlanesDeAccion.Add(new RoPlanDeAccion { TenantId = 1, RiskId = "a1" });
                c.RoPlanesDeAccion.Add(new RoPlanDeAccion { TenantId = 1, RiskId = "map" });
            });
        }

        [Fact]
        public async Task Top_level_nodes_are_the_tenants_nodes_under_the_root()
        {
            SeedMap();

            Assert.Equal("map", Assert.Single(await _charts.GetTopLevelNodes()).Id);
        }

        [Fact]
        public async Task Risk_count_chart_counts_maps_evaluations_and_plans_of_a_tenant_map()
        {
            SeedMap();

            var data = await _charts.GetRiskCountChartData("map");

            Assert.Equal(new[] { "Mapas", "Evaluaciones", "Planes de acción" }, data.Select(d => d.Title));
            // The seed holds more than one candidate row for each series, yet the test expects
            // exactly 1 each. "other", a tenant-2 map, yields null rather than zeros.
            Assert.Equal(new[] { 1m, 1m, 1m }, data.Select(d => d.Value));
            Assert.Null(await _charts.GetRiskCountChartData("other"));
        }

        [Fact]
        public async Task Residual_map_places_each_activity_at_its_latest_evaluation()
        {
            SeedMap();

            // The bubbles are sorted by NodeId here, so the assertions don't depend on the order
            // the service returns them in.
            var bubbles = (await _charts.GetMapaRiesgoResidual("map")).OrderBy(b => b.NodeId).ToArray();

            // Only the Activity children appear; m3, of type Map, and "sub" produce no bubble.
            Assert.Equal(new[] { "a1", "a2" }, bubbles.Select(b => b.NodeId));
            Assert.Equal((4m, 3m, 1), (bubbles[0].Probability, bubbles[0].Impact, bubbles[0].ActionPlans));
            // a2 has no evaluation and no plan, yet it still appears, placed at probability 1 and
            // impact 1 with zero plans.
            Assert.Equal((1m, 1m, 0), (bubbles[1].Probability, bubbles[1].Impact, bubbles[1].ActionPlans));
            // An unknown map id, or an unknown value for the second argument, yields null instead
            // of an empty list.
            Assert.Null(await _charts.GetMapaRiesgoResidual("unknown"));
            Assert.Null(await _charts.GetMapaRiesgoResidual("map", "unknown"));
        }
    }
}
