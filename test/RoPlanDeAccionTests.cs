/*
 * Integration tests for the action-plan service and for RoProcessService's plan steps. Plans are
 * seeded straight into the context with tenant 1 and state "Nuevo", then driven through service
 * calls and read back from the database. The tests check where the treatment view gets its
 * documentation for each event type; how the read view is gathered from user, partner, document,
 * event, history and tutela rows; what steps 1 and 2 store in the state history; and how workflow
 * transitions move a plan and its linked control execution.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.UI;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Ro.RoModule.Operational;
using Peltafen.Compliance.RoApplication.Operational;
using Peltafen.Compliance.RoModule;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using static Peltafen.Compliance.Ro.RoModule.Operational.RoEventType;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    public class RoPlanDeAccionTests : RoTestBase
    {
        /// <summary>
        /// Resolved again on each access rather than held in a field.
        /// </summary>
        private IRoPlanDeAccionApplicationService _plans => Resolve<IRoPlanDeAccionApplicationService>();

        /// <summary>
        /// The optional setter runs before the insert, so the seeded fields are saved with the
        /// plan. The Id read by callers is the one present after the insert.
        /// </summary>
        private RoPlanDeAccion Plan(RoEventType type, Action<RoPlanDeAccion> set = null)
        {
            var plan = new RoPlanDeAccion { TenantId = 1, RoEventType = type, RoRiskEventState = "Nuevo" };
            set?.Invoke(plan);
            UsingDbContext(c => c.Add(plan));
            return plan;
        }

        [Fact]
        public async Task Treatment_reads_documentation_of_plans_source()
        {
            var risks = Resolve<IRoRiskManagementApplicationService>();
            // Finishing an evaluation with the STP3.FIN transition opens a plan for it. The plan's
            // id is then read from the evaluation, along with its documentation.
            var node = await risks.CreateOrUpdateRiskMapNode(new RoRiskMapEditInput { Name = "R" });
            var eval = await risks.CreateEvaluation(new RoCreateRiskEvaluationEditInput { RiskId = node.Id });
            await risks.RegisterRiskEvaluation(new RoRiskEvaluationEditInput { OperandId = eval.WorkItemId, WorkflowTransitionId = "RO.TRA.EMR.EVA.STP3.FIN" });
            var planId = UsingDbContext(c => { var e = c.RoRiskMapEvaluations.Find(eval.WorkItemId); e.DocumentacionMaterial = "e"; return e.PlanDeAccionId; });
            var ctl = Plan(GestionDeControl).Id;
            var tutela = Plan(Tutelas).Id;
            var queja = Plan(Quejas).Id;
            UsingDbContext(c =>
            {
                // Each event type gets its source row: control management reads a control
                // execution, Tutelas a tutela and Quejas a queja. The letters stored here let the
                // assertion tell the four sources apart.
                c.Add(new RoControlEjecucion { TenantId = 1, PlanDeAccionId = ctl, DocumentacionMaterial = "c" });
                c.Add(new RoTutela { PlanDeAccionId = tutela, DocumentacionMaterial = "t" });
                c.Add(new RoQueja { PlanDeAccionId = queja, DocumentacionMaterial = "q" });
            });
            async Task<string> Doc(string id) => (await _plans.GetPlanDeAccionForTreatment(id)).DocumentacionMaterial;
            Assert.Equal(new[] { "e", "c", "t", "q" }, new[] { await Doc(planId), await Doc(ctl), await Doc(tutela), await Doc(queja) });
            // An unknown plan id surfaces as InvalidOperationException, not as a user-friendly
            // error.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Doc("nope"));
        }

        [Fact]
        public async Task View_gathers_plans_related_data()
        {
            // The limit date is expected to be the tutela's reception date plus two days,
            // 2026-03-03. The creation date comes from the history entry with action Crear.
            DateTime received = new(2026, 3, 1), created = new(2026, 3, 2);
            Action<RoPlanDeAccion> links = p => { p.Nombre = "P"; p.DocumentFileId = "D"; p.RoEventId = "E"; p.CoordinatorId = 2; };
            // Both plans share name, document, event and coordinator. Only the first has a
            // partner, so the second must come back with no partner name.
            var plan = Plan(Tutelas, p => { links(p); p.PartnerId = "P1"; });
            var bare = Plan(Tutelas, links);
            UsingDbContext(c =>
            {
                c.Add(new User { Id = 2, TenantId = 1, Name = "Ana", Surname = "Ruiz" });
                c.Add(new Partner { Id = "P1", Name = "Acme", NitPartner = "9", Telephone = "5" });
                c.Add(new CoreDocumentFile { Id = "D", FileName = "f.pdf", Token = "t", TokenControl = "tc" });
                // The event's creator is user 1, who shows up as the declarant "admin admin". User
                // 2 is both the coordinator and the author of the Crear history entry.
                c.Add(new RoRiskEvent { Id = "E", TenantId = 1, Code = "EV-1", CreatorUserId = 1 });
                foreach (var p in new[] { plan, bare })
                {
                    c.Add(new RoPlanActivityHistory { RoPlanDeAccionId = p.Id, Accion = RoPlanActivityHistoryAction.Crear, Username = 2, FechaHora = created });
                    c.Add(new RoTutela { PlanDeAccionId = p.Id, FechaRecepcion = received });
                }
            });
            // Step 1 adds the one treatment detail with action "Tratar" that the view lists.
            await _plans.RegisterExecutionOfStep1(new RoPlanDeAccionStep1EditInput { Id = plan.Id });

            var view = await _plans.GetPlanDeAccionForView(plan.Id);
            Assert.Equal(("P", "f.pdf", "t", "tc", "EV-1", "admin admin", "Ana Ruiz", "Ana Ruiz"), (view.Nombre, view.DocumentFileName, view.DocumentToken, view.DocumentTokenControl, view.RoEventCode, view.DeclarantFullName, view.CoordinatorFullName, view.CreadorFullName));
            Assert.Equal(("P1", "Acme", "9", "5"), (view.Partner_CodEmpresa, view.Partner_Nombre, view.Partner_Nit, view.Partner_Telephone));
            Assert.Equal((created, received.AddDays(2)), (view.FechaCreacion, view.FechaCreacionLimite));
            Assert.Equal("Tratar", Assert.Single(view.RoHistoryDetalles).Accion);
            Assert.Null((await _plans.GetPlanDeAccionForView(bare.Id)).Partner_Nombre);
            // A plan with event type Ninguno cannot be viewed and fails with this message.
            Assert.Equal("Opción no evaluada", (await Assert.ThrowsAsync<UserFriendlyException>(() => _plans.GetPlanDeAccionForView(Plan(Ninguno, links).Id))).Message);
        }

        [Fact]
        public async Task Steps_store_fields_and_record_old_and_new_state()
        {
            var plan = Plan(Tutelas);
            DateTime end = new(2026, 6, 30);
            // Step 1 moves the state from Nuevo to Tratado and step 2 from Tratado to
            // PendienteDeConclusion. Each step records one detail row with the old and the new
            // state.
            await _plans.RegisterExecutionOfStep1(new RoPlanDeAccionStep1EditInput { Id = plan.Id, Causa = "cause", PlanMejoramientoNecesario = true });
            await _plans.RegisterExecutionOfStep2(new RoPlanDeAccionStep2EditInput { Id = plan.Id, AccionesCorrectivasPropuestas = "fix", PlannedEndDate = end });
            var (stored, details) = UsingDbContext(c => (c.RoPlanesDeAccion.Find(plan.Id), c.RoPlanTreatmentDetails.OrderBy(d => d.Id).ToList()));
            Assert.Equal(("cause", true, "fix", end, "PendienteDeConclusion"), (stored.Causa, stored.PlanMejoramientoNecesario, stored.AccionesCorrectivasPropuestas, stored.PlannedEndDate, stored.RoRiskEventState));
            Assert.Equal(new[] { "Tratar Nuevo Tratado", "Accionar Tratado PendienteDeConclusion" }, details.Select(d => $"{d.Accion} {d.EstadoAnterior} {d.EstadoNuevo}"));
        }

        [Fact]
        public async Task Process_steps_move_plan_and_linked_execution()
        {
            var p1 = Plan(Tutelas);
            var p2 = Plan(GestionDeControl);
            // The execution started an hour ago, so closing it must give it a positive Duration.
            UsingDbContext(c => c.Add(new RoControlEjecucion { Id = "X", TenantId = 1, PlanDeAccionId = p2.Id, StartDate = DateTime.Now.AddHours(-1) }));
            async Task<RoPlanDeAccion> Step(bool first, string id, string transition)
            {
                // RoProcessService is called directly, not through an application service, so each
                // step opens and completes its own unit of work. The plan is then read in a fresh
                // context to see the saved values.
                using var uow = Resolve<IUnitOfWorkManager>().Begin();
                var ps = Resolve<RoProcessService>();
                await (first ? ps.ProcessPlanDeAccionStepAsync(1, 1, new RoPlanDeAccionStep1EditInput { OperandId = id, EstadoOperandoId = "S", WorkflowTransitionId = transition })
                    : ps.ProcessPlanDeAccionStepAsync(1, 1, new RoPlanDeAccionStep2EditInput { OperandId = id, WorkflowTransitionId = transition, Explanation = "x" }));
                await uow.CompleteAsync();
                return UsingDbContext(c => c.RoPlanesDeAccion.Find(id));
            }
            // The reject transition keeps the plan Opened, stamps FechaRechazo and stores the
            // given operand state "S".
            var plan = await Step(true, p1.Id, Constants.RO_WORK_PLAN_STEP_FORM_TO_REJECTED);
            Assert.Equal(("S", "Opened", true), (plan.EstadoOperandoId, plan.Status, plan.FechaRechazo != null));
            Assert.Equal("Completed", (await Step(true, p1.Id, Constants.RO_WORK_PLAN_STEP_FORM_TO_COMPLETED)).Status);
            // The effective transition on a control-management plan marks the plan EfectiveControl
            // and saves the explanation as clob text. It also closes the linked execution with its
            // own operand state, closing time and duration.
            plan = await Step(false, p2.Id, Constants.RO_WORK_TEST_EXEC_FORM_TO_EFFECTIVE);
            Assert.Equal(("EfectiveControl", true), (plan.Status, plan.EfectividadOperacionalDelControl != null));
            Assert.Equal("x", UsingDbContext(c => c.RoClobData.Find(plan.RoClobDataId).Content));
            var ejec = UsingDbContext(c => c.RoControlEjecuciones.Find("X"));
            Assert.Equal(("RO.TRA.OPD.EXE.STP3.ACTE", true, true), (ejec.EstadoOperandoId, ejec.CierreLogFecha != null, ejec.Duration > TimeSpan.Zero));
            // The not-effective transition reopens both the plan and the linked execution, again
            // stamping a rejection date.
            plan = await Step(false, p2.Id, Constants.RO_WORK_TEST_EXEC_FORM_TO_NO_EFFECTIVE);
            Assert.Equal(("Opened", true, "Opened"), (plan.Status, plan.FechaRechazo != null, UsingDbContext(c => c.RoControlEjecuciones.Find("X")).Status));
        }
    }
}
