using AlroMex.Models;

namespace AlroMex.Core;

/// <summary>
/// Accumulates numeric values per column for subtotal/grand-total computation.
/// Supports the 6 subtotal types: Sum, Count, Average, Min, Max, None.
/// </summary>
internal class SubtotalAggregator
{
    private readonly List<ColumnDefinition> _subtotalColumns;
    private readonly Dictionary<string, ColumnAggregate> _groupAggregates;
    private readonly Dictionary<string, ColumnAggregate> _grandAggregates;

    /// <summary>
    /// Initializes the aggregator for the given columns that have a non-None subtotal type.
    /// </summary>
    public SubtotalAggregator(List<ColumnDefinition> columns)
    {
        _subtotalColumns = columns.Where(c => c.Subtotal != SubtotalType.None).ToList();
        HasAnySubtotal = _subtotalColumns.Count > 0;

        _groupAggregates = new Dictionary<string, ColumnAggregate>();
        _grandAggregates = new Dictionary<string, ColumnAggregate>();

        foreach (var col in _subtotalColumns)
        {
            _groupAggregates[col.FieldId] = new ColumnAggregate();
            _grandAggregates[col.FieldId] = new ColumnAggregate();
        }
    }

    /// <summary>
    /// Whether any column has a non-None subtotal type.
    /// </summary>
    public bool HasAnySubtotal { get; }

    /// <summary>
    /// Processes a single row of data, accumulating numeric values for subtotal and grand total.
    /// </summary>
    /// <param name="columns">All columns (for getting values).</param>
    /// <param name="getValueForField">Func to retrieve a value given a field ID.</param>
    public void ProcessRow(List<ColumnDefinition> columns, Func<string, object?> getValueForField)
    {
        foreach (var col in _subtotalColumns)
        {
            var value = getValueForField(col.FieldId);

            // Count counts any non-null value, including text; the other types use only numeric
            // values.
            if (col.Subtotal == SubtotalType.Count)
            {
                // Count counts non-null values regardless of type
                if (value != null && value is not DBNull)
                {
                    _groupAggregates[col.FieldId].Count++;
                    _grandAggregates[col.FieldId].Count++;
                }
                continue;
            }

            // For Sum/Average/Min/Max, extract numeric value
            var numericValue = ValueFormatter.ExtractNumericValue(value);
            // Values that are not numeric are skipped and do not add to Count, so Average divides
            // only by numeric rows.
            if (numericValue == null)
                continue;

            var num = numericValue.Value;

            // Accumulate group
            var groupAgg = _groupAggregates[col.FieldId];
            groupAgg.Sum += num;
            groupAgg.Count++;
            // Min and Max start as null and take the first value, so one value of 5 gives Min =
            // Max = 5.
            groupAgg.Min = groupAgg.Min.HasValue ? Math.Min(groupAgg.Min.Value, num) : num;
            groupAgg.Max = groupAgg.Max.HasValue ? Math.Max(groupAgg.Max.Value, num) : num;

            // Accumulate grand total
            var grandAgg = _grandAggregates[col.FieldId];
            grandAgg.Sum += num;
            grandAgg.Count++;
            grandAgg.Min = grandAgg.Min.HasValue ? Math.Min(grandAgg.Min.Value, num) : num;
            grandAgg.Max = grandAgg.Max.HasValue ? Math.Max(grandAgg.Max.Value, num) : num;
        }
    }

    /// <summary>
    /// Gets the current subtotal value for a column in the current group.
    /// Returns null if the column has no subtotal type or no data was accumulated.
    /// </summary>
    public decimal? GetGroupValue(ColumnDefinition column)
    {
        if (column.Subtotal == SubtotalType.None)
            return null;

        // Columns whose Subtotal was None when the aggregator was built have no entry and yield
        // null.
        if (!_groupAggregates.TryGetValue(column.FieldId, out var agg))
            return null;

        return ResolveValue(column.Subtotal, agg);
    }

    /// <summary>
    /// Gets the current grand total value for a column across all groups.
    /// Returns null if the column has no subtotal type or no data was accumulated.
    /// </summary>
    public decimal? GetGrandTotalValue(ColumnDefinition column)
    {
        if (column.Subtotal == SubtotalType.None)
            return null;

        if (!_grandAggregates.TryGetValue(column.FieldId, out var agg))
            return null;

        return ResolveValue(column.Subtotal, agg);
    }

    /// <summary>
    /// Resets the group accumulators (call when starting a new group).
    /// </summary>
    public void ResetGroup()
    {
        // Only group totals are cleared; grand totals keep adding up across groups.
        foreach (var kvp in _groupAggregates)
        {
            kvp.Value.Sum = 0;
            kvp.Value.Count = 0;
            kvp.Value.Min = null;
            kvp.Value.Max = null;
        }
    }

    /// <summary>
    /// Sum and Count give 0, not null, when nothing was gathered; Average, Min and Max give null.
    /// For example, values 2, 3 and 7 average to 12 / 3 = 4.
    /// </summary>
    private static decimal? ResolveValue(SubtotalType type, ColumnAggregate agg) => type switch
    {
        SubtotalType.Sum => agg.Sum,
        SubtotalType.Count => agg.Count,
        SubtotalType.Average => agg.Count > 0 ? agg.Sum / agg.Count : null,
        SubtotalType.Min => agg.Min,
        SubtotalType.Max => agg.Max,
        _ => null
    };

    private class ColumnAggregate
    {
        public decimal Sum;
        public int Count;
        public decimal? Min;
        public decimal? Max;
    }
}
