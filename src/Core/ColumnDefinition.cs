using System.Globalization;
using System.Reflection;
using AlroMex.Models;

namespace AlroMex.Core;

/// <summary>
/// Internal model representing a column with all necessary metadata
/// for Excel and Document export. Built either from
/// <see cref="Models.ExportDefinition"/> (manual) or from
/// attributes on POCO <see cref="Attributes.ExportColumnAttribute"/> (auto).
/// </summary>
public class ColumnDefinition
{
    /// <summary>
    /// Unique field identifier (key for accessing values).
    /// </summary>
    public required string FieldId { get; init; }

    /// <summary>
    /// Human-readable name shown as column/field header in exports.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Semantic data type. Determines formatting, alignment, and number format.
    /// </summary>
    public ExportDataType DataType { get; init; }

    /// <summary>
    /// Absolute order (0-based) in the row.
    /// </summary>
    public int Order { get; init; }

    /// <summary>
    /// Decimal places to show.
    /// </summary>
    public int Decimals { get; init; }

    /// <summary>
    /// Custom format for date/datetime values. Examples: "yyyy-MM-dd", "dd/MM/yyyy HH:mm".
    /// When null, uses <see cref="System.Globalization.CultureInfo.DateTimeFormat"/>.
    /// </summary>
    public string? Format { get; init; }

    /// <summary>
    /// Currency symbol for currency values (e.g. "€").
    /// When null, the symbol from the specified CultureInfo is used.
    /// </summary>
    public string? CurrencySymbol { get; init; }

    /// <summary>
    /// Custom text for boolean true values. Default: "Si".
    /// </summary>
    public string TrueText { get; init; } = "Si";

    /// <summary>
    /// Custom text for boolean false values. Default: "No".
    /// </summary>
    public string FalseText { get; init; } = "No";

    /// <summary>
    /// Forced column width in characters (Excel). 0 = auto-fit.
    /// </summary>
    public int Width { get; init; }

    /// <summary>
    /// Group name for visual grouping. null = no group.
    /// </summary>
    public string? GroupName { get; init; }

    /// <summary>
    /// Order within the group.
    /// </summary>
    public int GroupOrder { get; init; }

    /// <summary>
    /// Subtotal type for this column. None (default) = no subtotal.
    /// </summary>
    public SubtotalType Subtotal { get; init; }

    /// <summary>
    /// Whether text content should wrap in Excel/Document cells.
    /// </summary>
    public bool WrapText { get; init; }

    /// <summary>
    /// Text color as hex "#RRGGBB" format. null = no color override.
    /// </summary>
    public string? FontColor { get; init; }

    /// <summary>
    /// Whether to apply underline formatting.
    /// </summary>
    public bool Underline { get; init; }

    /// <summary>
    /// Horizontal alignment for the export format. Derived from
    /// <see cref="DataType"/> but available as a centralized source of truth.
    /// </summary>
    public HorizontalAlignment Alignment => DataType switch
    {
        ExportDataType.Integer or ExportDataType.Decimal or ExportDataType.Currency or ExportDataType.Percentage => HorizontalAlignment.Right,
        ExportDataType.Date or ExportDataType.DateTime or ExportDataType.Time or ExportDataType.Boolean => HorizontalAlignment.Center,
        _ => HorizontalAlignment.Left
    };

    /// <summary>
    /// Vertical alignment for the export format. Default: Center.
    /// </summary>
    public VerticalAlignment VAlign { get; init; } = VerticalAlignment.Center;

    /// <summary>
    /// Reference to the PropertyInfo of the POCO (null for manual columns).
    /// Used internally to read values from POCO instances.
    /// </summary>
    internal PropertyInfo? PropertyInfo { get; init; }
}
