/*
 * Tests the control-execution operations of the RO controls application service against the test
 * database. Most tests first create one control through the service (code C-1, frequency Monthly,
 * organization unit 1) and read its id back, then create, save, register or look up executions and
 * check both the returned DTOs and the stored rows. The history tests instead insert execution
 * rows straight into the context with Execution, to build predecessor chains and workflow links
 * without going through the service. Per-test state such as the session user or a replacement
 * notification store is set through AbpSession and LocalIocManager before the service call that
 * needs it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Events.Bus;
using Abp.Events.Bus.Entities;
using Abp.Notifications;
using Abp.Organizations;
using Castle.MicroKernel.Registration;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.RoModule;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;
using Peltafen.Compliance.Workflows;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    public class RoControlEjecucionTests : RoTestBase
    {
        /// <summary>
        /// Resolved from the container on every read, so the tests never hold on to one service
        /// instance.
        /// </summary>
        private IRoControlesApplicationService Service => Resolve<IRoControlesApplicationService>();

        private async Task<string> Control()
        {
            await Service.CreateOrUpdateControl(new RoControlEditInput { Code = "C-1", Nombre = "Backups", Frecuencia = "Monthly", Organizaciones = new[] { 1 } });
            // Single throws unless exactly one control is stored, so Control can be called only
            // once per test.
            return UsingDbContext(c => c.RoControls.Single().Id);
        }

        /// <summary>
        /// Only the work item id of the new execution is kept; Create returns the whole result when
        /// the Created flag, Url or Message are checked.
        /// </summary>
        private async Task<string> Ejec(string controlId) => (await Create(controlId)).WorkItemId;

        private Task<RoWorkItemCreationResult> Create(string controlId) =>
            Service.CreateEjecucion(new RoCreateControlEjecucionEditInput { ControlId = controlId, FechaProgramada = new DateTime(2025, 3, 1) });

        private const string Step2 = Constants.RO_CTRL_EJEC_STEP2;

        /// <summary>
        /// Maps the execution id, target state and evaluation text onto the edit input used by both
        /// SaveControlEjecucion and RegisterControlEjecucion.
        /// </summary>
        private static RoControlEjecucionEditInput EditInput(string id, string state, string text) => new RoControlEjecucionEditInput { OperandId = id, EstadoOperandoId = state, Evaluation = text };

        /// <summary>
        /// Reads the stored row directly rather than through the service; Single throws unless
        /// exactly one execution has that id.
        /// </summary>
        private RoControlEjecucion Read(string id) => UsingDbContext(c => c.RoControlEjecuciones.Single(e => e.Id == id));

        /// <summary>
        /// Follows the execution's RoClobDataId to its RoClobData row and returns its Content,
        /// which is where the evaluation text is expected to end up.
        /// </summary>
        private string Clob(string id) => UsingDbContext(c => c.RoClobData.Single(d => d.Id == c.RoControlEjecuciones.Single(e => e.Id == id).RoClobDataId).Content);

        [Fact]
        public async Task Dialog_data_names_the_control_and_its_first_unit()
        {
            var id = await Control();
            var d = await Service.GetCreateEjecucionDialogData(id);
            // AreaResponsable is expected to be "Default", the name of organization unit 1 that
            // the control was created with.
            Assert.Equal((id, "C-1", "Backups", "Default"), (d.ControlId, d.CodigoControl, d.NombreControl, d.AreaResponsable));
        }

        /// <summary>
        /// Keeps only the latest notification passed to InsertNotificationAsync; every other
        /// INotificationStore member comes from NullNotificationStore.
        /// </summary>
        private class Store : NullNotificationStore, INotificationStore
        {
            public NotificationInfo N;
            /// <summary>
            /// The assignment sits inside Task.FromResult, so the notification is stored and an
            /// already-completed task is returned.
            /// </summary>
            Task INotificationStore.InsertNotificationAsync(NotificationInfo n) => Task.FromResult(N = n);
        }

        [Fact]
        public async Task Create_stores_execution_activity_event_and_notification()
        {
            var id = await Control();
            var store = new Store();
            // Registered with IsDefault before Create is called, so the notification sent while
            // creating the execution lands in store.
            LocalIocManager.IocContainer.Register(Component.For<INotificationStore>().Instance(store).IsDefault());
            string evented = null;
            // The handler records the id of the created execution, which must match the returned
            // work item id.
            Resolve<IEventBus>().Register<EntityCreatedEventData<RoControlEjecucion>>(e => evented = e.Entity.Id);

            var r = await Create(id);

            var e = Read(r.WorkItemId);
            Assert.True(r.Created);
            Assert.Equal(r.WorkItemId, evented);
            Assert.Equal(EntityRoutesHelper.Get(nameof(RoControlEjecucion), e.Id, e.Nombre), r.Url);
            Assert.Equal(r.Url, r.Message);
            // The new execution starts in step 1, keeps the scheduled date given in Create, takes
            // the control's Monthly frequency as Periodo and does not require evidence.
            Assert.Equal((Constants.RO_CTRL_EJEC_STEP1, new DateTime(2025, 3, 1), "Monthly", id, false), (e.EstadoOperandoId, e.FechaProgramada, e.Periodo, e.ControlId, e.RequiereEvidencias));
            Assert.StartsWith($"Execution of Control {id} for ", e.Nombre);
            Assert.NotEqual(default, e.StartDate);
            // Include loads the participants; Single asserts that exactly one activity has the
            // execution as its parent.
            var a = UsingDbContext(c => c.Actividades.Include(x => x.Participants).Single(x => x.ParentId == e.Id));
            // NotificationInfo.UserIds holds user identifiers as text; "1@1" is user 1 of tenant
            // 1, the session user.
            Assert.Equal(("DataTableInvalidated", "1@1"), (store.N.NotificationName, store.N.UserIds));
            Assert.Contains($"Control execution {r.Url} available", store.N.Data);
            Assert.Equal(("Owner", 1L), (a.Participants.Single().Role, a.Participants.Single().UserId.Value));
        }

        [Fact]
        public async Task Create_refuses_a_user_in_no_unit_and_stores_nothing()
        {
            var id = await Control();
            // User 2 belongs to tenant 1 but to no organization unit, and becomes the caller on
            // the next line.
            UsingDbContext(c => c.Users.Add(new User { Id = 2, TenantId = 1, UserName = "u2" }));
            AbpSession.UserId = 2;

            var ex = await Assert.ThrowsAsync<ApplicationException>(() => Ejec(id));

            Assert.Equal("The user has no access.", ex.Message);
            // No activity row may remain, so the refusal has to come before anything is written.
            Assert.Equal(0, UsingDbContext(c => c.Actividades.Count()));
        }

        [Fact]
        public async Task Save_moves_state_and_register_closes_keeping_first_close_date()
        {
            var id = await Ejec(await Control());

            await Service.SaveControlEjecucion(EditInput(id, Step2, "draft"));
            var d = await Service.GetControlEjecucionForTreatment(id);
            // Saving changes the state and the evaluation, but Status stays null; only registering
            // sets it.
            Assert.Equal((id, Step2, null, "draft"), (d.Id, d.EstadoOperandoId, Read(id).Status, d.Evaluation));

            await Service.RegisterControlEjecucion(EditInput(id, "RO.CON.OPD.EXE.STP4.APR", "final"));
            var first = Read(id);
            // A second register with the same approval state: Status and close date must survive
            // it, while the evaluation text is replaced.
            await Service.RegisterControlEjecucion(EditInput(id, "RO.CON.OPD.EXE.STP4.APR", "again"));
            var e = Read(id);
            Assert.Equal(("Completed", "again"), (e.Status, Clob(id)));
            Assert.Equal(first.CierreEjecFecha, e.CierreEjecFecha);
            Assert.Equal(e.CierreEjecFecha, e.FechaEjecucion);
            // Duration must be positive and must not shrink when the execution is registered
            // again.
            Assert.True(e.Duration > TimeSpan.Zero && e.Duration >= first.Duration);
            // Split yields one more piece than there are matches, so a close message written once
            // per register gives three pieces and a count of 2.
            Assert.Equal(2, e.Description.Split("User admin admin closed control execution " + id).Length - 1);
        }

        [Fact]
        public async Task Active_execution_is_one_in_an_active_state()
        {
            var cid = await Control();
            // Before any execution exists, no active one is reported.
            Assert.Null(await Service.GetActiveControlEjecucion(cid));
            var id = await Ejec(cid);
            Assert.Equal(id, await Service.GetActiveControlEjecucion(cid));
            // Registering into the final state ends the active period, so the control again has no
            // active execution.
            await Service.RegisterControlEjecucion(EditInput(id, "RO.CON.OPD.EXE.FIN", "x"));
            Assert.Null(await Service.GetActiveControlEjecucion(cid));
            // An unknown control id throws instead of giving null.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Service.GetActiveControlEjecucion("none"));
        }

        /// <summary>
        /// Reads a Name property by reflection from the single selected unit, whatever its runtime
        /// type; Single throws unless exactly one unit is selected.
        /// </summary>
        private static object Name(RoControlEjecucionHistDto h) => h.SelectedOUs.Select(o => o.GetType().GetProperty("Name").GetValue(o)).Single();

        private static RoControlEjecucion Execution(string id, string prev = null, string wf = null, int day = 1, bool rec = false, string status = null, bool reg = true)
        {
            // reg picks the RoEjecucionRegistrada subtype; the history-for-control test expects
            // only these rows in its list.
            var e = reg ? new RoEjecucionRegistrada() : new RoControlEjecucion();
            (e.Id, e.TenantId, e.PreviousControlEjecucionId, e.WorkflowId, e.CreationTime, e.CanRecover, e.Status) = (id, 1, prev, wf, new DateTime(2025, 1, day), rec, status);
            return e;
        }

        [Fact]
        public async Task History_from_execution_lists_predecessors_nearest_first()
        {
            // Builds the chain c to b to a, where a names a predecessor that is not stored.
            UsingDbContext(c => c.RoControlEjecuciones.AddRange(Execution("a", "gone"), Execution("b", "a"), Execution("c", "b")));

            var h = await Service.GetEjecucionHistoryFromEjecucion("c");

            // The start row itself is left out, and the walk ends at a because its predecessor
            // "gone" does not exist.
            Assert.Equal(new[] { "b", "a" }, h.Select(x => x.Id));
            // Asking for a missing id directly throws a UserFriendlyException rather than
            // returning an empty list.
            await Assert.ThrowsAsync<Abp.UI.UserFriendlyException>(() => Service.GetEjecucionHistoryFromEjecucion("gone"));
        }

        [Fact]
        public async Task History_for_control_lists_registered_executions_of_the_active_workflow()
        {
            var cid = await Control();
            var none = await Service.GetEjecucionHistoryForControl(cid);
            // With no active execution there is no history, yet the selected unit is still the
            // control's own unit.
            Assert.Null(none.History);
            Assert.Equal("Default", Name(none));

            UsingDbContext(c =>
            {
                c.OrganizationUnits.Add(new OrganizationUnit { Id = 2, TenantId = 1, Code = "00002", DisplayName = "Area" });
                // w1 and w2 share InstanceId "I", while w3 has "J".
                c.WorkflowInstances.AddRange(new WorkflowInstance { Id = "w1", InstanceId = "I" }, new WorkflowInstance { Id = "w2", InstanceId = "I" }, new WorkflowInstance { Id = "w3", InstanceId = "J" });
                // "act" is the active, unregistered execution on w2; r1 to r4 are registered on w1
                // or w2; "other" is registered on w3.
                c.RoControlEjecuciones.AddRange(Execution("act", wf: "w2", day: 9, reg: false), Execution("r1", wf: "w1", day: 1, rec: true), Execution("r2", wf: "w1", day: 2, rec: true),
                    Execution("r3", wf: "w2", day: 3, rec: true, status: RoConsts.WORKFLOW_STATUS_PAUSADO), Execution("r4", wf: "w2", day: 4), Execution("other", wf: "w3", day: 5, rec: true));
                // The active execution's instance row points at unit 2, which replaces the
                // control's default unit in SelectedOUs.
                c.RoControlInst.Add(new RoControlInst { RoControlEjecucionId = "act", OrganizationUnitId = 2 });
                c.RoControls.Single().EjecucionActivaId = "act";
            });

            var h = await Service.GetEjecucionHistoryForControl(cid);

            // Newest first by creation day; r1 and r2 appear although they run on w1 because w1
            // shares InstanceId "I" with w2, "other" is left out for its "J" instance, and "act"
            // because it is not registered.
            Assert.Equal(new[] { "r4", "r3", "r2", "r1" }, h.History.Select(x => x.Id));
            // Only r2 shows the recover button: r4 cannot recover, r3 can but is paused, and r1
            // can but is older than r2.
            Assert.Equal(new[] { false, false, true, false }, h.History.Select(x => x.RecoverDisplayButton));
            // The name now comes from the active execution's unit 2.
            Assert.Equal("Area", Name(h));
        }
    }
}
