/*
 * Produces an OpenDocument text file from a list of column definitions and a value lookup. Each
 * field is laid out in one of three ways: as a two-column label/value table, as headed sections of
 * such tables, or as narrative paragraphs. Generate builds content.xml and styles.xml as strings
 * with XmlWriter, then hands both, plus an optional logo picture, to OdfPackageBuilder. Content
 * building writes the root and its namespaces, the fonts, the layout's automatic styles and then
 * the body, so every style name a renderer uses must have been emitted by the matching branch of
 * WriteAutomaticStyles. The styles part is the same for every export and sets an A4 page whose
 * 17cm text width matches the tables.
 */
using System.Xml;
using AlroMex.Core;
using AlroMex.Exporters.Odf;
using AlroMex.Models;
using Microsoft.Extensions.Logging;

namespace AlroMex.Exporters.Document;

/// <summary>
/// Keeps no state beyond the logger: each Generate call builds fresh XML strings and a fresh
/// package builder, so nothing carries over from one export to the next.
/// </summary>
internal class OdtExporter
{
    /// <summary>
    /// Used only for the single debug line written after a document is built.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Passed to OdfPackageBuilder as the package media type, which marks the result as an
    /// OpenDocument text document.
    /// </summary>
    private const string OdtMimeType = "application/vnd.oasis.opendocument.text";

    // OpenDocument namespaces
    private const string NsOffice = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private const string NsStyle = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private const string NsText = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private const string NsTable = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private const string NsFo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private const string NsSvg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    private const string NsDraw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    /// <summary>
    /// Needed because draw:image points at its picture through xlink attributes.
    /// </summary>
    private const string NsXLink = "http://www.w3.org/1999/xlink";

    /// <summary>
    /// Text color shared by the title, the section headings and the two named heading styles in
    /// styles.xml.
    /// </summary>
    private const string CorporateColor = "#2c3e50";

    /// <summary>
    /// Heading given to columns without a GroupName in the Sections layout. It is written only when
    /// at least one other column is grouped.
    /// </summary>
    private const string DefaultGroupName = "Otros datos";

    // Style names
    private const string StyleTitle = "P_Title";
    private const string StyleSectionHeading = "P_Section";
    private const string StyleSpacer = "P_Spacer";
    private const string StyleLabelBold = "P_Label";
    private const string StyleValueNormal = "P_Value";
    /// <summary>
    /// The two narrative styles are declared only when the layout is Narrative.
    /// </summary>
    private const string StyleNarrativeLabel = "P_NarLabel";
    private const string StyleNarrativeValue = "P_NarValue";
    /// <summary>
    /// The T_, TC_, P_Label and P_Value names are declared only by WriteLabelValueTableStyles, so
    /// every layout that renders a table must call it from WriteAutomaticStyles.
    /// </summary>
    private const string StyleTable = "T_Grid";
    private const string StyleTableColLabel = "T_ColLabel";
    private const string StyleTableColValue = "T_ColValue";
    private const string StyleCellLabel = "TC_Label";
    private const string StyleCellValue = "TC_Value";

    public OdtExporter(ILogger logger)
    {
        _logger = logger;
    }

    public ExportResult Generate(
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        DocumentOptions options)
    {
        // The culture is resolved once and reused for every field value.
        var culture = options.EffectiveCulture;

        var contentXml = BuildContentXml(columns, getValue, options, culture);
        var stylesXml = BuildStylesXml();

        var builder = new OdfPackageBuilder(OdtMimeType)
            .SetTitle(options.Title)
            .SetAuthor(options.Author)
            .SetContentXml(contentXml)
            .SetStylesXml(stylesXml);

        if (options.HeaderImage != null)
        {
            // The picture's path inside the package and the draw:image href in WriteHeaderImage
            // are both built as Pictures/logo plus the file extension. The two must stay identical
            // or the frame points at an entry that does not exist.
            var imagePath = $"Pictures/logo{options.HeaderImage.FileExtension}";
            builder.AddImage(imagePath, options.HeaderImage.Data, options.HeaderImage.MimeType);
        }

        var output = builder.Build();
        // An explicit FileName wins. Otherwise the name comes from the title, or from the fixed
        // fallback text when the title is null as well.
        var fileName = options.FileName ?? ExportResult.GenerateFileName(options.Title ?? "Documento", ExportFormat.Odt);

        _logger.LogDebug("ODT generado: {FileName}, {FieldCount} campos, layout {Layout}",
            fileName, columns.Count, options.Layout);

        return new ExportResult(output, ExportResult.GetContentType(ExportFormat.Odt), fileName);
    }

    // ======================================================================
    // Content XML generation
    // ======================================================================

    private string BuildContentXml(
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        DocumentOptions options,
        System.Globalization.CultureInfo culture)
    {
        // Renders into a MemoryStream through a StreamWriter whose UTF8Encoding(false) writes no
        // byte-order mark, so the decoded string does not begin with a U+FEFF character.
        using var ms = new MemoryStream();
        using var innerWriter = new StreamWriter(ms, new System.Text.UTF8Encoding(false));
        var xmlSettings = CreateXmlSettings();

        using (var writer = XmlWriter.Create(innerWriter, xmlSettings))
        {
            writer.WriteStartDocument();

            writer.WriteStartElement("office", "document-content", NsOffice);
            // Declares every prefix on the root element, so all children written later share one
            // set of declarations.
            WriteContentNamespaces(writer);
            // All root attributes must be written before the first child element starts, which is
            // why the version follows straight after the namespace declarations.
            writer.WriteAttributeString("office", "version", NsOffice, "1.2");

            // Font face declarations
            WriteFontFaceDecls(writer);

            // Automatic styles
            WriteAutomaticStyles(writer, options.Layout);

            // Body
            writer.WriteStartElement("office", "body", NsOffice);
            // office:text holds the whole visible body: the logo, then the title, then the
            // layout's blocks, in that order.
            writer.WriteStartElement("office", "text", NsOffice);

            // Logo
            if (options.HeaderImage != null)
            {
                WriteHeaderImage(writer, options.HeaderImage);
                // A spacer paragraph follows the logo and the title so the next block does not sit
                // directly against them. Each of the two is skipped entirely when its option is
                // null.
                WriteSpacer(writer);
            }

            // Title
            if (options.Title != null)
            {
                // Written as text:h with outline level 1, but styled with the automatic P_Title
                // style rather than a named heading style.
                WriteHeading(writer, options.Title, 1, StyleTitle);
                WriteSpacer(writer);
            }

            // Layout rendering
            switch (options.Layout)
            {
                // Must stay in step with the switch in WriteAutomaticStyles: any layout value
                // other than Sections and Narrative falls to the table rendering here and to the
                // table styles there.
                case DocumentLayout.Sections:
                    RenderSectionsLayout(writer, columns, getValue, culture);
                    break;
                case DocumentLayout.Narrative:
                    RenderNarrativeLayout(writer, columns, getValue, culture);
                    break;
                default:
                    RenderLabelValueLayout(writer, columns, getValue, culture);
                    break;
            }

            writer.WriteEndElement(); // office:text
            writer.WriteEndElement(); // office:body
            writer.WriteEndElement(); // office:document-content
            writer.WriteEndDocument();
        }

        // Runs only after the XmlWriter block has closed, which flushes its output into
        // innerWriter. Without this flush, characters still buffered in the StreamWriter would be
        // missing from ms.ToArray().
        innerWriter.Flush();
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WriteContentNamespaces(XmlWriter writer)
    {
        writer.WriteAttributeString("xmlns", "office", null, NsOffice);
        writer.WriteAttributeString("xmlns", "style", null, NsStyle);
        writer.WriteAttributeString("xmlns", "text", null, NsText);
        writer.WriteAttributeString("xmlns", "table", null, NsTable);
        writer.WriteAttributeString("xmlns", "fo", null, NsFo);
        writer.WriteAttributeString("xmlns", "svg", null, NsSvg);
        writer.WriteAttributeString("xmlns", "draw", null, NsDraw);
        writer.WriteAttributeString("xmlns", "xlink", null, NsXLink);
    }

    /// <summary>
    /// Each XML part carries its own font-face declarations. Styles refer to a face by its
    /// style:name, so the names written here must match the FontName values used by the paragraph
    /// styles.
    /// </summary>
    private static void WriteFontFaceDecls(XmlWriter writer)
    {
        writer.WriteStartElement("office", "font-face-decls", NsOffice);

        WriteFontFace(writer, "Calibri", "Calibri", "swiss");
        WriteFontFace(writer, "Arial", "Arial", "swiss");

        writer.WriteEndElement();
    }

    private static void WriteFontFace(XmlWriter writer, string name, string family, string generic)
    {
        writer.WriteStartElement("style", "font-face", NsStyle);
        writer.WriteAttributeString("style", "name", NsStyle, name);
        writer.WriteAttributeString("svg", "font-family", NsSvg, family);
        writer.WriteAttributeString("style", "font-family-generic", NsStyle, generic);
        writer.WriteAttributeString("style", "font-pitch", NsStyle, "variable");
        writer.WriteEndElement();
    }

    private static void WriteAutomaticStyles(XmlWriter writer, DocumentLayout layout)
    {
        // The title and spacer styles are written for every layout, because the body can contain a
        // title and spacers whichever layout is chosen.
        writer.WriteStartElement("office", "automatic-styles", NsOffice);

        // Common paragraph styles
        WriteParagraphStyle(writer, StyleTitle, new ParagraphStyleProps
        {
            FontName = "Calibri",
            FontSize = "18pt",
            FontWeight = "bold",
            Color = CorporateColor,
            MarginBottom = "0.4cm",
        });

        WriteParagraphStyle(writer, StyleSpacer, new ParagraphStyleProps
        {
            FontSize = "6pt",
            MarginBottom = "0.2cm",
        });

        // Sections needs the table styles too, since each section is rendered as a label/value
        // table. Narrative writes no table styles because it emits only paragraphs.
        switch (layout)
        {
            case DocumentLayout.Sections:
                WriteSectionsStyles(writer);
                WriteLabelValueTableStyles(writer);
                break;
            case DocumentLayout.Narrative:
                WriteNarrativeStyles(writer);
                break;
            default:
                WriteLabelValueTableStyles(writer);
                break;
        }

        writer.WriteEndElement(); // office:automatic-styles
    }

    private static void WriteSectionsStyles(XmlWriter writer)
    {
        WriteParagraphStyle(writer, StyleSectionHeading, new ParagraphStyleProps
        {
            FontName = "Calibri",
            FontSize = "14pt",
            FontWeight = "bold",
            Color = CorporateColor,
            MarginTop = "0.3cm",
            MarginBottom = "0.2cm",
        });
    }

    private static void WriteLabelValueTableStyles(XmlWriter writer)
    {
        // Table style
        writer.WriteStartElement("style", "style", NsStyle);
        writer.WriteAttributeString("style", "name", NsStyle, StyleTable);
        writer.WriteAttributeString("style", "family", NsStyle, "table");
        writer.WriteStartElement("style", "table-properties", NsStyle);
        // 17cm is the A4 width of 21cm less the 2cm left and right margins set in styles.xml. The
        // 5cm label column and 12cm value column below add up to the same 17cm.
        writer.WriteAttributeString("style", "width", NsStyle, "17cm");
        // The value margins aligns the table to span from the left page margin to the right one.
        writer.WriteAttributeString("table", "align", NsTable, "margins");
        writer.WriteEndElement();
        writer.WriteEndElement();

        // Column styles
        writer.WriteStartElement("style", "style", NsStyle);
        writer.WriteAttributeString("style", "name", NsStyle, StyleTableColLabel);
        writer.WriteAttributeString("style", "family", NsStyle, "table-column");
        writer.WriteStartElement("style", "table-column-properties", NsStyle);
        writer.WriteAttributeString("style", "column-width", NsStyle, "5cm");
        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.WriteStartElement("style", "style", NsStyle);
        writer.WriteAttributeString("style", "name", NsStyle, StyleTableColValue);
        writer.WriteAttributeString("style", "family", NsStyle, "table-column");
        writer.WriteStartElement("style", "table-column-properties", NsStyle);
        writer.WriteAttributeString("style", "column-width", NsStyle, "12cm");
        writer.WriteEndElement();
        writer.WriteEndElement();

        // Cell styles
        writer.WriteStartElement("style", "style", NsStyle);
        // The label and value cell styles carry identical padding and borders but are declared
        // under separate names.
        writer.WriteAttributeString("style", "name", NsStyle, StyleCellLabel);
        writer.WriteAttributeString("style", "family", NsStyle, "table-cell");
        writer.WriteStartElement("style", "table-cell-properties", NsStyle);
        writer.WriteAttributeString("fo", "padding", NsFo, "0.1cm");
        writer.WriteAttributeString("fo", "border", NsFo, "0.5pt solid #cccccc");
        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.WriteStartElement("style", "style", NsStyle);
        writer.WriteAttributeString("style", "name", NsStyle, StyleCellValue);
        writer.WriteAttributeString("style", "family", NsStyle, "table-cell");
        writer.WriteStartElement("style", "table-cell-properties", NsStyle);
        writer.WriteAttributeString("fo", "padding", NsFo, "0.1cm");
        writer.WriteAttributeString("fo", "border", NsFo, "0.5pt solid #cccccc");
        writer.WriteEndElement();
        writer.WriteEndElement();

        // Paragraph styles for table text
        WriteParagraphStyle(writer, StyleLabelBold, new ParagraphStyleProps
        {
            FontName = "Calibri",
            FontSize = "11pt",
            FontWeight = "bold",
        });

        WriteParagraphStyle(writer, StyleValueNormal, new ParagraphStyleProps
        {
            FontName = "Calibri",
            FontSize = "11pt",
        });
    }

    private static void WriteNarrativeStyles(XmlWriter writer)
    {
        // The label has no bottom margin so it sits directly above its value, while the 0.3cm
        // after each value paragraph separates one field from the next.
        WriteParagraphStyle(writer, StyleNarrativeLabel, new ParagraphStyleProps
        {
            FontName = "Calibri",
            FontSize = "11pt",
            FontWeight = "bold",
            MarginBottom = "0cm",
        });

        WriteParagraphStyle(writer, StyleNarrativeValue, new ParagraphStyleProps
        {
            FontName = "Calibri",
            FontSize = "11pt",
            MarginBottom = "0.3cm",
        });
    }

    private static void WriteParagraphStyle(XmlWriter writer, string name, ParagraphStyleProps props)
    {
        writer.WriteStartElement("style", "style", NsStyle);
        writer.WriteAttributeString("style", "name", NsStyle, name);
        writer.WriteAttributeString("style", "family", NsStyle, "paragraph");

        // Null props are left out, so a style sets only what its initializer gives.
        // paragraph-properties is written only when a margin is set.
        if (props.MarginTop != null || props.MarginBottom != null)
        {
            writer.WriteStartElement("style", "paragraph-properties", NsStyle);
            if (props.MarginTop != null)
                writer.WriteAttributeString("fo", "margin-top", NsFo, props.MarginTop);
            if (props.MarginBottom != null)
                writer.WriteAttributeString("fo", "margin-bottom", NsFo, props.MarginBottom);
            writer.WriteEndElement();
        }

        // Always written, even when it carries no attributes. For the spacer it holds only the 6pt
        // size, which keeps that blank line short.
        writer.WriteStartElement("style", "text-properties", NsStyle);
        if (props.FontName != null)
            writer.WriteAttributeString("style", "font-name", NsStyle, props.FontName);
        if (props.FontSize != null)
            writer.WriteAttributeString("fo", "font-size", NsFo, props.FontSize);
        if (props.FontWeight != null)
            writer.WriteAttributeString("fo", "font-weight", NsFo, props.FontWeight);
        if (props.Color != null)
            writer.WriteAttributeString("fo", "color", NsFo, props.Color);
        writer.WriteEndElement();

        writer.WriteEndElement();
    }

    // ======================================================================
    // Layout renderers
    // ======================================================================

    private static void RenderLabelValueLayout(
        XmlWriter writer,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        System.Globalization.CultureInfo culture)
    {
        // The plain label/value layout is a single table holding every column in the order
        // received.
        RenderFieldsAsTable(writer, columns, getValue, culture);
    }

    private static void RenderSectionsLayout(
        XmlWriter writer,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        System.Globalization.CultureInfo culture)
    {
        // Splits the columns on whether GroupName is set: grouped columns become headed sections,
        // and ungrouped ones are collected for a trailing section.
        var grouped = columns.Where(c => c.GroupName != null).ToList();
        var ungrouped = columns.Where(c => c.GroupName == null).ToList();

        // With no grouped column, the whole list goes into one table with no headings, so the
        // fallback heading never appears on its own.
        if (grouped.Count == 0)
        {
            RenderFieldsAsTable(writer, columns, getValue, culture);
            return;
        }

        // Groups are keyed on both name and GroupOrder, so one name used with two different orders
        // yields two sections with the same heading. Sections sort by GroupOrder, then by name.
        // For example, groups (B,1), (A,2) and (C,1) come out as (B,1), (C,1), (A,2).
        var groups = grouped
            .GroupBy(c => new { c.GroupName, c.GroupOrder })
            .OrderBy(g => g.Key.GroupOrder)
            .ThenBy(g => g.Key.GroupName);

        foreach (var group in groups)
        {
            // The null-forgiving operator holds here because grouped contains only columns whose
            // GroupName is non-null.
            WriteHeading(writer, group.Key.GroupName!, 2, StyleSectionHeading);

            // Inside a section, fields are sorted by their own Order, while the ungrouped fields
            // below keep the incoming list order.
            var groupColumns = group.OrderBy(c => c.Order).ToList();
            RenderFieldsAsTable(writer, groupColumns, getValue, culture);

            // Every grouped section ends with a spacer; the trailing ungrouped section gets none.
            WriteSpacer(writer);
        }

        if (ungrouped.Count > 0)
        {
            WriteHeading(writer, DefaultGroupName, 2, StyleSectionHeading);
            RenderFieldsAsTable(writer, ungrouped, getValue, culture);
        }
    }

    private static void RenderNarrativeLayout(
        XmlWriter writer,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        System.Globalization.CultureInfo culture)
    {
        // Each field becomes a label paragraph followed by zero or more value paragraphs, with no
        // table involved.
        foreach (var column in columns)
        {
            var formatted = ValueFormatter.FormatAsText(getValue(column.FieldId), column, culture);

            // Label paragraph
            WriteParagraph(writer, column.DisplayName + ":", StyleNarrativeLabel);

            // Value paragraph(s) — split on \n\n to create paragraph gaps
            var paragraphs = formatted.Replace("\r\n", "\n").Split(["\n\n"], StringSplitOptions.None);
            // CRLF is normalized first so Windows-style blank lines also split. For example,
            // "a\r\n\r\nb\nc" becomes "a\n\nb\nc" and splits into "a" and "b\nc", giving two
            // paragraphs, the second holding one line break. Three or more newlines leave a chunk
            // that starts with a newline, which Trim removes.
            foreach (var paragraph in paragraphs)
            {
                var trimmed = paragraph.Trim();
                // Chunks that are empty after trimming are dropped, so an empty value leaves only
                // the label paragraph.
                if (!string.IsNullOrEmpty(trimmed))
                {
                    WriteParagraphWithLineBreaks(writer, trimmed, StyleNarrativeValue);
                }
            }
        }
    }

    private static void RenderFieldsAsTable(
        XmlWriter writer,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        System.Globalization.CultureInfo culture)
    {
        // An empty list writes nothing at all, rather than a table with column definitions but no
        // rows.
        if (columns.Count == 0)
            return;

        writer.WriteStartElement("table", "table", NsTable);
        writer.WriteAttributeString("table", "name", NsTable, "DataTable");
        writer.WriteAttributeString("table", "style-name", NsTable, StyleTable);

        // Column definitions
        writer.WriteStartElement("table", "table-column", NsTable);
        // The two column elements pair with the two cells written in each row: first the 5cm label
        // column, then the 12cm value column.
        writer.WriteAttributeString("table", "style-name", NsTable, StyleTableColLabel);
        writer.WriteEndElement();

        writer.WriteStartElement("table", "table-column", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, StyleTableColValue);
        writer.WriteEndElement();

        foreach (var column in columns)
        {
            // Unlike the narrative layout, the formatted text goes into the value cell as a single
            // paragraph, without being split on newlines.
            var value = getValue(column.FieldId);
            var formatted = ValueFormatter.FormatAsText(value, column, culture);

            writer.WriteStartElement("table", "table-row", NsTable);

            // Label cell (bold)
            WriteTableCell(writer, column.DisplayName + ":", StyleCellLabel, StyleLabelBold);

            // Value cell
            WriteTableCell(writer, formatted, StyleCellValue, StyleValueNormal);

            writer.WriteEndElement(); // table-row
        }

        writer.WriteEndElement(); // table
    }

    // ======================================================================
    // ODT element writers
    // ======================================================================

    private static void WriteHeading(XmlWriter writer, string text, int outlineLevel, string styleName)
    {
        // The text goes through WriteString, so markup characters in a title or group name are
        // escaped rather than read as XML.
        writer.WriteStartElement("text", "h", NsText);
        writer.WriteAttributeString("text", "style-name", NsText, styleName);
        writer.WriteAttributeString("text", "outline-level", NsText, outlineLevel.ToString());
        writer.WriteString(text);
        writer.WriteEndElement();
    }

    private static void WriteParagraph(XmlWriter writer, string text, string styleName)
    {
        writer.WriteStartElement("text", "p", NsText);
        writer.WriteAttributeString("text", "style-name", NsText, styleName);
        writer.WriteString(text);
        writer.WriteEndElement();
    }

    private static void WriteParagraphWithLineBreaks(XmlWriter writer, string text, string styleName)
    {
        // Single newlines become text:line-break elements placed between lines, never before the
        // first line. For example, "b\nc" writes b, then a line break, then c, all inside one
        // paragraph.
        writer.WriteStartElement("text", "p", NsText);
        writer.WriteAttributeString("text", "style-name", NsText, styleName);

        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                writer.WriteStartElement("text", "line-break", NsText);
                writer.WriteEndElement();
            }
            writer.WriteString(lines[i]);
        }

        writer.WriteEndElement();
    }

    private static void WriteHeaderImage(XmlWriter writer, HeaderImage image)
    {
        // Uses the same path format as Generate when it adds the picture to the package.
        var imagePath = $"Pictures/logo{image.FileExtension}";

        // The frame is wrapped in a paragraph and anchored to it, so the logo sits in the text
        // flow at the top of the body.
        writer.WriteStartElement("text", "p", NsText);
        writer.WriteStartElement("draw", "frame", NsDraw);
        writer.WriteAttributeString("draw", "name", NsDraw, "Logo");
        // ODF lengths always take a dot as decimal separator, whatever the current culture is.
        writer.WriteAttributeString("svg", "width", NsSvg, FormattableString.Invariant($"{image.WidthCm}cm"));
        writer.WriteAttributeString("svg", "height", NsSvg, FormattableString.Invariant($"{image.HeightCm}cm"));
        writer.WriteAttributeString("text", "anchor-type", NsText, "paragraph");

        writer.WriteStartElement("draw", "image", NsDraw);
        // The href is the picture's path inside the package; type, show and actuate are fixed
        // values for an embedded picture.
        writer.WriteAttributeString("xlink", "href", NsXLink, imagePath);
        writer.WriteAttributeString("xlink", "type", NsXLink, "simple");
        writer.WriteAttributeString("xlink", "show", NsXLink, "embed");
        writer.WriteAttributeString("xlink", "actuate", NsXLink, "onLoad");
        writer.WriteEndElement(); // draw:image

        writer.WriteEndElement(); // draw:frame
        writer.WriteEndElement(); // text:p
    }

    private static void WriteSpacer(XmlWriter writer)
    {
        // An empty paragraph in the spacer style (6pt text, 0.2cm bottom margin) adds a small
        // vertical gap.
        writer.WriteStartElement("text", "p", NsText);
        writer.WriteAttributeString("text", "style-name", NsText, StyleSpacer);
        writer.WriteEndElement();
    }

    private static void WriteTableCell(XmlWriter writer, string text, string cellStyle, string paragraphStyle)
    {
        writer.WriteStartElement("table", "table-cell", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, cellStyle);
        // Declares the cell's content as text through office:value-type string.
        writer.WriteAttributeString("office", "value-type", NsOffice, "string");

        writer.WriteStartElement("text", "p", NsText);
        writer.WriteAttributeString("text", "style-name", NsText, paragraphStyle);
        writer.WriteString(text);
        writer.WriteEndElement();

        writer.WriteEndElement();
    }

    // ======================================================================
    // Styles.xml
    // ======================================================================

    private static string BuildStylesXml()
    {
        // Follows the same MemoryStream and BOM-less StreamWriter pattern as BuildContentXml, with
        // the same flush order after the XmlWriter block closes. Nothing here depends on the
        // export options.
        using var ms = new MemoryStream();
        using var innerWriter = new StreamWriter(ms, new System.Text.UTF8Encoding(false));
        var xmlSettings = CreateXmlSettings();

        using (var writer = XmlWriter.Create(innerWriter, xmlSettings))
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("office", "document-styles", NsOffice);
            writer.WriteAttributeString("xmlns", "office", null, NsOffice);
            writer.WriteAttributeString("xmlns", "style", null, NsStyle);
            writer.WriteAttributeString("xmlns", "fo", null, NsFo);
            writer.WriteAttributeString("xmlns", "svg", null, NsSvg);
            writer.WriteAttributeString("xmlns", "text", null, NsText);
            writer.WriteAttributeString("office", "version", NsOffice, "1.2");

            // Font face declarations
            writer.WriteStartElement("office", "font-face-decls", NsOffice);
            WriteFontFace(writer, "Calibri", "Calibri", "swiss");
            WriteFontFace(writer, "Arial", "Arial", "swiss");
            writer.WriteEndElement();

            // Default styles
            writer.WriteStartElement("office", "styles", NsOffice);

            // The default styles apply to any paragraph or table cell that does not set these
            // values itself: Calibri 11pt, plus a 115% line height for paragraphs.
            writer.WriteStartElement("style", "default-style", NsStyle);
            writer.WriteAttributeString("style", "family", NsStyle, "paragraph");
            writer.WriteStartElement("style", "paragraph-properties", NsStyle);
            writer.WriteAttributeString("fo", "line-height", NsFo, "115%");
            writer.WriteEndElement();
            writer.WriteStartElement("style", "text-properties", NsStyle);
            writer.WriteAttributeString("style", "font-name", NsStyle, "Calibri");
            writer.WriteAttributeString("fo", "font-size", NsFo, "11pt");
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteStartElement("style", "default-style", NsStyle);
            writer.WriteAttributeString("style", "family", NsStyle, "table-cell");
            writer.WriteStartElement("style", "text-properties", NsStyle);
            writer.WriteAttributeString("style", "font-name", NsStyle, "Calibri");
            writer.WriteAttributeString("fo", "font-size", NsFo, "11pt");
            writer.WriteEndElement();
            writer.WriteEndElement();

            // Named heading styles
            WriteNamedHeadingStyle(writer, "Heading_20_1", "heading", 1, "18pt");
            WriteNamedHeadingStyle(writer, "Heading_20_2", "heading", 2, "14pt");

            writer.WriteEndElement(); // office:styles

            // Automatic page layout (A4)
            writer.WriteStartElement("office", "automatic-styles", NsOffice);
            // The page layout name pm1 is referenced by the master page below, so renaming one
            // requires renaming the other. A4 is 21cm by 29.7cm, and the 2cm margins on each side
            // leave the 17cm text width that the tables use.
            writer.WriteStartElement("style", "page-layout", NsStyle);
            writer.WriteAttributeString("style", "name", NsStyle, "pm1");
            writer.WriteStartElement("style", "page-layout-properties", NsStyle);
            writer.WriteAttributeString("fo", "page-width", NsFo, "21cm");
            writer.WriteAttributeString("fo", "page-height", NsFo, "29.7cm");
            writer.WriteAttributeString("fo", "margin-top", NsFo, "2cm");
            writer.WriteAttributeString("fo", "margin-bottom", NsFo, "2cm");
            writer.WriteAttributeString("fo", "margin-left", NsFo, "2cm");
            writer.WriteAttributeString("fo", "margin-right", NsFo, "2cm");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();

            // Master styles
            writer.WriteStartElement("office", "master-styles", NsOffice);
            // The master page named Default applies the pm1 page layout.
            writer.WriteStartElement("style", "master-page", NsStyle);
            writer.WriteAttributeString("style", "name", NsStyle, "Default");
            writer.WriteAttributeString("style", "page-layout-name", NsStyle, "pm1");
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteEndElement(); // office:document-styles
            writer.WriteEndDocument();
        }

        innerWriter.Flush();
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WriteNamedHeadingStyle(XmlWriter writer, string name,
        string parentStyleName, int outlineLevel, string fontSize)
    {
        // Writes a named paragraph style with a default outline level, 0.4cm top and 0.2cm bottom
        // margins, and bold CorporateColor text. Only the font size differs between the two calls:
        // 18pt for level 1 and 14pt for level 2.
        writer.WriteStartElement("style", "style", NsStyle);
        writer.WriteAttributeString("style", "name", NsStyle, name);
        writer.WriteAttributeString("style", "family", NsStyle, "paragraph");
        writer.WriteAttributeString("style", "default-outline-level", NsStyle, outlineLevel.ToString());
        writer.WriteStartElement("style", "paragraph-properties", NsStyle);
        writer.WriteAttributeString("fo", "margin-top", NsFo, "0.4cm");
        writer.WriteAttributeString("fo", "margin-bottom", NsFo, "0.2cm");
        writer.WriteEndElement();
        writer.WriteStartElement("style", "text-properties", NsStyle);
        writer.WriteAttributeString("fo", "font-size", NsFo, fontSize);
        writer.WriteAttributeString("fo", "font-weight", NsFo, "bold");
        writer.WriteAttributeString("fo", "color", NsFo, CorporateColor);
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    // ======================================================================
    // Helper types
    // ======================================================================

    private static XmlWriterSettings CreateXmlSettings()
    {
        // Both XML parts are written with these settings: indented output with the XML declaration
        // kept at the top.
        return new XmlWriterSettings
        {
            Indent = true,
            Encoding = new System.Text.UTF8Encoding(false),
            OmitXmlDeclaration = false,
        };
    }

    /// <summary>
    /// Every field is optional. WriteParagraphStyle writes an attribute only for the non-null
    /// fields, so each initializer sets just what its style needs.
    /// </summary>
    private struct ParagraphStyleProps
    {
        public string? FontName;
        public string? FontSize;
        public string? FontWeight;
        public string? Color;
        public string? MarginTop;
        public string? MarginBottom;
    }
}
