/*
 * Works out the last date for creating an action plan: each subclass takes a start date from its
 * source record and a fixed day count, and the base class adds the two.
 */
using Peltafen.Compliance.Ro.RoModule.Operational;
using System;

namespace Peltafen.Compliance.RoModule.Operational.Services
{
    /// <summary>
    /// The process behind an action plan's event: when it started and how many days the plan may
    /// take to be created.
    /// </summary>
    public abstract class RoProcessPlan
    {
        protected RoProcessPlan(DateTime inicio, int diasParaCrearPlan)
        {
            Inicio = inicio;
            DiasParaCrearPlan = diasParaCrearPlan;
        }

        public DateTime Inicio { get; }

        public int DiasParaCrearPlan { get; }

        public DateTime CalcularLimiteCreacionPlan()
        {
            // AddDays counts calendar days and keeps the time of day, so a queja received at 10:00
            // gets a limit 15 days later, also at 10:00.
            return Inicio.AddDays(DiasParaCrearPlan);
        }
    }

    public class RoProcessTutela : RoProcessPlan
    {
        public RoProcessTutela(RoTutela tutela) : base(tutela.FechaRecepcion, 2) { }
    }

    public class RoProcessQueja : RoProcessPlan
    {
        public RoProcessQueja(RoQueja queja) : base(queja.FechaRecepcion, 15) { }
    }

    public class RoProcessControlEjecucion : RoProcessPlan
    {
        /// <summary>
        /// With no FechaEjecucion, the count starts at CreationTime.
        /// </summary>
        public RoProcessControlEjecucion(RoControlEjecucion ejecucion) : base(ejecucion.FechaEjecucion ?? ejecucion.CreationTime, 5) { }
    }

    public class RoProcessRiskEvaluation : RoProcessPlan
    {
        /// <summary>
        /// With no EvaluationClosed, the count starts at CreationTime.
        /// </summary>
        public RoProcessRiskEvaluation(RoRiskMapEvaluation evaluation) : base(evaluation.EvaluationClosed ?? evaluation.CreationTime, 30) { }
    }
}
