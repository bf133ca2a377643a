/*
 * Integration tests for the control service, each running against the test database built by
 * RoTestBase. Controls are created through the service, but they are always read back straight
 * from the context, so the assertions see soft-deleted rows and rows of other tenants too. The
 * tests cover list paging, name filtering and the deleted-state filter; code clash handling per
 * tenant; unit syncing on update; delete and recover; the edit data built from RoParameters;
 * linked risks; and the user-friendly errors raised for bad input.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Ro;
using Peltafen.Compliance.Ro.RoModule.Operational;
using Peltafen.Compliance.RoModule;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    public class RoControlesTests : RoTestBase
    {
        private readonly IRoControlesApplicationService _service;

        public RoControlesTests()
        {
            _service = Resolve<IRoControlesApplicationService>();
        }

        /// <summary>
        /// Passes unit 1 when no units are given, so every control has at least one organization
        /// link. It returns the newest stored row, which is the control just written, with any code
        /// replacement already applied.
        /// </summary>
        private async Task<RoControl> Create(string code, string name = null, params int[] units)
        {
            await _service.CreateOrUpdateControl(new RoControlEditInput { Code = code, Nombre = name, Organizaciones = units.Length > 0 ? units : new[] { 1 } });
            return Stored().Last();
        }

        /// <summary>
        /// IgnoreQueryFilters keeps soft-deleted and other-tenant rows visible. Ordering by
        /// CreationTime is what makes Last() in Create return the row just added.
        /// </summary>
        private List<RoControl> Stored() => UsingDbContext(c => c.RoControls.IgnoreQueryFilters().Include(x => x.Organizaciones).OrderBy(x => x.CreationTime).ToList());

        /// <summary>
        /// A null deleted flag asks for both states, true for deleted only and false for live only,
        /// going by the assertions below.
        /// </summary>
        private Task<FullPagedResultDto<RoControlDto>> List(bool? deleted, string name = null, int max = 10) =>
            _service.GetControlesForList(new NamePagedSortedAndFilteredWithShowDeletedItemsInputDto { Name = name, IsDeleted = deleted, MaxResultCount = max });

        [Fact]
        public async Task List_pages_by_name_filters_a_substring_and_the_deleted_state()
        {
            // Three controls are created and B is deleted. Only "Nightly backup" contains "ly
            // back", which makes the substring filter checkable.
            await Create("A", "Nightly backup");
            var deleted = await Create("B", "Access review");
            await Create("C", "Backup restore");
            await _service.DeleteControl(new EntityDto<string>(deleted.Id));

            // A page size of 1 still reports all three rows in TotalCount, deleted B included. Its
            // single item is the alphabetically first name.
            var page = await List(null, max: 1);
            Assert.Equal(3, page.TotalCount);
            Assert.Equal("Access review", page.Items.Single().Name);
            Assert.Equal(new[] { "Backup restore", "Nightly backup" }, (await List(false)).Items.Select(i => i.Name));
            Assert.Equal("B", (await List(true)).Items.Single().Code);
            Assert.Equal("A", (await List(null, "ly back")).Items.Single().Code);
        }

        [Fact]
        public async Task Create_replaces_a_used_code_from_the_schema_per_tenant()
        {
            // The third create reuses "C-1", so the service must give it a different code. The
            // test expects CTRL-0002 and the third design number of tenant 1.
            await Create("CTRL-0001");
            await Create("C-1");
            var clash = await Create("C-1", null, 1, 2);

            Assert.Equal("CTRL-0002", clash.Code);
            Assert.Equal("DIS-0003", clash.DisenhoCode);
            Assert.Equal(new long[] { 1, 2 }, clash.Organizaciones.Select(o => o.OrganizationUnitId).OrderBy(i => i));

            // Switching tenant shows that code clashes and design numbers are counted per tenant:
            // "C-1" is free again and the design counter starts over at DIS-0001.
            AbpSession.TenantId = 2;
            var other = await Create("C-1");
            Assert.Equal(("C-1", "DIS-0001", 2), (other.Code, other.DisenhoCode, other.TenantId));
        }

        [Fact]
        public async Task Update_applies_changes_syncs_units_and_redraws_the_design_code()
        {
            var id = (await Create("C-1", "Old", 1, 2)).Id;

            // The first update changes the name and the unit set from {1,2} to {2,3}, so unit 1
            // must be unlinked and unit 3 linked. The design code moves from DIS-0001 to DIS-0002.
            await _service.CreateOrUpdateControl(new RoControlEditInput { Id = id, Code = "C-1", Nombre = "New", Organizaciones = new[] { 2, 3 } });
            var updated = Stored().Single();
            Assert.Equal(("New", "DIS-0002"), (updated.Name, updated.DisenhoCode));
            Assert.Equal(new long[] { 2, 3 }, updated.Organizaciones.Select(o => o.OrganizationUnitId).OrderBy(i => i));

            // The second update changes only Observacion and passes the same units in another
            // order. The expected count of 2 shows no duplicate links are added, and DIS-0002
            // shows the design code is not drawn again.
            await _service.CreateOrUpdateControl(new RoControlEditInput { Id = id, Code = "C-1", Nombre = "New", Observacion = "Seen", Organizaciones = new[] { 3, 2 } });
            updated = Stored().Single();
            Assert.Equal(("Seen", "DIS-0002", 2), (updated.Observacion, updated.DisenhoCode, updated.Organizaciones.Count));
        }

        [Fact]
        public async Task Deleted_control_is_recovered()
        {
            var id = (await Create("C-1")).Id;

            await _service.DeleteControl(new EntityDto<string>(id));
            // Delete is soft: the row is still in Stored(), now flagged, and the live list no
            // longer shows it.
            Assert.True(Stored().Single().IsDeleted);
            Assert.Empty((await List(false)).Items);

            await _service.RecoverControl(new EntityDto<string>(id));
            Assert.False(Stored().Single().IsDeleted);
            Assert.Single((await List(false)).Items);
        }

        [Fact]
        public async Task Edit_data_has_units_categories_and_scales_sized_by_impactos()
        {
            var id = (await Create("C-1", null, 1)).Id;
            // The tenant 2 category must not show up. The Impactos parameter value chooses the
            // size of both scales.
            UsingDbContext(c => c.RoParameters.AddRange(
                new RoParameter { TenantId = 1, Table = TableIndices.CategoriaControl, Value = "Preventivo" },
                new RoParameter { TenantId = 1, Table = TableIndices.Impactos, Value = RoConsts.RM1B },
                new RoParameter { TenantId = 2, Table = TableIndices.CategoriaControl, Value = "Other" }));

            var edit = await _service.GetControlForEdit(new EntityDto<string>(id));
            Assert.Equal(("C-1", 1), (edit.Control.Code, edit.Organizaciones.Single()));
            Assert.Equal("Preventivo", edit.CategoriasControl[TableIndices.CategoriaControl]);
            // With the Impactos parameter set to RoConsts.RM1B both scales have 5 entries.
            // Changing the stored value to "RM2" makes both 10.
            Assert.Equal((5, 5), (edit.Probabilidades.Length, edit.Impactos.Length));

            UsingDbContext(c => c.RoParameters.Single(p => p.Value == RoConsts.RM1B).Value = "RM2");
            edit = await _service.GetControlForEdit(new EntityDto<string>(id));
            Assert.Equal((10, 10), (edit.Probabilidades.Length, edit.Impactos.Length));
        }

        [Fact]
        public async Task Linked_risks_carry_current_and_residual_probabilities()
        {
            var id = (await Create("C-1")).Id;
            // The evaluations are saved in a context of their own before the maps and events that
            // point at them. RoControlId is set by name through the change tracker, linking only
            // "cur" to the control.
            UsingDbContext(c =>
            {
                var cur = new RoRiskMapEvaluation { Id = "cur", TenantId = 1, NodeId = "r1", ProbabilityAssessments = new List<RoProbabilityAssessment> { new RoProbabilityAssessment { Period = "Q1", Probability = "Posible" } } };
                c.RoRiskMapEvaluations.AddRange(cur, new RoRiskMapEvaluation { Id = "res", TenantId = 1, NodeId = "r1" }, new RoRiskMapEvaluation { Id = "x", TenantId = 1, NodeId = "r2" });
                c.Entry(cur).Property("RoControlId").CurrentValue = id;
            });
            UsingDbContext(c =>
            {
                // Map r2 and evaluation "x" are not tied to the control, so Single() below proves
                // only r1 comes back. The two events tie r1 to both of its evaluations.
                c.RoRiskMaps.AddRange(new RoRiskMap { Id = "r1", TenantId = 1, Name = "Fraud", CurrentEvaluationId = "cur", ResEvaluationId = "res" }, new RoRiskMap { Id = "r2", TenantId = 1 });
                c.RoRiskEvents.AddRange(new RoRiskEvent { TenantId = 1, RoRiskMapId = "r1", EvaluationId = "cur" }, new RoRiskEvent { TenantId = 1, RoRiskMapId = "r1", EvaluationId = "res" });
            });

            var risk = (await _service.GetRiesgosAsociadosAlControl(id)).Single();

            Assert.Equal("Fraud", risk.Name);
            var current = risk.EvaluacionVigente.ProbabilidadPorTiempo;
            Assert.Equal(("cur", "Q1", "Posible"), (current.EvaluationId, current.Probabilidades.Single().Name, current.Probabilidades.Single().Value));
            Assert.Equal("res", risk.EvaluacionResidual.ProbabilidadPorTiempo.EvaluationId);
        }

        [Fact]
        public async Task Bad_requests_are_rejected_with_user_friendly_errors()
        {
            // An input with no name or units is rejected, and nothing may be stored.
            await Assert.ThrowsAsync<UserFriendlyException>(() => _service.CreateOrUpdateControl(new RoControlEditInput { Code = "C-1" }));
            Assert.Empty(Stored());

            var live = (await Create("C-1")).Id;
            // A tenant 2 control that tenant 1 must not be able to reach.
            UsingDbContext(c => c.RoControls.Add(new RoControl { Id = "foreign", TenantId = 2, Code = "F" }));
            // Recovering a control that is not deleted fails, and so does recovering an unknown
            // id. Asking for the risks of an unknown or foreign control also fails.
            await Assert.ThrowsAsync<UserFriendlyException>(() => _service.RecoverControl(new EntityDto<string>(live)));
            await Assert.ThrowsAsync<UserFriendlyException>(() => _service.RecoverControl(new EntityDto<string>("nope")));
            await Assert.ThrowsAsync<UserFriendlyException>(() => _service.GetRiesgosAsociadosAlControl("nope"));
            await Assert.ThrowsAsync<UserFriendlyException>(() => _service.GetRiesgosAsociadosAlControl("foreign"));
        }
    }
}
