/*
 * Turns a list of column definitions and a per-field value lookup into a plain-text document and
 * wraps it as an export result. Generate writes an optional title, then picks one of three
 * renderers by layout; each renderer asks getValue for a field id and formats the value through
 * ValueFormatter.FormatAsText as a "Name: value" line. The sections layout splits columns by group
 * and lists ungrouped fields last under a default heading. If no column has a group, it falls back
 * to the label-value layout. The finished text is written as UTF-8 behind a byte-order mark into a
 * memory stream that is rewound for the caller.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AlroMex.Core;
using AlroMex.Models;
using Microsoft.Extensions.Logging;

namespace AlroMex.Exporters.Document;

/// <summary>
/// Generates plain text (.txt) documents from column definitions and data.
/// No external dependencies.
/// </summary>
internal class TxtExporter
{
    private readonly ILogger _logger;

    private const string DefaultGroupName = "Otros datos"; // "Other data" — default group for ungrouped fields

    public TxtExporter(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Generates a .txt export from pre-built column definitions and a value provider.
    /// </summary>
    public ExportResult Generate(
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        DocumentOptions options)
    {
        var culture = options.EffectiveCulture;
        var sb = new StringBuilder();

        // A null title skips both the title and its blank line, while an empty title still writes
        // two empty lines.
        if (options.Title != null)
        {
            sb.AppendLine(options.Title);
            sb.AppendLine();
        }

        switch (options.Layout)
        {
            case DocumentLayout.LabelValue:
                RenderLabelValue(sb, columns, getValue, culture);
                break;
            case DocumentLayout.Sections:
                RenderSections(sb, columns, getValue, culture);
                break;
            case DocumentLayout.Narrative:
                RenderNarrative(sb, columns, getValue, culture);
                break;
            // Any layout value not matched above renders as label-value pairs instead of failing.
            default:
                RenderLabelValue(sb, columns, getValue, culture);
                break;
        }

        // UTF-8 with BOM for maximum compatibility
        var memoryStream = new MemoryStream();
        memoryStream.Write([0xEF, 0xBB, 0xBF]); // UTF-8 BOM
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        memoryStream.Write(bytes);
        // The stream is rewound so the caller reads from the BOM; left at the end, a read would
        // return nothing.
        memoryStream.Position = 0;

        // An explicit file name wins; otherwise the name comes from the title, or from "Documento"
        // when the title is null.
        var fileName = options.FileName ?? ExportResult.GenerateFileName(options.Title ?? "Documento", ExportFormat.Txt);
        _logger.LogDebug("TXT generado: {FileName}, {FieldCount} campos, layout {Layout}", fileName, columns.Count, options.Layout);

        return new ExportResult(memoryStream, ExportResult.GetContentType(ExportFormat.Txt), fileName);
    }

    private static void RenderLabelValue(
        StringBuilder sb,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        CultureInfo culture)
    {
        foreach (var col in columns)
        {
            var value = getValue(col.FieldId);
            var formatted = ValueFormatter.FormatAsText(value, col, culture);
            sb.AppendLine($"{col.DisplayName}: {formatted}");
        }
    }

    private static void RenderSections(
        StringBuilder sb,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        CultureInfo culture)
    {
        // Separate grouped from ungrouped
        var groupedColumns = columns.Where(c => c.GroupName != null).ToList();
        // Ungrouped columns keep the order they arrived in, which is not re-sorted below.
        var ungroupedColumns = columns.Where(c => c.GroupName == null).ToList();

        if (groupedColumns.Count == 0)
        {
            // No groups — fallback to LabelValue
            RenderLabelValue(sb, columns, getValue, culture);
            return;
        }

        // Group by GroupName, preserving GroupOrder
        var groups = groupedColumns
            .GroupBy(c => new { c.GroupName, c.GroupOrder })
            .OrderBy(g => g.Key.GroupOrder)
            .ThenBy(g => g.Key.GroupName);

        // Sections are keyed by name and group order together, so one name used with two
        // GroupOrder values gives two sections under the same heading. Sections sort by
        // GroupOrder, then name: group "B" at 1 prints before "A" at 2.
        foreach (var group in groups)
        {
            sb.AppendLine($"=== {group.Key.GroupName} ===");

            // Order sorts fields within a section, and ties keep their incoming order because
            // OrderBy is stable.
            var sorted = group.OrderBy(c => c.Order).ToList();
            foreach (var col in sorted)
            {
                var value = getValue(col.FieldId);
                var formatted = ValueFormatter.FormatAsText(value, col, culture);
                sb.AppendLine($"{col.DisplayName}: {formatted}");
            }

            sb.AppendLine();
        }

        // Ungrouped columns
        if (ungroupedColumns.Count > 0)
        {
            // The default section goes after every named group and, unlike them, gets no trailing
            // blank line.
            sb.AppendLine($"=== {DefaultGroupName} ===");
            foreach (var col in ungroupedColumns)
            {
                var value = getValue(col.FieldId);
                var formatted = ValueFormatter.FormatAsText(value, col, culture);
                sb.AppendLine($"{col.DisplayName}: {formatted}");
            }
        }
    }

    private static void RenderNarrative(
        StringBuilder sb,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        CultureInfo culture)
    {
        for (int i = 0; i < columns.Count; i++)
        {
            // Narrative uses the label-value line format but adds a blank line before every field
            // except the first, so the output has no trailing blank line.
            if (i > 0) sb.AppendLine(); // blank line between fields for readability

            var col = columns[i];
            var value = getValue(col.FieldId);
            var formatted = ValueFormatter.FormatAsText(value, col, culture);
            sb.AppendLine($"{col.DisplayName}: {formatted}");
        }
    }
}
