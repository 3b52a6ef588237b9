using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlroMex.Core;
using AlroMex.Models;
using Microsoft.Extensions.Logging;
using OfficeIMO.Word;

namespace AlroMex.Exporters.Document;

/// <summary>
/// Generador de documentos Word usando OfficeIMO.Word.
/// </summary>
/// <remarks>
/// <para>CultureInfo configurable para fechas y decimales.</para>
/// <para>Celdas vacias/null se respetan sin fallo.</para>
/// </remarks>
internal class DocxExporter
{
    private readonly ILogger _logger;
    private const string CorporateColor = "2c3e50";
    private const string DefaultGroupName = "Otros datos";

    public DocxExporter(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Genera un documento Word desde columnas logicas aplicando el layout seleccionado.
    /// </summary>
    public ExportResult Generate(
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        DocumentOptions options)
    {
        var culture = options.EffectiveCulture;

        using var document = WordDocument.Create();

        SetDocumentProperties(document, options);

        if (options.HeaderImage is not null)
        {
            InsertHeaderImage(document, options.HeaderImage);
        }

        if (options.Title is not null)
        {
            var titleParagraph = document.AddParagraph(options.Title);
            titleParagraph.Style = WordParagraphStyles.Heading1;
            titleParagraph.ColorHex = CorporateColor;
            document.AddParagraph();
        }

        switch (options.Layout)
        {
            case DocumentLayout.LabelValue:
                RenderLabelValueLayout(document, columns, getValue, culture);
                break;
            case DocumentLayout.Sections:
                RenderSectionsLayout(document, columns, getValue, culture);
                break;
            case DocumentLayout.Narrative:
                RenderNarrativeLayout(document, columns, getValue, culture);
                break;
            default:
                RenderLabelValueLayout(document, columns, getValue, culture);
                break;
        }

        // The stream is not disposed here because ownership passes to the ExportResult, and it is
        // rewound so it can be read from the start.
        var stream = new MemoryStream();
        document.Save(stream);
        stream.Position = 0;

        // An explicit file name wins; otherwise the name is derived from the title, falling back
        // to "Documento".
        var fileName = options.FileName
                       ?? ExportResult.GenerateFileName(options.Title ?? "Documento", ExportFormat.Docx);

        _logger.LogDebug("Word generado: {FileName}, {FieldCount} campos, layout {Layout}",
            fileName, columns.Count, options.Layout);

        return new ExportResult(stream, ExportResult.GetContentType(ExportFormat.Docx), fileName);
    }

    /// <summary>
    /// Inserta la imagen de cabecera con su tamano configurable en cm.
    /// </summary>
    /// <param name="document">Documento Word OfficeIMO.</param>
    /// <param name="image">Imagen de cabecera con tamano y bytes.</param>
    private static void InsertHeaderImage(WordDocument document, HeaderImage image)
    {
        // The stream wraps the image bytes and is disposed when this method returns, so AddImage
        // must have read it by then.
        using var stream = new MemoryStream(image.Data);

        // At 96 DPI one inch is 96 px and 2.54 cm, so 1 cm is about 37.8 px; a 5 cm by 2 cm image
        // becomes 189 by 75.6 px.
        const double cmToPx = 37.8; // 1 cm = ~37.8 px a 96 DPI
        double widthPx = image.WidthCm * cmToPx;
        double heightPx = image.HeightCm * cmToPx;

        var paragraph = document.AddParagraph();
        paragraph.AddImage(stream, image.MimeType, widthPx, heightPx);

        document.AddParagraph();
    }

    private static void SetDocumentProperties(WordDocument document, DocumentOptions options)
    {
        if (options.Title is not null)
            document.BuiltinDocumentProperties.Title = options.Title;
        if (options.Author is not null)
            document.BuiltinDocumentProperties.Creator = options.Author;
    }

    /// <summary>
    /// Layout LabelValue: tabla Etiqueta-Valor con todas las columnas.
    /// </summary>
    private static void RenderLabelValueLayout(
        WordDocument document,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        CultureInfo culture)
    {
        RenderFieldsAsTable(document, columns, getValue, culture);
    }

    /// <summary>
    /// Layout Sections: agrupa por GroupName en secciones con cabecera Heading2,
    /// ordenadas por GroupOrder y luego GroupName, y ordena dentro de cada grupo por Order asc.
    /// Columnas sin GroupName van en "Otros datos".
    /// </summary>
    private static void RenderSectionsLayout(
        WordDocument document,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        CultureInfo culture)
    {
        var groupedColumns = columns.Where(c => c.GroupName != null).ToList();
        var ungroupedColumns = columns.Where(c => c.GroupName == null).ToList();

        // When no column has a group, the layout falls back to a single table without any section
        // heading.
        if (groupedColumns.Count == 0)
        {
            RenderFieldsAsTable(document, columns, getValue, culture);
            return;
        }

        // Grouping on both name and order means one name with two different GroupOrder values
        // yields two separate sections.
        foreach (var group in groupedColumns
            .GroupBy(c => new { c.GroupName, c.GroupOrder })
            .OrderBy(g => g.Key.GroupOrder)
            .ThenBy(g => g.Key.GroupName))
        {
            var heading = document.AddParagraph(group.Key.GroupName);
            heading.Style = WordParagraphStyles.Heading2;
            heading.ColorHex = CorporateColor;

            var sortedColumns = group.OrderBy(c => c.Order).ToList();
            RenderFieldsAsTable(document, sortedColumns, getValue, culture);

            document.AddParagraph();
        }

        // Ungrouped columns always come last, under the fixed heading, in their incoming order.
        if (ungroupedColumns.Count > 0)
        {
            var heading = document.AddParagraph(DefaultGroupName);
            heading.Style = WordParagraphStyles.Heading2;
            heading.ColorHex = CorporateColor;
            RenderFieldsAsTable(document, ungroupedColumns, getValue, culture);
        }
    }

    /// <summary>
    /// Layout Narrative: un parrafo por linea de cada campo en el orden de las columnas,
    /// con la etiqueta en negrita delante de la primera linea. Lineas vacias se omiten.
    /// </summary>
    private static void RenderNarrativeLayout(
        WordDocument document,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        CultureInfo culture)
    {
        foreach (var col in columns)
        {
            var value = getValue(col.FieldId);
            var formatted = ValueFormatter.FormatAsText(value, col, culture);

            var normalizedText = formatted.Replace("\r\n", "\n");
            // A blank line splits a field into paragraphs; single line breaks inside a paragraph
            // become separate Word paragraphs.
            var paragraphs = normalizedText.Split(new[] { "\n\n" }, StringSplitOptions.None);
            var labelWritten = false;

            for (int pi = 0; pi < paragraphs.Length; pi++)
            {
                var paragraphText = paragraphs[pi].Trim();
                if (string.IsNullOrEmpty(paragraphText))
                    continue;

                var lines = paragraphText.Split('\n');
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    if (string.IsNullOrEmpty(trimmedLine))
                        continue;

                    var p = document.AddParagraph();

                    // The label goes before the first line written for the field only, even when
                    // a later line repeats it or the text begins with a blank line.
                    if (!labelWritten)
                    {
                        labelWritten = true;
                        p.AddFormattedText(col.DisplayName + ": ", bold: true)
                            .SetFontFamily("Calibri")
                            .SetFontSize(11);
                    }

                    p.AddText(trimmedLine)
                        .SetFontFamily("Calibri")
                        .SetFontSize(11);
                }
            }
        }
    }

    /// <summary>
    /// Helper interno: renderiza un conjunto de columnas como tabla Etiqueta-Valor.
    /// </summary>
    private static void RenderFieldsAsTable(
        WordDocument document,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        CultureInfo culture)
    {
        // An empty column list adds no table at all, since a table with zero rows is not created.
        if (columns.Count == 0)
            return;

        // The table is created with one row per column up front, so row i always exists for column
        // i.
        var table = document.AddTable(columns.Count, 2, WordTableStyle.TableGrid);

        for (int i = 0; i < columns.Count; i++)
        {
            var col = columns[i];
            var value = getValue(col.FieldId);
            var formatted = ValueFormatter.FormatAsText(value, col, culture);

            // Etiqueta en negrita
            var labelCell = table.Rows[i].Cells[0];
            var labelParagraph = labelCell.Paragraphs[0];
            labelParagraph.Text = col.DisplayName + ":";
            labelParagraph.Bold = true;
            labelParagraph.FontFamily = "Calibri";
            labelParagraph.FontSize = 11;

            // Celda vacia se respeta sin fallo
            var valueCell = table.Rows[i].Cells[1];
            var valueParagraph = valueCell.Paragraphs[0];
            valueParagraph.Text = formatted;
            valueParagraph.FontFamily = "Calibri";
            valueParagraph.FontSize = 11;
        }
    }
}
