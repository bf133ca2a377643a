using Abp.Application.Services.Dto;
using Abp.Domain.Entities;
using System;
using System.Collections.Generic;

namespace Peltafen.Compliance.Commons
{
    public class DescriptiveDto : EntityDto<long>
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class DescriptiveLevel
    {
        public DescriptiveLevel(int order, string name)
        {
            Order = order;
            Name = name;
        }

        public int Order { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Labels and level scales of the risk evaluation charts.
    /// </summary>
    public static class Descriptive
    {
        public const string RISK_MAG_LABEL = "Magnitud del riesgo";
        public const string RESIDUAL_RISK_MAG_LABEL = "Magnitud del riesgo residual";
        public const string RISK_PROB_LABEL = "Probabilidad del riesgo";
        public const string RESIDUAL_RISK_PROB_LABEL = "Probabilidad del riesgo residual";
        public const string RISK_MAG_LEVEL_LABEL = "Nivel de magnitud del riesgo";
        public const string RESIDUAL_RISK_MAG_LEVEL_LABEL = "Nivel de magnitud del riesgo residual";
        public const string RISK_PROB_LEVEL_LABEL = "Nivel de probabilidad del riesgo";
        public const string RESIDUAL_RISK_PROB_LEVEL_LABEL = "Nivel de probabilidad del riesgo residual";

        public static readonly IReadOnlyList<DescriptiveLevel> IMPACT_LEVELS_LIST = new[]
        {
            new DescriptiveLevel(1, "B"),
            new DescriptiveLevel(2, "A"),
            new DescriptiveLevel(3, "M")
        };

        /// <summary>
        /// The probability values of the 5-level scale, lowest first.
        /// </summary>
        public static readonly IReadOnlyList<DescriptiveLevel> PROBABILITY_LEVELS_LIST = new[]
        {
            new DescriptiveLevel(1, "Improbable"),
            new DescriptiveLevel(2, "Posible"),
            new DescriptiveLevel(3, "Probable"),
            new DescriptiveLevel(4, "Muy Probable"),
            new DescriptiveLevel(5, "Cierto")
        };

        /// <summary>
        /// A probability value's order on the 5-level scale; 0 for a value not on it.
        /// </summary>
        public static decimal ProbabilityLevelToNumberConversion(string value)
        {
            foreach (var level in PROBABILITY_LEVELS_LIST)
                if (level.Name == value)
                    return level.Order;

            return 0m;
        }
    }

    /// <summary>
    /// A recorded change of a Ro object.
    /// </summary>
    public class AuditLog : Entity<long>
    {
        public string Action { get; set; }
        public DateTime DateTime { get; set; }
        public string Modifications { get; set; }
        public long? UserId { get; set; }
        public int? TenantId { get; set; }
        public string RelatedObjectId { get; set; }
        public string RelatedObjectTypeName { get; set; }
        public string EntityInfo { get; set; }
        public string EntityLabel { get; set; }
        public string ConsolidatedId { get; set; }
    }
}

namespace Peltafen.Compliance.Dto
{
    public class FullPagedResultDto<T> : PagedResultDto<T>
    {
        public FullPagedResultDto(int totalCount, IReadOnlyList<T> items) : base(totalCount, items)
        {
        }
    }

    /// <summary>
    /// One page of a list sorted by name, filtered by a name fragment; IsDeleted null lists deleted
    /// and live items, false only live ones, true only deleted ones.
    /// </summary>
    public class NamePagedSortedAndFilteredWithShowDeletedItemsInputDto : PagedAndSortedResultRequestDto
    {
        public string Name { get; set; }
        public bool? IsDeleted { get; set; }
    }
}
