/*
 * Chart DTOs and helpers that turn a risk node's evaluations into time series. Each series method
 * loads the node's evaluations untracked in one query. It then projects each evaluation into a
 * point using the caller's selectors and sorts the points by moment in memory.
 */
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Chart
{
    public class ChartData
    {
        public string Title { get; set; }
        public decimal Value { get; set; }
    }

    /// <summary>
    /// Value carries the raw value as text. Level holds the stepped number and is left null by the
    /// flat series.
    /// </summary>
    public class ChartPoint
    {
        public DateTime Moment { get; set; }
        public string Value { get; set; }
        public decimal? Level { get; set; }
    }

    public class ChartDataWithSeries
    {
        public string SeriesName { get; set; }
        public ChartPoint[] Data { get; set; }
    }

    public class BubbleItem
    {
        /// <summary>
        /// The node fields come from item and the map fields come from map; both are RoRiskMap
        /// rows.
        /// </summary>
        public BubbleItem(RoRiskMap item, decimal probability, decimal impact, int actionPlans, RoRiskMap map)
        {
            NodeId = item.Id;
            Name = item.Name;
            MapId = map.Id;
            MapName = map.Name;
            Probability = probability;
            Impact = impact;
            ActionPlans = actionPlans;
        }

        public string NodeId { get; set; }
        public string Name { get; set; }
        public string MapId { get; set; }
        public string MapName { get; set; }
        public decimal Probability { get; set; }
        public decimal Impact { get; set; }
        public int ActionPlans { get; set; }
    }

    /// <summary>
    /// Builds chart series from the evaluation history of a risk node, oldest first.
    /// </summary>
    public static class JsonHistoryService
    {
        public static async Task<ChartPoint[]> GetEvolutionHistoryChartFlat<TValue>(ComplianceDbContext cntx, string nodeId, Func<RoRiskMapEvaluation, TValue> valueSelector, Func<RoRiskMapEvaluation, DateTime> momentSelector)
        {
            // Value is the selected value's text, or null when the selector returns null.
            return (await GetHistoryAsync(cntx, nodeId))
                .Select(e => new ChartPoint { Moment = momentSelector(e), Value = valueSelector(e)?.ToString() })
                .OrderBy(p => p.Moment)
                .ToArray();
        }

        /// <summary>
        /// Each value becomes a number by toNumber and is then set down to the highest of the levels
        /// it reaches (the lowest level when it reaches none), so the series moves in steps.
        /// </summary>
        public static async Task<ChartPoint[]> GetEvolutionHistoryStepChartFlat<TValue>(ComplianceDbContext cntx, string nodeId, Func<RoRiskMapEvaluation, TValue> valueSelector, Func<RoRiskMapEvaluation, DateTime> momentSelector, int[] levels, Func<TValue, decimal> toNumber)
        {
            return (await GetHistoryAsync(cntx, nodeId))
                .Select(e => new ChartPoint
                {
                    Moment = momentSelector(e),
                    Value = valueSelector(e)?.ToString(),
                    Level = levels.Where(l => l <= toNumber(valueSelector(e))).DefaultIfEmpty(levels.Min()).Max()
                })
                .OrderBy(p => p.Moment)
                .ToArray();
        }

        private static Task<RoRiskMapEvaluation[]> GetHistoryAsync(ComplianceDbContext cntx, string nodeId)
        {
            // No order is asked of the database; both callers sort after projecting.
            return cntx.RoRiskMapEvaluations.AsNoTracking().Where(e => e.NodeId == nodeId).ToArrayAsync();
        }
    }
}
