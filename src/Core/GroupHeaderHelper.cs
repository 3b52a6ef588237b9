namespace AlroMex.Core;

/// <summary>
/// A consecutive run of columns that belong to the same group.
/// Used to merge/span cells in exporters.
/// </summary>
internal record GroupSpan(string GroupName, int StartIndex, int ColumnCount);

/// <summary>
/// Shared logic for detecting and computing group header spans across exporters.
/// </summary>
internal static class GroupHeaderHelper
{
    /// <summary>
    /// Returns true if the column list contains at least one column with a non-null <see cref="ColumnDefinition.GroupName"/>.
    /// Use this to skip the group header row entirely when no columns have groups.
    /// </summary>
    public static bool HasGroupHeaders(List<ColumnDefinition> columns)
        => columns.Exists(c => c.GroupName != null);

    /// <summary>
    /// Computes consecutive group spans from a column list.
    /// Consecutive columns with the same GroupName (including <see langword="null"/>) are merged into a single span.
    /// </summary>
    public static List<GroupSpan> ComputeGroupSpans(List<ColumnDefinition> columns)
    {
        var spans = new List<GroupSpan>();
        if (columns.Count == 0)
            return spans;

        // Spans follow list order, so the same group name split by another group yields two
        // separate spans.
        var currentGroup = columns[0].GroupName;
        var startIndex = 0;
        var count = 1;

        for (var i = 1; i < columns.Count; i++)
        {
            // String equality here, so null matches null and ungrouped runs also form spans.
            if (columns[i].GroupName == currentGroup)
            {
                count++;
            }
            else
            {
                spans.Add(new GroupSpan(currentGroup, startIndex, count));
                currentGroup = columns[i].GroupName;
                startIndex = i;
                count = 1;
            }
        }

        // The final run is added after the loop; a non-empty list always yields at least one span.
        spans.Add(new GroupSpan(currentGroup, startIndex, count));
        return spans;
    }
}
