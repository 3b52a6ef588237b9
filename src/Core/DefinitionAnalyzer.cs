using System.Reflection;
using AlroMex.Exporters;
using AlroMex.Models;

namespace AlroMex.Core;

/// <summary>
/// Analyzes a <see cref="ExportDefinition"/> and converts it into a sorted list of
/// <see cref="ColumnDefinition"/> objects ready for the export engine.
/// Validates that inferred types are not used in manual definitions.
/// </summary>
public static class DefinitionAnalyzer
{
    /// <summary>
    /// Analyzes a manual definition and returns the sorted columns.
    /// </summary>
    public static List<ColumnDefinition> Analyze(ExportDefinition definition)
    {
        var columns = new List<ColumnDefinition>(definition.Columns.Count);

        foreach (var entry in definition.Columns)
        {
            // Manual entries have no CLR type to infer from, so Auto is rejected before any column
            // is built; one bad entry fails the whole call.
            if (entry.DataType == ExportDataType.Auto)
                throw new InvalidOperationException(
                    $"La columna '{entry.FieldId}' tiene DataType = Auto. " +
                    "En modo definicion manual el tipo de dato debe ser explicito. " +
                    "Use ExportDataType.Text, Integer, Decimal, Currency, Date, etc.");

            // A negative Decimals value takes the per-type default, the same way as in
            // attribute-based columns.
            var resolvedDecimals = DataTypeResolver.ResolveDecimals(entry.Decimals, entry.DataType);

            columns.Add(new ColumnDefinition
            {
                FieldId = entry.FieldId,
                DisplayName = entry.DisplayName,
                DataType = entry.DataType,
                Order = entry.Order,
                Decimals = resolvedDecimals,
                Format = entry.Format,
                CurrencySymbol = entry.CurrencySymbol,
                TrueText = DataTypeResolver.ResolveTrueText(entry.TrueText),
                FalseText = DataTypeResolver.ResolveFalseText(entry.FalseText),
                Width = entry.Width,
                GroupName = entry.GroupName,
                GroupOrder = entry.GroupOrder,
                Subtotal = entry.Subtotal,
                WrapText = entry.WrapText,
                FontColor = entry.FontColor,
                Underline = entry.Underline,
                VAlign = entry.VerticalAlignment,
                PropertyInfo = null
            });
        }

        // OrderBy is stable, so entries with equal Order keep their definition order.
        return columns.OrderBy(c => c.Order).ToList();
    }

    /// <summary>
    /// Gets the value of a column from a data dictionary.
    /// </summary>
    public static object? GetValue(IDictionary<string, object?> data, ColumnDefinition column)
    {
        // A missing key yields null, the same as a key stored with a null value.
        return data.TryGetValue(column.FieldId, out var value) ? value : null;
    }
}
