/*
 * Integration tests for risk evaluations, through the risk-management service and directly through
 * RoProcessService. Helpers create assessable nodes through the service, seed evaluations straight
 * into the context, and load an evaluation together with its clob text. The tests cover the
 * create-evaluation dialog data, creation with its entity event and activity, saving and
 * registering an evaluation, and finishing one, which opens an action plan and warns process
 * managers. They also cover active, worst-child, treatment and history queries, the eight
 * evolution series, and the responsible-unit and workflow values read from a node's nearest
 * ancestor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Domain.Uow;
using Abp.Events.Bus;
using Abp.Events.Bus.Entities;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Ro.RoModule.Operational;
using Peltafen.Compliance.RoModule;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.Workflows;
using Xunit;
using static Peltafen.Compliance.Commons.Descriptive;
using static System.DateTime;

namespace Peltafen.Compliance.Tests
{
    public class RoRiskEvaluationTests : RoTestBase
    {
        /// <summary>
        /// The workflow transition that finishes an evaluation. The tests show it opens an action
        /// plan.
        /// </summary>
        private const string FinishTransition = "RO.TRA.EMR.EVA.STP3.FIN";
        private readonly IRoRiskManagementApplicationService _service;

        public RoRiskEvaluationTests()
        {
            _service = Resolve<IRoRiskManagementApplicationService>();
        }

        /// <summary>
        /// Every node is assessable and gets the identifier name + "-id". Only the new node's id is
        /// returned.
        /// </summary>
        private async Task<string> Node(string n, string p = null, string per = null, long? ou = null, string wf = null) =>
            (await _service.CreateOrUpdateRiskMapNode(new RoRiskMapEditInput { Name = n, Identifier = n + "-id", ParentId = p, IsAssessable = true, Periodicity = per, UnidadOrganizativaResponsableId = ou, WorkflowDefinitionId = wf })).Id;

        /// <summary>
        /// Moment and CreationTime both take the given time, so ordering by either follows the
        /// seeded dates.
        /// </summary>
        private string Eval(string n, DateTime t, Action<RoRiskMapEvaluation> set)
        {
            var e = new RoRiskMapEvaluation { TenantId = 1, NodeId = n, Moment = t, CreationTime = t };
            set(e);
            UsingDbContext(c => c.RoRiskMapEvaluations.Add(e));
            return e.Id;
        }

        /// <summary>
        /// A single COMPLETED audit entry dated d days from now. A positive d puts the completion
        /// in the future.
        /// </summary>
        private static List<RoRiskMapEvaluationAuditLog> Completed(int d) => new List<RoRiskMapEvaluationAuditLog> { new RoRiskMapEvaluationAuditLog { Action = RoModuleStatus.COMPLETED, Moment = Now.AddDays(d) } };

        /// <summary>
        /// The clob text is null when the evaluation has no clob row.
        /// </summary>
        private (RoRiskMapEvaluation, string) Load(string id) => UsingDbContext(c =>
        {
            var e = c.RoRiskMapEvaluations.Find(id);
            return (e, c.RoClobData.Find(e.RoClobDataId)?.Content);
        });

        private async Task<string> NewEval(string n) => (await _service.CreateEvaluation(new RoCreateRiskEvaluationEditInput { RiskId = n })).WorkItemId;

        [Fact]
        public async Task Dialog_data_of_assessable_node()
        {
            // A tenant 1 workflow definition of kind "risk" that the dialog is expected to offer.
            UsingDbContext(c => c.WorkflowDefinitions.Add(new WorkflowDefinition { Id = "wf", TenantId = 1, Kind = "risk" }));
            var id = await Node("R");

            var d = await _service.GetCreateEvaluationDialogData(id);

            Assert.Equal(("Evaluación 'R'", "R", "R-id", id), (d.Name, d.RiskName, d.Identifier, d.RiskMapId));
            // The node has no responsible unit of its own, yet unit 1 is expected. The year is the
            // current one, and both probability and magnitude default to "Improbable" and "B".
            Assert.Equal((1L, "wf", (int)RiskMapState.Evaluation, Now.Year), (d.ResponsibleUnit.Id, d.WorkflowId, d.NodeState, d.Year));
            Assert.Equal(("Improbable", "B", "Improbable", "B"), (d.InherentProbability, d.InherentMagnitude, d.ConsolidatedProbability, d.ConsolidatedMagnitude));
        }

        [Fact]
        public async Task Create_stores_evaluation_activity_event()
        {
            var id = await Node("R");
            var ids = new List<string>();
            // The handler records the ids of created evaluations, so the check below proves
            // exactly one creation event was raised.
            Resolve<IEventBus>().Register<EntityCreatedEventData<RoRiskMapEvaluation>>(e => ids.Add(e.Entity.Id));

            var r = await _service.CreateEvaluation(new RoCreateRiskEvaluationEditInput { RiskId = id });

            var (e, _) = Load(r.WorkItemId);
            Assert.Equal(("Created", Constants.RO_RISK_EVAL_STEP1, id, true), (e.Status, e.EstadoOperandoId, e.NodeId, r.Created));
            Assert.Equal(r.WorkItemId, ids.Single());
            Assert.Contains(r.WorkItemId, r.Url);
            Assert.Contains(r.WorkItemId, r.Message);
            Assert.Equal(1, UsingDbContext(c => c.Actividades.Count(a => a.ParentId == r.WorkItemId)));
        }

        [Fact]
        public async Task Save_keeps_text_register_closes_once()
        {
            var ev = await NewEval(await Node("R"));

            // Saving stores the text but leaves the evaluation in step 1 and unclosed.
            await _service.SaveRiskEvaluation(new RoRiskEvaluationEditInput { OperandId = ev, Evaluation = "draft" });
            var (e, text) = Load(ev);
            Assert.Equal((Constants.RO_RISK_EVAL_STEP1, null, "draft"), (e.EstadoOperandoId, e.EvaluationClosed, text));

            // The first register stamps the close time. The second one replaces the text but must
            // keep that first time in both EvaluationClosed and FechaEvaluacion.
            await _service.RegisterRiskEvaluation(new RoRiskEvaluationEditInput { OperandId = ev, Evaluation = "done" });
            var closed = Load(ev).Item1.EvaluationClosed;
            await _service.RegisterRiskEvaluation(new RoRiskEvaluationEditInput { OperandId = ev, Evaluation = "final" });

            (e, text) = Load(ev);
            Assert.Equal(("RO.CON.EMR.EVA.STP4.APR", "final", closed, closed, true), (e.EstadoOperandoId, text, e.EvaluationClosed, e.FechaEvaluacion, closed > Now.AddMinutes(-1)));
            // Split yields 3 parts, meaning the closing note appears twice, once per register. No
            // plan is opened without the finish transition.
            Assert.Equal(3, e.Description.Split("admin closed evaluation").Length);
            Assert.Null(e.PlanDeAccionId);
        }

        [Fact]
        public async Task Finish_opens_plan_and_warns_manager()
        {
            var node = await Node("R");
            var w = new List<RoRiskNoActionWarning>();
            // Each finish raises one warning. The first comes before any manager exists, so its
            // UserIds is null.
            Resolve<IEventBus>().Register<RoRiskNoActionWarning>(w.Add);
            await _service.RegisterRiskEvaluation(new RoRiskEvaluationEditInput { OperandId = await NewEval(node), WorkflowTransitionId = FinishTransition });
            UsingDbContext(c =>
            {
                // User 2 is made a TenantLevelProcessManager in unit 1, the unit that
                // responsible-unit lookups resolve to in these tests. The second warning must name
                // that user.
                c.Users.Add(new User { Id = 2, TenantId = 1, Name = "m" });
                c.UserOrganizationUnits.Add(new UserOrganizationUnit { TenantId = 1, UserId = 2, OrganizationUnitId = 1 });
                c.Roles.Add(new Role { Id = 5, TenantId = 1, Name = "TenantLevelProcessManager" });
                c.UserRoles.Add(new UserRole { TenantId = 1, UserId = 2, RoleId = 5 });
            });
            var ev = await NewEval(node);

            await _service.RegisterRiskEvaluation(new RoRiskEvaluationEditInput { OperandId = ev, WorkflowTransitionId = FinishTransition });

            var plan = UsingDbContext(c => c.RoPlanesDeAccion.Single(p => p.RiskMapEvalId == ev));
            var (e, _) = Load(ev);
            Assert.Equal((FinishTransition, plan.Id), (e.EstadoOperandoId, e.PlanDeAccionId));
            // The plan opened by finishing is tied to the node and the evaluation, is of type
            // RoPotenciales and starts in plan step 1.
            Assert.Equal((node, RoEventType.RoPotenciales, Constants.RO_PLAN_ACTION_STEP1), (plan.RiskId, plan.RoEventType, plan.EstadoOperandoId));
            Assert.Null(w[0].UserIds);
            Assert.Equal(2, w[1].UserIds.Single().UserId);
        }

        [Fact]
        public async Task Evaluation_queries_of_risk()
        {
            // Tree G -> P -> R, with the periodicity set on P, plus an unrelated node O.
            var p = await Node("P", await Node("G"), "Mensual");
            var r = await Node("R", p);
            var o = await Node("O");
            // The old evaluation is flagged active but completed yesterday. The current one has a
            // completion dated tomorrow, and the one on O is active with no audit entries.
            var old = Eval(r, Now.AddYears(-1), e => { e.Active = true; e.RiskMapEvaluationAuditLogs = Completed(-1); });
            var cur = Eval(r, Now, e => e.RiskMapEvaluationAuditLogs = Completed(1));
            var act = Eval(o, Now, e => e.Active = true);

            // R has no active evaluation despite the flag on "old", while O returns its own.
            Assert.Equal((null, act), (await _service.GetActiveRiskEvaluation(r), await _service.GetActiveRiskEvaluation(o)));
            Assert.Equal((old, null), (await _service.FindWorstChildEvaluationIdOfRiskNode(r), await _service.FindWorstChildEvaluationIdOfRiskNode(p)));
            var t = await _service.GetEvaluationForTreatment(await NewEval(r));
            // The treatment data names the grandparent as Mitigat and the parent as Category,
            // takes the periodicity from P, and has no residual values yet.
            Assert.Equal(("G", "P", "R", "Mensual", null, null), (t.Mitigat, t.Category, t.Risk, t.Periodicity, t.MagnitudeResidual, t.ProbabilityResidual));
            // The history from "cur" lists only the older evaluation. From "act" it lists that
            // evaluation itself.
            Assert.Equal(old, (await _service.GetEvaluationHistoryFromEvaluation(new EntityDto<string>(cur))).Single().Id);
            Assert.Equal(act, (await _service.GetEvaluationHistoryFromEvaluation(new EntityDto<string>(act))).Single().Id);
        }

        [Fact]
        public async Task Evolution_gives_eight_series_oldest_first()
        {
            var r = await Node("R");
            // Today's row is seeded first and yesterday's second, so "oldest first" is tested
            // against insertion order.
            Eval(r, Now, e => { e.InherentMagnitude = "B"; e.ConsolidatedMagnitude = "X"; e.InherentProbability = "Improbable"; e.ConsolidatedProbability = "Raro"; });
            Eval(r, Now.AddDays(-1), e => { e.InherentMagnitude = "M"; e.ConsolidatedMagnitude = "A"; e.InherentProbability = "Cierto"; e.ConsolidatedProbability = "Posible"; });

            var s = await _service.GetRiskMapNodeEvolution(new EntityDto<string>(r));

            Assert.Equal(new[] { RISK_MAG_LABEL, RESIDUAL_RISK_MAG_LABEL, RISK_PROB_LABEL, RESIDUAL_RISK_PROB_LABEL, RISK_MAG_LEVEL_LABEL, RESIDUAL_RISK_MAG_LEVEL_LABEL, RISK_PROB_LEVEL_LABEL, RESIDUAL_RISK_PROB_LEVEL_LABEL }, s.Select(x => x.SeriesName));
            Assert.Equal("M B A X Cierto Improbable Posible Raro", string.Join(" ", s.Take(4).SelectMany(x => x.Data.Select(d => d.Value))));
            // Each level series holds yesterday then today: magnitudes M,B give 3,1 and A,X give
            // 2,1; probabilities Cierto,Improbable give 5,1 and Posible,Raro give 2,1.
            Assert.Equal(new decimal?[] { 3, 1, 2, 1, 5, 1, 2, 1 }, s.Skip(4).SelectMany(x => x.Data.Select(d => d.Level)));
        }

        [Fact]
        public async Task Process_service_reads_nearest_ancestor()
        {
            // G holds unit 1 and workflow "wf". R, two levels below, sets unit 7 and workflow
            // "own" of its own.
            var root = await Node("G", ou: 1, wf: "wf");
            var r = await Node("R", await Node("P", root), ou: 7, wf: "own");
            // R's evaluation sits in step 2 and is expected back as active. The root's evaluation
            // has finished, so the root has none.
            var act = Eval(r, Now, e => e.EstadoOperandoId = Constants.RO_RISK_EVAL_STEP2);
            Eval(root, Now, e => e.EstadoOperandoId = FinishTransition);
            var n = UsingDbContext(c => c.RoRiskMaps.ToDictionary(x => x.Id));
            var processService = Resolve<RoProcessService>();

            using var uow = Resolve<IUnitOfWorkManager>().Begin();
            Assert.Equal((act, null), (await processService.GetActiveRiskEvaluationForRiskAsync(1, r), await processService.GetActiveRiskEvaluationForRiskAsync(1, root)));
            // R resolves to the root's values rather than its own, while the root, with no
            // ancestor, gives null for the unit and an empty workflow id.
            Assert.Equal((1L, null), (await processService.GetNodeResponsibleOUIdAsync(n[r]), await processService.GetNodeResponsibleOUIdAsync(n[root])));
            Assert.Equal(("wf", ""), (await processService.GetNodeWorkflowDefinitionIdAsync(n[r]), await processService.GetNodeWorkflowDefinitionIdAsync(n[root])));
            await uow.CompleteAsync();
        }
    }
}
