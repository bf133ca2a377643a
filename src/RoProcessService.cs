/*
 * Drives the workflow of control executions, action plans and risk map evaluations in the RO
 * module. Every write method resolves the tenant-side database context, requires the caller to
 * belong to at least one organization unit, loads its target by tenant and id, changes its state
 * fields and persists them with SaveChangesAsync. Creation methods also record a first activity
 * work item, raise an entity-created event and return a result carrying a route link. Register
 * methods close the item, append a closing line to its description and stamp close dates and
 * durations. Finishing a risk evaluation spawns an action plan and raises a warning, and the
 * second action plan step also updates the linked control execution.
 */
using Abp.Events.Bus.Entities;
using Abp.Domain.Services;
using Abp.EntityFrameworkCore;
using Abp.MultiTenancy;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.OrganizationUnitEx;
using Peltafen.Compliance.Ro.RoModule.Operational;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;
using Abp.Events.Bus;
using Peltafen.Compliance.Authorization;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// Service responsible for encapsulating the complexities of the RO (Risk Operational) Module.
    /// Handles transitions between Parameterization, Planning (Risk Map), and Execution (PlanDeAccion, ControlEjecucion).
    /// </summary>
    public partial class RoProcessService : DomainService
    {
        /// <summary>
        /// Creates a scheduled execution for a control, copying the control's frequency and default
        /// evidence requirement, and starts it in the first execution step with StartDate set to
        /// now. Two saves are made: the first stores the execution and any unit assignment, the
        /// second stores the activity entry that points at it through ParentId. SingleAsync throws
        /// if the control does not exist for this tenant.
        /// </summary>
        public async Task<RoWorkItemCreationResult> CreateControlEjecucionAsync(int tenantId, long userId, RoCreateControlEjecucionEditInput input)
        {
            var cntx = await GetDbContextAsync();
            var user = await GetUserWithAccessAsync(cntx, userId, tenantId);
            // The same text serves as Nombre, Programme and link label, e.g. control "C1" gives
            // "Execution of Control C1 for " followed by the scheduled date.
            var name = string.Format("Execution of Control {0} for {1}", input.ControlId, input.FechaProgramada);
            var control = await cntx.RoControls.SingleAsync(x => x.TenantId == tenantId && x.Id == input.ControlId);
            var ejec = new RoControlEjecucion
            {
                TenantId = tenantId,
                Nombre = name,
                Programme = name,
                FechaProgramada = input.FechaProgramada,
                Periodo = control.Frecuencia,
                UserId = user.Id,
                ControlId = input.ControlId,
                EstadoOperandoId = Constants.RO_CTRL_EJEC_STEP1,
                StartDate = Clock.Now,
                RequiereEvidencias = control.RequiereEvidenciasDefecto
            };

            await cntx.RoControlEjecuciones.AddAsync(ejec);

            // Warn from appropriate accesses associated with the organizational unit being created
            var notifyClient = await SetClosestAssignment(tenantId, control.UnidadOrganizativaId, ejec.UserId);

            // Persist and report
            await cntx.SaveChangesAsync();

            // The link is built after SaveChangesAsync, so it carries the id of the stored
            // execution; the same route is computed again for Url in the result.
            var link = EntityRoutesHelper.Get(nameof(RoControlEjecucion), ejec.Id, name);
            // The created event is raised after the first save, so handlers receive a row that
            // already exists.
            await EventBus.TriggerAsync(new EntityCreatedEventData<RoControlEjecucion>(ejec));

            // Save User's first Activity Log       
            var systemLogs = new string[] { string.Format("Execution control {0} on {1} available", ejec.ControlId, ejec.FechaProgramada) };
            // The activity entry is only added to the context here; the next SaveChangesAsync is
            // what persists it.
            await AddUserActivityAsync(cntx, ejec, user, systemLogs);           
            await cntx.SaveChangesAsync();

            // Warn             
            await PublishUserNotification(tenantId, notifyClient, string.Format("Control execution {0} available at {1}.", link, control.UnidadOrganizativaId));

            // Message holds the bare link while AditionalData wraps it in a sentence; Created is
            // true on this, the only return path.
            return new RoWorkItemCreationResult()
            {
                WorkItemId = ejec.Id,
                AlertType = RoAlertTypes.Info.ToString(),
                AditionalData = string.Format("Control execution {0} created.", link),
                Message = link,
                Url = EntityRoutesHelper.Get(nameof(RoControlEjecucion), ejec.Id, name),
                SystemLogs = systemLogs,
                Created = true
            };
        }

        /// <summary>
        /// Returns the id of the first execution of the control whose state is in the active set,
        /// or null when none is; no ordering is applied, so among several active ones the database
        /// decides. An unknown control id throws from SingleAsync rather than returning null.
        /// </summary>
        public async Task<string> GetActiveControlEjecucionIdForControlAsync(int tenantId, string controlId)
        {
            var cntx = await GetDbContextAsync();
            var control = await cntx.RoControls.SingleAsync(x => x.TenantId == tenantId && x.Id == controlId);
            // Mixes named constants with literal state ids; a new active state must be added here,
            // or its executions are not found as active.
            var activeStates = new[] { Constants.RO_CTRL_EJEC_NUEVO, Constants.RO_CTRL_EJEC_STEP1, Constants.RO_CTRL_EJEC_STEP2, Constants.RO_STATUS_TO_BE_APPROVED, Constants.RO_STATUS_REJECTED, "RO.CON.OPD.EXE.STP3.DU", "RO.CON.OPD.EXE.STP3.EF", "RO.CON.OPD.EXE.STP4.APR", "RO.CON.OPD.EXE.STP4.DU" };
            var query = cntx.RoControlEjecuciones.AsNoTracking().Where(x => x.TenantId == tenantId && x.ControlId == controlId && activeStates.Contains(x.EstadoOperandoId));
            return await query.Select(x => x.Id).FirstOrDefaultAsync();
        }
        /// <summary>
        /// Closes an execution: marks it Completed, takes the state id from the input, appends a
        /// closing sentence to Description, stores the evaluation text and notifies. Calling it
        /// again keeps the first close date but recomputes Duration from the current time and
        /// appends another closing line.
        /// </summary>
        public async Task RegisterControlEjecucionAsync(int tenantId, long userId, RoControlEjecucionEditInput input)
        {
            var cntx = await GetDbContextAsync();
            var user = await GetUserWithAccessAsync(cntx, userId, tenantId);
            var ejec = await cntx.RoControlEjecuciones.SingleAsync(x => x.TenantId == tenantId && x.Id == input.OperandId);
            
            // Workflow evaluation
            var control = await cntx.RoControls.SingleAsync(x => x.TenantId == tenantId && x.Id == ejec.ControlId);
            ejec.Status = RoOperandStates.Completed.ToString();
            ejec.EstadoOperandoId = input.EstadoOperandoId;

            var now = Clock.Now;
            // Produces the date and time to the second followed by the UTC offset in parentheses,
            // e.g. ending in "(+02:00).".
            var time = string.Format("{0} ({1}).", now.ToString("yyyy-MM-dd HH:mm:ss"), Clock.Now.ToString("zzz"));
            var description = string.Format("User {0} closed control execution {1} on {2}.", user.FullName, ejec.Id, time);
            // Two new lines separate the closing sentence from earlier description text, so
            // repeated closings accumulate.
            ejec.Description += $"{Environment.NewLine}{Environment.NewLine}{description}";

            // The close date is set only once; FechaEjecucion then mirrors it.
            if (ejec.CierreEjecFecha == null)
                ejec.CierreEjecFecha = now;

            ejec.FechaEjecucion = ejec.CierreEjecFecha;
            // Duration spans from StartDate, set at creation, to this call.
            ejec.Duration = now - ejec.StartDate;

            await SaveClob<RoControlEjecucion>(cntx, ejec.TenantId, ejec.Id, input.Evaluation);

            // Fetched before saving; its result decides whether PublishUserNotification targets a
            // follower group or broadcasts.
            var notifyClient = await GetNotificationClientAsync(ejec.TenantId, ejec.UnidadOrganizativaId, ejec.Id);

            await cntx.SaveChangesAsync();

            var notification = $"Control execution {ejec.UnidadOrganizativaId}/{control.Code}/{ejec.FechaProgramada} saved.";
            await PublishUserNotification(tenantId, notifyClient, notification);
        }

        /// <summary>
        /// Intermediate save of an execution: stores the state id and evaluation text without
        /// closing it, so Status, dates and Duration stay as they were.
        /// </summary>
        public async Task SaveControlEjecucionAsync(int tenantId, long userId, RoControlEjecucionEditInput input)
        {
            var cntx = await GetDbContextAsync();
            var user = await GetUserWithAccessAsync(cntx, userId, tenantId);
            var ejec = await cntx.RoControlEjecuciones.SingleAsync(x => x.TenantId == tenantId && x.Id == input.OperandId);

            ejec.EstadoOperandoId = input.EstadoOperandoId;
            await SaveClob<RoControlEjecucion>(cntx, ejec.TenantId, ejec.Id, input.Evaluation);

            var notifyClient = await GetNotificationClientAsync(ejec.TenantId, ejec.UnidadOrganizativaId, ejec.Id);
            await cntx.SaveChangesAsync();

            // The control is read only for its Code in the notification text; SingleAsync throws
            // if it is missing, but by then the changes are already saved.
            var control = await cntx.RoControls.SingleAsync(x => x.TenantId == tenantId && x.Id == ejec.ControlId);
            var notification = $"Control execution {ejec.UnidadOrganizativaId}/{control.Code}/{ejec.FechaProgramada} saved.";
            await PublishUserNotification(tenantId, notifyClient, notification);
        }

        /// <summary>
        /// Applies a first-step form transition to an action plan. The state id always comes from
        /// the input; the rejected transition reopens the plan and stamps FechaRechazo, the
        /// completed transition marks it Completed, and any other transition changes only the state
        /// id.
        /// </summary>
        public async Task ProcessPlanDeAccionStepAsync(int tenantId, long userId, RoPlanDeAccionStep1EditInput input)
        {
            var cntx = await GetDbContextAsync();
            var user = await GetUserWithAccessAsync(cntx, userId, tenantId);
            var plan = await cntx.RoPlanesDeAccion.SingleAsync(x => x.TenantId == tenantId && x.Id == input.OperandId);

            plan.EstadoOperandoId = input.EstadoOperandoId;

            if (input.WorkflowTransitionId == Constants.RO_WORK_PLAN_STEP_FORM_TO_REJECTED)
            {
                plan.Status = RoOperandStates.Opened.ToString();
                plan.FechaRechazo = Clock.Now;
            }
            else if (input.WorkflowTransitionId == Constants.RO_WORK_PLAN_STEP_FORM_TO_COMPLETED)
            {
                plan.Status = RoOperandStates.Completed.ToString();
            }

            await cntx.SaveChangesAsync();
        } 

        /// <summary>
        /// Applies a second-step transition to an action plan and mirrors it on the control
        /// execution linked through PlanDeAccionId. Non-effective reopens the plan with a rejection
        /// date, effective sets EfectiveControl status and stamps EfectividadOperacionalDelControl,
        /// completed marks it Completed. The explanation text is stored and everything is persisted
        /// by one SaveChangesAsync at the end.
        /// </summary>
        public async Task ProcessPlanDeAccionStepAsync(int tenantId, long userId, RoPlanDeAccionStep2EditInput input)
        {
            var cntx = await GetDbContextAsync();
            var user = await GetUserWithAccessAsync(cntx, userId, tenantId);
            var plan = await cntx.RoPlanesDeAccion.SingleAsync(x => x.TenantId == tenantId && x.Id == input.OperandId);

            plan.EstadoOperandoId = input.EstadoOperandoId;

            if (input.WorkflowTransitionId == Constants.RO_WORK_TEST_EXEC_FORM_TO_NO_EFFECTIVE)
            {
                plan.Status = RoOperandStates.Opened.ToString();
                plan.FechaRechazo = Clock.Now;
            }
            else if (input.WorkflowTransitionId == Constants.RO_WORK_TEST_EXEC_FORM_TO_EFFECTIVE)
            {
                plan.Status = RoOperandStates.EfectiveControl.ToString();
                plan.EfectividadOperacionalDelControl = Clock.Now;
            }
            else if (input.WorkflowTransitionId == Constants.RO_WORK_PLAN_STEP_FORM_TO_COMPLETED)
            {
                plan.Status = RoOperandStates.Completed.ToString();
            }

            await SaveClob<RoPlanDeAccion>(cntx, plan.TenantId, plan.Id, input.Explanation);

            // SingleOrDefaultAsync yields null when no execution is linked to this plan and throws
            // if more than one is.
            var ejec = await cntx.RoControlEjecuciones.SingleOrDefaultAsync(x => x.TenantId == tenantId && x.PlanDeAccionId == input.OperandId);

            if (ejec != null)
            {
                // This copy of the input state lasts only for cancelled or completed executions;
                // for any other status it is overwritten below.
                ejec.EstadoOperandoId = input.EstadoOperandoId;
                    
                // Workflow evaluation
                if (ejec.Status != RoOperandStates.Cancelled.ToString() && ejec.Status != RoOperandStates.Completed.ToString())
                {
                    // Default state for the execution after this step; only the non-effective
                    // transition replaces it with the other fixed id and reopens the execution.
                    var executionTransitionId = "RO.TRA.OPD.EXE.STP3.ACTE";

                    if (input.WorkflowTransitionId == Constants.RO_WORK_TEST_EXEC_FORM_TO_NO_EFFECTIVE)
                    {
                        ejec.Status = RoOperandStates.Opened.ToString();
                        ejec.FechaRechazo = Clock.Now;
                        executionTransitionId = "RO.CON.OPD.EXE.STP3.DU";
                    }

                    var now = Clock.Now;
                    var time = string.Format("{0} ({1}).", now.ToString("yyyy-MM-dd HH:mm:ss"), Clock.Now.ToString("zzz"));
                    var description = string.Format("User {0} closed control execution {1} on {2}.", user.FullName, ejec.Id, time);
                    ejec.Description += $"{Environment.NewLine}{Environment.NewLine}{description}";

                    // This path stamps CierreLogFecha, not CierreEjecFecha, and only the first
                    // time.
                    if (ejec.CierreLogFecha == null)
                        ejec.CierreLogFecha = now;

                    ejec.EstadoOperandoId = executionTransitionId;

                    // A reopened execution gets no new Duration, e.g. after a non-effective result
                    // Duration keeps its previous value; otherwise it runs from StartDate to now.
                    if (ejec.Status != RoOperandStates.Opened.ToString())
                    {
                        ejec.Duration = now - ejec.StartDate;
                    }
                }
            }

            await cntx.SaveChangesAsync();
        }

        /// <summary>
        /// Creates a risk map evaluation in the first evaluation step for the given risk node.
        /// Unlike control execution creation, the activity entry is added before the single save,
        /// and no unit assignment or user notification takes place. SingleAsync throws if the risk
        /// node does not exist for this tenant.
        /// </summary>
        public async Task<RoWorkItemCreationResult> CreateRiskEvaluationAsync(int tenantId, long userId, RoCreateRiskEvaluationEditInput input)
        {
            var cntx = await GetDbContextAsync();
            var user = await GetUserWithAccessAsync(cntx, userId, tenantId);

            var name = string.Format("Evaluation for {0}", input.RiskId);
            var risk = await cntx.RoRiskMaps.SingleAsync(x => x.TenantId == tenantId && x.Id == input.RiskId);

            var eval = new RoRiskMapEvaluation
            {
                TenantId = tenantId,
                Status = RoOperandStates.Created.ToString(),
                Nombre = name,
                UserId = user.Id,
                NodeId = input.RiskId,              
                EstadoOperandoId = Constants.RO_RISK_EVAL_STEP1

            };

            await cntx.RoRiskMapEvaluations.AddAsync(eval);

            // Save User's first Activity Log
            var systemLogs = new string[] { string.Format("Evaluation {0} on {1} available", eval.NodeId, eval.CreationTime) };
            // The activity entry and the evaluation are persisted together by the next
            // SaveChangesAsync.
            await AddUserActivityAsync(cntx, eval, user, systemLogs);
            await cntx.SaveChangesAsync();

            var link = EntityRoutesHelper.Get(nameof(RoRiskMapEvaluation), eval.Id, name);
            // Raised after saving, so handlers receive the stored evaluation.
            await EventBus.TriggerAsync(new EntityCreatedEventData<RoRiskMapEvaluation>(eval));


            return new RoWorkItemCreationResult()
            {
                WorkItemId = eval.Id,
                AlertType = RoAlertTypes.Info.ToString(),
                AditionalData = string.Format("Evaluation for {0} created.", link),
                Message = string.Format("Evaluation for {0} created.", link),
                Url = EntityRoutesHelper.Get(nameof(RoRiskMapEvaluation), eval.Id, name),
                SystemLogs = systemLogs,
                Created = true
            };
        }

        /// <summary>
        /// Returns the id of the first evaluation of the risk in an active state, or null when
        /// there is none; an unknown risk id throws from SingleAsync.
        /// </summary>
        public async Task<string> GetActiveRiskEvaluationForRiskAsync(int tenantId, string riskId)
        {
            var cntx = await GetDbContextAsync();
            var risk = await cntx.RoRiskMaps.SingleAsync(x => x.TenantId == tenantId && x.Id == riskId);

            var activeStates = new[] { Constants.RO_RISK_EVAL_NUEVA, Constants.RO_RISK_EVAL_STEP1, Constants.RO_RISK_EVAL_STEP2, "RO.CON.EMR.EVA.STP3.DU", "RO.CON.EMR.EVA.STP3.EF" };
            return await cntx.RoRiskMapEvaluations.AsNoTracking().Where(x => x.TenantId == tenantId && activeStates.Contains(x.EstadoOperandoId) && x.NodeId == riskId)
                .Select(x => x.Id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// The search starts at the node's parent, not the node itself, so a responsible unit set
        /// on the node is not considered.
        /// </summary>
        public async Task<long?> GetNodeResponsibleOUIdAsync(RoRiskMap node)
        {
            var cntx = await GetDbContextAsync();
            return await GetParentResponsibleOUIdAsync(cntx, node.TenantId, node.ParentId);
        }

        /// <summary>
        /// Walks up the ParentId chain, one query per level, until a parent has
        /// UnidadOrganizativaResponsableId set. Example: parent A has none and A's parent B has 5,
        /// so the result is 5; reaching a node without parent returns null. SingleAsync throws if a
        /// referenced parent is missing.
        /// </summary>
        private async Task<long?> GetParentResponsibleOUIdAsync(ComplianceDbContext cntx, int tenantId, string? parentId)
        {
            if (parentId == null)
                return null;

            var parentRisk = await cntx.RoRiskMaps.SingleAsync(x => x.TenantId == tenantId && x.Id == parentId);

            return parentRisk.UnidadOrganizativaResponsableId ?? await GetParentResponsibleOUIdAsync(cntx, tenantId, parentRisk.ParentId);
        }

        /// <summary>
        /// Same upward search as GetNodeResponsibleOUIdAsync but for WorkflowDefinitionId, again
        /// beginning at the parent.
        /// </summary>
        public async Task<string> GetNodeWorkflowDefinitionIdAsync(RoRiskMap node)
        {
            var cntx = await GetDbContextAsync();
            return await GetParentWorkflowDefinitionId(cntx, node.TenantId, node.ParentId);
        }

        /// <summary>
        /// Returns an empty string, never null, when the root is reached without any
        /// WorkflowDefinitionId.
        /// </summary>
        private async Task<string> GetParentWorkflowDefinitionId(ComplianceDbContext cntx, int tenantId, string? parentId)
        {
            if (parentId == null)
                return "";

            var parentRisk = await cntx.RoRiskMaps.SingleAsync(x => x.TenantId == tenantId && x.Id == parentId);

            return parentRisk.WorkflowDefinitionId ?? await GetParentWorkflowDefinitionId(cntx, tenantId, parentRisk.ParentId);
        }

        /// <summary>
        /// Closes a risk evaluation. The finish transition stores its own id as the state; any
        /// other transition stores a fixed state id. The closing line and first close date are
        /// recorded as for control executions, and the finish transition also creates an action
        /// plan and raises a warning. All changes, the new plan included, are persisted by the
        /// single save at the end.
        /// </summary>
        public async Task RegisterRiskEvaluationAsync(int tenantId, long userId, RoRiskEvaluationEditInput input)
        {
            var cntx = await GetDbContextAsync();
            var user = await GetUserWithAccessAsync(cntx, userId, tenantId);
            var eval = await cntx.RoRiskMapEvaluations.SingleAsync(x => x.TenantId == tenantId && x.Id == input.OperandId);

            var activeWorkflowId = "RO.CON.EMR.EVA.STP4.APR";

            if (input.WorkflowTransitionId == "RO.TRA.EMR.EVA.STP3.FIN")
                activeWorkflowId = "RO.TRA.EMR.EVA.STP3.FIN";

            eval.EstadoOperandoId = activeWorkflowId;

            var risk = await cntx.RoRiskMaps.SingleOrDefaultAsync(x => x.TenantId == tenantId && x.Id == eval.NodeId);
            
            // Workflow evaluation
            var now = Clock.Now;
            var time = string.Format("{0} ({1}).", now.ToString("yyyy-MM-dd HH:mm:ss"), Clock.Now.ToString("zzz"));
            var description = string.Format("User {0} closed evaluation {1} on {2}.", user.FullName, eval.Id, time);
            eval.Description += $"{Environment.NewLine}{Environment.NewLine}{description}";

            if (eval.EvaluationClosed == null)
                eval.EvaluationClosed = now;

            eval.FechaEvaluacion = eval.EvaluationClosed;
            
            await SaveClob<RoRiskMapEvaluation>(cntx, eval.TenantId, eval.Id, input.Evaluation);


            if (input.WorkflowTransitionId == "RO.TRA.EMR.EVA.STP3.FIN")
            {
            // The plan starts in the first action plan step, linked back to the evaluation and its
            // risk node, and typed as a potential event.
            var planDeAccion = new RoPlanDeAccion
            { 
                TenantId = tenantId,
                Status = RoOperandStates.Created.ToString(),
                Nombre = $"Risk Management Plan {eval.Nombre}",
                RiskId = eval.NodeId,
                RoEventType = RoEventType.RoPotenciales,
                RiskMapEvalId = input.OperandId,
                UserId = 1,
                EstadoOperandoId = Constants.RO_PLAN_ACTION_STEP1            
            };
            
            await cntx.RoPlanesDeAccion.AddAsync(planDeAccion);
            // Links the evaluation to the new plan before either is saved.
            eval.PlanDeAccionId = planDeAccion.Id;

            long? systemUserId = null;
            // Scans the users returned for the caller and keeps one whose role names end with
            // "LevelProcessManager"; when several match, the last one in iteration order wins, and
            // when none match the warning carries no recipients.
            var unitMembers = await UserManager.GetUsersInOrganizationUnitByUserIdAsync(userId);
            foreach (var u in unitMembers)
            {
                var roleUser = await UserManager.GetUserByIdAsync(u.UserId);
                var roles = await UserManager.GetRolesAsync(roleUser);
                if (roles.Any(x => x.EndsWith("LevelProcessManager")))
                    systemUserId = u.UserId;
            }

            // An empty list here makes UserIds null on the warning below.
            var users = systemUserId == null ? new List<Abp.UserIdentifier>() : new List<Abp.UserIdentifier>() { new Abp.UserIdentifier(planDeAccion.TenantId, systemUserId.Value) };

            // The plan is not saved yet, but its Id was given on Add, so the link points to the
            // record saved below.
            var url = EntityRoutesHelper.Get(nameof(RoPlanDeAccion), planDeAccion.Id, planDeAccion.Nombre);
            var message = "A new unassigned action plan has been created.";
            // A general notification with the plan's route link is published separately from the
            // warning event.
            await PublishNotification("RoPlanDeAccion", message, new Abp.UserIdentifier(null, 1), url);
            var noActionWarning = new RoRiskNoActionWarning() { TenantId = planDeAccion.TenantId, Message = message, Severity = Abp.Notifications.NotificationSeverity.Warn, UserIds = users.Any() ? users : null };

            // The warning event is raised before SaveChangesAsync, so a handler that queries the
            // database may not yet find the plan.
            await EventBus.TriggerAsync(noActionWarning);
            }

            await cntx.SaveChangesAsync();
        }

        /// <summary>
        /// Stores only the evaluation text; state, dates and description are untouched.
        /// </summary>
        public async Task SaveRiskEvaluationAsync(int tenantId, long userId, RoRiskEvaluationEditInput input)
        {
            var cntx = await GetDbContextAsync();
            var user = await GetUserWithAccessAsync(cntx, userId, tenantId);
            var eval = await cntx.RoRiskMapEvaluations.SingleAsync(x => x.TenantId == tenantId && x.Id == input.OperandId);
            await SaveClob<RoRiskMapEvaluation>(cntx, eval.TenantId, eval.Id, input.Evaluation);
            await cntx.SaveChangesAsync();
        }
        
        #region Common Members

        /// <summary>
        /// Resolves the context provider from the IoC container on every call and asks for the
        /// tenant-side context.
        /// </summary>
        private async Task<ComplianceDbContext> GetDbContextAsync()
        {
            return await LocalIocManager.Resolve<IDbContextProvider<ComplianceDbContext>>().GetDbContextAsync(MultiTenancySides.Tenant);
        }

        /// <summary>
        /// Access means membership in at least one organization unit; roles are not checked. The
        /// user row is then fetched with SingleAsync, which throws if it does not exist.
        /// </summary>
        private async Task<User> GetUserWithAccessAsync(ComplianceDbContext cntx, long userId, int tenantId)
        {
            var ous = await cntx.UserOrganizationUnits.Where(u => u.UserId == userId).Select(u => u.OrganizationUnitId).ToListAsync();

            if (ous.Count == 0)
                throw new ApplicationException("The user has no access.");

            var user = await cntx.Users.SingleAsync(x => x.Id == userId);
            return user;
        }

        /// <summary>
        /// Takes the deepest non-zero entry of the unit's ActualPath and, when it differs from the
        /// unit itself, adds the user to it and returns its distribution list name; otherwise adds
        /// nothing and returns null. Example: path 3, 7, 0 for unit 9 picks 7; for unit 7, or an
        /// all-zero path, the result is null.
        /// </summary>
        private async Task<string?> SetClosestAssignment(int tenantId, long? unidadOrganizativaId, long? userId)
        {
            var details = await OrganizationUnitManager.GetOrganizationUnitDetailsAsync(tenantId, unidadOrganizativaId);
            var assignedOU = details.ActualPath.LastOrDefault(item => item != 0);
            var assignedOUId = assignedOU == 0 || assignedOU == unidadOrganizativaId ? null : (long?)assignedOU;
            if (assignedOUId != null)
                await OrganizationUnitManager.AddUserToOrganizationUnitAsync(userId, assignedOUId);

            return assignedOUId == null ? null : OrganizationUnitManager.DistributionListName(assignedOUId.Value);
        }

        /// <summary>
        /// Without explicit recipients, either notifies the follower group of notifyClient after
        /// granting its followers the assignation role, or, with no client, broadcasts a
        /// table-invalidation notification and emails an empty list. Explicit recipients skip both
        /// notifications and go straight to email.
        /// </summary>
        private async Task PublishUserNotification(int tenantId, string? notifyClient, string message, List<Abp.UserIdentifier>? users = null)
        {
            if (users == null)
            {
                if (notifyClient == null)
                {
                    users = new List<Abp.UserIdentifier>();

                    await PublishNotification("DataTableInvalidated", message, new Abp.UserIdentifier(tenantId, 1));
                }
                else
                {
                    // %23 is the URL-encoded "#" that precedes the client-side route.
                    var url = $@"{notifyClient}/%23/activity/work-items";
                    await UserManager.GrantRoleToGroupFollowersAsync(notifyClient, Constants.RO_ASSIGNATION_ROLE_NAME, url);
                    // The follower target is the client name prefixed with "@FOLLOWERS_".
                    await PublishNotification("DataTableInvalidated", message, new Abp.UserIdentifier(tenantId, 1), $"@FOLLOWERS_{notifyClient}");
                }
            }

            // users is still null here when a follower group was notified.
            await SendOrQueueEmail(users, message);
        }

        /// <summary>
        /// Adds, without saving, a child activity work item whose ParentId is the given item. The
        /// first message becomes Nombre and, with " UTC" appended, SystemLog; the remaining
        /// messages are joined with a comma and new line into Description. Example: one message
        /// gives an empty Description; messages "a", "b", "c" give "b," then a new line and "c".
        /// </summary>
        private async Task AddUserActivityAsync(ComplianceDbContext cntx, RoWorkItem workItem, User user, string[] messages)
        {

            var log = messages.FirstOrDefault();
            var activity = new RoWorkItem
            {
                TenantId = workItem.TenantId,
                UserId = user.Id,
                ParentId = workItem.Id,
                EstadoOperandoId = workItem.EstadoOperandoId,
                Nombre = log,
                Description = String.Join(@$", {Environment.NewLine}", messages.Skip(1).ToArray()),
                SystemLog = $"{log} UTC",
                Tipo = typeof(RoWorkItem).Name,
                CreationTime = Clock.Now,
                UnidadOrganizativaId = workItem.UnidadOrganizativaId,
                Status = RoOperandStates.Created.ToString(),
                Participants = new List<RoWorkItemParticipant>
                {
                    new RoWorkItemParticipant
                    {
                        // The acting user is the only participant, recorded with the Owner role.
                        Role = RoParticipantRole.Owner.ToString(),
                        UserId = user.Id
                    }
                }
            };

            await cntx.Actividades.AddAsync(activity);
        }

        #endregion
    }
}
