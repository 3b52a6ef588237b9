using AlroMex.Attributes;
using System.Collections.Concurrent;
using System.Reflection;
using AlroMex.Models;

namespace AlroMex.Core;

/// <summary>
/// Static analyzer that extracts complete metadata from a POCO class
/// using its decorating attributes, including groupings, data types, etc.
/// </summary>
public static class ModelAnalyzer
{
    /// <summary>
    /// The cache is keyed by type and the same list instance is returned on each hit, so callers
    /// must not change it.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, List<ColumnDefinition>> Cache = new();

    /// <summary>
    /// Analyzes a POCO class and returns the definition of all its exportable columns.
    /// Results are cached per type to avoid redundant reflection.
    /// </summary>
    /// <typeparam name="T">POCO class to analyze.</typeparam>
    /// <returns>List of <see cref="ColumnDefinition"/> sorted by <see cref="ColumnDefinition.Order"/>.</returns>
    public static List<ColumnDefinition> Analyze<T>() where T : class
    {
        return Analyze(typeof(T));
    }

    /// <summary>
    /// Analyzes a POCO type (non-generic) and returns its exportable column definitions.
    /// Results are cached per type to avoid redundant reflection.
    /// </summary>
    public static List<ColumnDefinition> Analyze(Type type)
    {
        // Under concurrent first calls, BuildDefinitions may run more than once for a type, but
        // only one result is stored.
        return Cache.GetOrAdd(type, BuildDefinitions);
    }

    /// <summary>
    /// Builds the column definitions from the POCO metadata (reflection + attributes).
    /// </summary>
    private static List<ColumnDefinition> BuildDefinitions(Type type)
    {
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead);

        var definitions = new List<ColumnDefinition>();
        // The default Order is the position among non-ignored properties, so an explicit Order can
        // tie with another property's default.
        int order = 0;

        foreach (var prop in properties)
        {
            // Skip ignored properties
            var ignoreAttr = prop.GetCustomAttribute<ExportIgnoreAttribute>();
            // An ignored property does not use up an order slot.
            if (ignoreAttr != null) continue;

            var columnAttr = prop.GetCustomAttribute<ExportColumnAttribute>();
            var groupAttr = prop.GetCustomAttribute<ExportGroupAttribute>();

            // Resolve data type from attribute or infer from CLR type
            var resolvedType = DataTypeResolver.Resolve(
                columnAttr?.DataType ?? ExportDataType.Auto,
                prop.PropertyType);

            var resolvedDecimals = DataTypeResolver.ResolveDecimals(
                columnAttr?.Decimals ?? -1,
                resolvedType);

            var trueText = DataTypeResolver.ResolveTrueText(columnAttr?.TrueText);
            var falseText = DataTypeResolver.ResolveFalseText(columnAttr?.FalseText);

            definitions.Add(new ColumnDefinition
            {
                FieldId = prop.Name,
                DisplayName = columnAttr?.Name ?? HumanizeName(prop.Name),
                DataType = resolvedType,
                // int.MaxValue is the attribute's "not set" value, so it keeps the declaration order.
                Order = columnAttr is { Order: not int.MaxValue } ? columnAttr.Order : order,
                Decimals = resolvedDecimals,
                Format = columnAttr?.Format,
                CurrencySymbol = columnAttr?.CurrencySymbol,
                TrueText = trueText,
                FalseText = falseText,
                Width = columnAttr?.Width ?? 0,
                GroupName = groupAttr?.Name,
                GroupOrder = groupAttr?.Order ?? 0,
                Subtotal = columnAttr?.Subtotal ?? SubtotalType.None,
                WrapText = columnAttr?.WrapText ?? false,
                FontColor = columnAttr?.FontColor,
                Underline = columnAttr?.Underline ?? false,
                PropertyInfo = prop
            });

            // Incremented even when the attribute gives an explicit Order, so later defaults are
            // unaffected.
            order++;
        }

        // OrderBy is stable, so ties keep reflection order.
        return definitions
            .OrderBy(c => c.Order)
            .ToList();
    }

    /// <summary>
    /// Converts a PascalCase name to a human-readable text.
    /// Examples: "FirstName" → "First name", "BirthDate" → "Birth date", "Id" → "Id"
    /// </summary>
    internal static string HumanizeName(string propertyName)
    {
        if (string.IsNullOrEmpty(propertyName))
            return propertyName;

        var result = new List<char> { propertyName[0] };

        for (int i = 1; i < propertyName.Length; i++)
        {
            var current = propertyName[i];
            var previous = propertyName[i - 1];

            // A lower-to-upper boundary adds a space and lowercases the capital, so "BirthDate"
            // becomes "Birth date".
            if (char.IsUpper(current) && char.IsLower(previous))
            {
                result.Add(' ');
                result.Add(char.ToLower(current));
            }
            else if (char.IsUpper(current) && char.IsUpper(previous) &&
                     i + 1 < propertyName.Length && char.IsLower(propertyName[i + 1]))
            {
                result.Add(' ');
                result.Add(current);
            }
            else
            {
                result.Add(current);
            }
        }

        return new string(result.ToArray());
    }

    /// <summary>
    /// Gets the document-level metadata from a POCO class (for Document and Text exporters).
    /// </summary>
    /// <typeparam name="T">POCO class to analyze.</typeparam>
    /// <returns>Document attribute or null if the class does not have it.</returns>
    public static ExportDocumentAttribute? GetDocumentMetadata<T>() where T : class
    {
        return typeof(T).GetCustomAttribute<ExportDocumentAttribute>();
    }

    /// <summary>
    /// Gets the document-level metadata from a POCO type (non-generic).
    /// </summary>
    public static ExportDocumentAttribute? GetDocumentMetadata(Type type)
    {
        return type.GetCustomAttribute<ExportDocumentAttribute>();
    }

    /// <summary>
    /// Gets the value of a column from a POCO instance.
    /// </summary>
    public static object? GetValue(object obj, ColumnDefinition column)
    {
        var prop = column.PropertyInfo;
        // Manual columns have no PropertyInfo, so they always read null here.
        return prop?.GetValue(obj);
    }
}
