/*
 * Integration tests for risk-map nodes, through the risk-management and node-selector services.
 * Entity builders create unsaved nodes, evaluations, typifications, controls and control-risk
 * links, which each test seeds into the context before calling the service. The tests cover
 * creating and updating a node, creating, deleting and recovering a map, edits by a caller outside
 * any unit, reading a node with its edit data, paths, branches and trees, children and
 * level-filtered trees under the parent and deleted flags, the controls of a risk with their
 * executions, and the selector's roots, children and trees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.RoModule;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Ro;
using Peltafen.Compliance.Workflows;
using Xunit;
using static Peltafen.Compliance.RoModule.Parametrization.TypificationType;
using ValueType = Peltafen.Compliance.RoModule.ValueType;

namespace Peltafen.Compliance.Tests
{
    public class RoRiskMapTests : RoTestBase
    {
        private IRoRiskManagementApplicationService Rm => Resolve<IRoRiskManagementApplicationService>();

        /// <summary>
        /// Builds an assessable node whose name equals its id. It is not saved.
        /// </summary>
        private static RoRiskMap Node(string id, string parent, NodeType type = NodeType.Category, bool deleted = false, int tenant = 1) =>
            new RoRiskMap { Id = id, ParentId = parent, Name = id, NodeType = type, IsAssessable = true, IsDeleted = deleted, TenantId = tenant };

        /// <summary>
        /// All seeded evaluations use year 2024, the year the filtered-tree queries ask for.
        /// </summary>
        private static RoRiskMapEvaluation Evaluation(string node, string level) => new RoRiskMapEvaluation { NodeId = node, TotalLevel = level, Year = 2024, TenantId = 1 };

        private static RoRiskMapNodeTypification Typification(TypificationType type, long id = 0, long? parameter = null, long? parent = null) =>
            new RoRiskMapNodeTypification { Id = id, TypificationType = type, ParameterId = parameter, ParentId = parent };

        private static RoControl Control(string id) => new RoControl { Id = id, TenantId = 1 };

        private static RoRelationControlRisk ControlRisk(string risk, string control) => new RoRelationControlRisk { RiskId = risk, ProcessControlId = control };

        /// <summary>
        /// Without sort, the constant key keeps the service's order, because OrderBy is stable.
        /// With sort, ids are compared as strings.
        /// </summary>
        private static string JoinedIds(IEnumerable<dynamic> s, bool sort = false) => string.Join(",", s.Select(i => (string)i.Id).OrderBy(i => sort ? i : ""));

        private static EntityDto<string> EntityId(string id) => new EntityDto<string>(id);

        // 0 -> a -> t1, t2, t3 (deleted); 0 -> b -> b1
        private void SeedTree() => UsingDbContext(c =>
        {
            c.RoRiskMaps.AddRange(Node("0", null), Node("a", "0"), Node("t1", "a", NodeType.Task), Node("t2", "a", NodeType.Task), Node("t3", "a", NodeType.Task, true), Node("b", "0"), Node("b1", "b"));
            // t1, t3 and a are at level H and t2 at level L. Only t1 is linked to control c1.
            c.RoRiskMapEvaluations.AddRange(Evaluation("t1", "H"), Evaluation("t2", "L"), Evaluation("t3", "H"), Evaluation("a", "H"));
            c.RoRelationControlRisks.Add(ControlRisk("t1", "c1"));
        });

        [Fact]
        public async Task Node_is_created_then_updated()
        {
            UsingDbContext(c =>
            {
                // Two Process typifications, one with parent 7 and one without, and a Model
                // typification with parent 8.
                c.RoRiskMapNodeTypifications.AddRange(Typification(Process, 1, parent: 7), Typification(Process, 2), Typification(Model, 3, parent: 8));
                c.RoRiskMaps.Add(Node("n", "0")).Entity.ProcessPath = "0/n";
                c.RoRelationControlRisks.Add(ControlRisk("n", "c1"));
            });

            var created = await Rm.CreateOrUpdateRiskMapNode(new RoRiskMapEditInput { Name = "R", IsFrozen = true, IsAssessable = true, TypificationType = Process });

            // A frozen node is expected to start in the EndCalibration state.
            Assert.Equal(RiskMapState.EndCalibration, created.RiskMapStates);
            UsingDbContext(c =>
            {
                var node = c.RoRiskMaps.Include(n => n.TaxonomyAvatars).Include(n => n.RiskMapNodeTypifications).Include(n => n.ModificationsHistory).Single(n => n.Id == created.Id);
                Assert.NotEqual(default, node.CreationTime);
                Assert.Equal(new[] { RiskScoreType.Impact, RiskScoreType.Probability, RiskScoreType.Risk }, node.TaxonomyAvatars.Select(a => a.ScoreType).OrderBy(t => t));
                // Only the Process typifications are linked: 1 through its parent, giving
                // parameter 7, and 2 through its own id, giving 2.
                Assert.Equal(new long?[] { 2, 7 }, node.RiskMapNodeTypifications.Select(t => t.ParameterId).OrderBy(p => p));
                Assert.Equal("Configuración inicial de riesgo", node.ModificationsHistory.Single().Modifications);
            });

            // Updating "n" renames it and clears the ProcessPath seeded as "0/n". It is left with
            // only the Risk avatar, and the existing control link is kept.
            var updated = await Rm.CreateOrUpdateRiskMapNode(new RoRiskMapEditInput { Id = "n", Name = "N2", ParentId = "0" });

            Assert.Equal(("N2", null), (updated.Name, updated.ProcessPath));
            Assert.Equal(RiskScoreType.Risk, updated.TaxonomyAvatars.Single().ScoreType);
            Assert.Equal("c1", updated.RelationControlRisk.Single().ProcessControlId);
        }

        [Fact]
        public async Task Map_is_created_deleted_and_recovered()
        {
            var map = await Rm.CreateRiskMap(new RoCreateRiskMapInput { Name = "M", ParentId = "0" });
            bool Deleted() => UsingDbContext(c => c.RoRiskMaps.Single(n => n.Id == map.Id).IsDeleted);

            // The creator is the migration user and the release date is set to the current time.
            Assert.Equal(AppLocales.User.MigrationUser, map.Creator);
            Assert.True((DateTime.Now - map.ReleaseDate.Value).TotalMinutes < 1);
            await Rm.DeleteRiskMapNode(EntityId(map.Id));
            Assert.True(Deleted());
            await Rm.RecoverRiskMapNode(EntityId(map.Id));
            Assert.False(Deleted());
        }

        [Fact]
        public async Task Caller_in_no_unit_may_not_edit()
        {
            UsingDbContext(c => c.RoRiskMaps.Add(Node("n", "0")));
            // User 2 belongs to no organization unit. The update returns null and the delete
            // leaves the node as it was.
            AbpSession.UserId = 2;

            Assert.Null(await Rm.CreateOrUpdateRiskMapNode(new RoRiskMapEditInput { Id = "n", Name = "X" }));
            await Rm.DeleteRiskMapNode(EntityId("n"));
            var node = UsingDbContext(c => c.RoRiskMaps.Single());
            Assert.Equal(("n", false), (node.Name, node.IsDeleted));
        }

        [Fact]
        public async Task Node_and_its_edit_data_are_read()
        {
            UsingDbContext(c =>
            {
                var node = c.RoRiskMaps.Add(Node("n", "0")).Entity;
                node.TaxonomyAvatars = new[] { new RoRiskTaxonomyAvatar() };
                node.RiskMapNodeTypifications = new[] { Typification(Model, parameter: 10), Typification(ControlApply, parameter: 11), Typification(ControlApply, parameter: 12) };
                // Parameters 10, 11 and 12 are typification values and 20 is a division, which is
                // counted in TypeValues.
                foreach (var id in new[] { 10, 11, 12, 20 })
                    c.RoParameters.Add(new RoParameter { Id = id, TenantId = 1, ValueType = id == 20 ? ValueType.Division : ValueType.Typification });
                c.RoControls.Add(Control("c1"));
                c.WorkflowDefinitions.Add(new WorkflowDefinition { Id = "w", TenantId = 1 });
            });

            var read = await Rm.GetRiskMapNode(EntityId("n"));
            var edit = await Rm.GetRiskMapNodeEditData(new RoRiskMapNodeEditInput { WithId = true, Id = "n" });
            var empty = await Rm.GetRiskMapNodeEditData(new RoRiskMapNodeEditInput());

            Assert.Equal((1, 3), (read.TaxonomyAvatars.Count, read.RiskMapNodeTypifications.Count));
            Assert.Equal((3, 1, 1, 1, 1), (edit.TypificationValues.Length, edit.TypeValues.Length, edit.Owners.Length, edit.Controls.Length, edit.WorkflowDefinitions.Length));
            Assert.Equal(("n", 10L), (edit.RiskMap.Id, edit.Model.Id));
            Assert.Equal(new long[] { 11, 12 }, edit.ControlApplicationList.Select(d => d.Id));
            // Without an id the edit data has an empty node but still lists the three typification
            // values.
            Assert.Equal((null, 3), (empty.RiskMap.Id, empty.TypificationValues.Length));
        }

        [Fact]
        public async Task Path_branch_and_tree_of_a_node()
        {
            SeedTree();

            // The path runs from the root down to the node.
            Assert.Equal("0,a,t1", JoinedIds(await Rm.GetRiskMapPathForNode(EntityId("t1"))));
            var branch = await Rm.GetBranch("0");
            // The branch holds every node below "0" but not "0" itself, deleted t3 included. Its
            // nodes carry their control links.
            Assert.Equal("a,b,b1,t1,t2,t3", JoinedIds(branch, true));
            Assert.Equal("c1", branch.Single(n => n.Id == "t1").RelationControlRisk.Single().ProcessControlId);
            // The tree starts at the node and goes depth first: a's whole subtree comes before
            // b's.
            Assert.Equal("0,a,t1,t2,t3,b,b1", JoinedIds(await Rm.GetTreeForNode("0")));
        }

        [Fact]
        public async Task Children_and_filtered_tree_follow_flags()
        {
            SeedTree();
            async Task<string> T(Func<RoGetTreeInput, Task<RoRiskMapDto[]>> job, string id, bool parents = false, bool deleted = false) =>
                JoinedIds(await job(new RoGetTreeInput { Id = id, TotalLevel = "H", Year = 2024, IncludeParents = parents, IncludeDeleted = deleted }));

            // Deleted children appear only with the deleted flag, and a leaf has none.
            Assert.Equal("t1,t2", await T(Rm.GetTreeChildren, "a"));
            Assert.Equal("t1,t2,t3", await T(Rm.GetTreeChildren, "a", deleted: true));
            Assert.Equal("", await T(Rm.GetTreeChildren, "t1"));
            // Level H in 2024 keeps t1 only: t2 is at level L and t3 is deleted. The parents flag
            // adds a, the deleted flag adds t3, and a leaf yields nothing.
            Assert.Equal("t1", await T(Rm.GetTreeFiltered, "a"));
            Assert.Equal("t1,a", await T(Rm.GetTreeFiltered, "a", true));
            Assert.Equal("t1,t3,a", await T(Rm.GetTreeFiltered, "a", true, true));
            Assert.Equal("", await T(Rm.GetTreeFiltered, "t1", true));
        }

        [Fact]
        public async Task Controls_of_a_risk_carry_its_execution()
        {
            var moment = new DateTime(2024, 5, 1);
            UsingDbContext(c =>
            {
                c.RoControls.AddRange(Control("c1"), Control("c2"), Control("c3"));
                // c3 has no link to "r", and c2's only execution belongs to another risk. So c2
                // must come back with no execution data.
                c.RoRelationControlRisks.AddRange(ControlRisk("r", "c1"), ControlRisk("r", "c2"));
                c.RoControlEjecuciones.AddRange(new RoControlEjecucion { Id = "e1", ControlId = "c1", RiskId = "r", Result = "OK", Moment = moment, TenantId = 1 },
                    new RoControlEjecucion { Id = "e2", ControlId = "c2", RiskId = "other", TenantId = 1 });
            });

            var controls = (await Rm.GetControlesAsociadosAlRiesgo("r")).OrderBy(c => c.Id).ToArray();

            Assert.Equal("c1,c2", JoinedIds(controls));
            Assert.Equal(("e1", "OK", (DateTime?)moment), (controls[0].ControlExecutionId, controls[0].ControlExecutionCurrentResult, controls[0].ControlExecutionCurrentDate));
            Assert.Null(controls[1].ControlExecutionId);
        }

        [Fact]
        public async Task Selector_gives_roots_children_and_node_trees()
        {
            // x sits under a but belongs to tenant 2, so it must never show up.
            UsingDbContext(c => c.RoRiskMaps.AddRange(Node("0", null), Node("a", "0"), Node("a1", "a"), Node("a2", "a"), Node("a11", "a1"), Node("x", "a", tenant: 2)));
            var selector = Resolve<IRoRiskNodeSelectorApplicationService>();

            // The roots are the children of the node without a parent, not that node itself.
            Assert.Equal("a", JoinedIds(await selector.GetRootNodes()));
            Assert.Equal("a1,a2", JoinedIds(await selector.GetChildren("a")));
            // The foreign id and the unknown id are ignored. The tree for a11 and a1 is expected
            // to hold a, a1, a11 and also a1's sibling a2.
            var tree = await selector.GetTreeForNodes(new RoGetRiskTreeInput { NodeIds = new[] { "a11", "a1", "x", "zz" } });
            Assert.Equal("a,a1,a11,a2", JoinedIds(tree, true));
        }
    }
}
