/*
 * Builds an OpenDocument spreadsheet in memory from column definitions and a sequence of row
 * accessors, where each accessor returns a cell value for a column's FieldId. Generate writes
 * content.xml and styles.xml as strings, then hands them and an optional header image to
 * OdfPackageBuilder, which produces the stream returned in an ExportResult. In content.xml the
 * number formats and cell styles are written before the table rows. The rows refer to those styles
 * only by name, so the naming helpers near the end must produce exactly the names the style
 * writers emitted. Subtotal and group-header rows, and their styles, appear only when the options
 * and columns call for them.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using AlroMex.Core;
using AlroMex.Models;
using AlroMex.Exporters.Odf;
using Microsoft.Extensions.Logging;

namespace AlroMex.Exporters.Tabular;

/// <summary>
/// Exportador ODS sin dependencias externas.
/// Genera documentos ODF Spreadsheet completamente válidos
/// usando manipulación directa de XML siguiendo el estándar OASIS ODF 1.2.
/// No requiere ClosedXML, SpreadsheetGear ni ningún paquete Open Source.
/// </summary>
internal class OdsExporter
{
    /// <summary>
    /// Used only for debug messages that report the file name, the column count and the number of
    /// rows written.
    /// </summary>
    private readonly ILogger _logger;

    // Namespaces ODF
    private const string OdsMimeType = "application/vnd.oasis.opendocument.spreadsheet";
    /// <summary>
    /// ODF namespace URIs. Each is bound to its usual prefix on the root elements of content.xml
    /// and styles.xml, and every element and attribute below is written with one of them.
    /// </summary>
    private const string NsOffice = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private const string NsStyle = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private const string NsText = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private const string NsTable = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private const string NsFo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private const string NsNumber = "urn:oasis:names:tc:opendocument:xmlns:datastyle:1.0";
    private const string NsSvg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0";
    private const string NsDraw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private const string NsXLink = "http://www.w3.org/1999/xlink";

    // Colores de la paleta del export
    private const string HeaderBgColor = "#2c3e50";
    /// <summary>
    /// ceHeader falls back to this color and to HeaderBgColor when the options carry no
    /// TabularStyle, or when the style leaves the header colors null.
    /// </summary>
    private const string HeaderFgColor = "#ffffff";
    /// <summary>
    /// Used for the bottom border of both header cell styles, whatever the TabularStyle says.
    /// </summary>
    private const string HeaderBorderColor = "#7f8c8d";
    private const string GroupHeaderBgColor = "#34495e";
    private const string GroupHeaderFgColor = "#ffffff";
    /// <summary>
    /// Subtotal and grand-total colors are fixed; no TabularStyle setting changes them.
    /// </summary>
    private const string SubtotalBgColor = "#d5dbdb";
    private const string GrandTotalBgColor = "#2c3e50";
    private const string GrandTotalFgColor = "#ffffff";

    /// <summary>
    /// The logger is stored as given and used for debug output in Generate, WriteTable and
    /// WriteDataRowsWithSubtotals.
    /// </summary>
    public OdsExporter(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns the finished package as a stream with the ODS content type. The row sequence is
    /// enumerated during this call while content.xml is built, so a lazy source is read here and
    /// not later. The whole document is held in memory as strings before packaging.
    /// </summary>
    public ExportResult Generate(
        List<ColumnDefinition> columns,
        IEnumerable<Func<string, object>> rows,
        TabularOptions options)
    {
        var culture = options.EffectiveCulture;
        // The set of data types present decides whether the shared integer, date, date-time, time
        // and boolean formats and styles are written at all.
        var usedTypes = ResolveUsedTypes(columns);
        // Subtotals need both a configuration and at least one column whose Subtotal is not None.
        // A configuration with no such column gives plain rows and no grand total.
        var hasSubtotals = options.Subtotals != null && columns.Any(c => c.Subtotal != SubtotalType.None);
        // GroupHeaderHelper decides from the columns alone whether a group header row and its
        // styles are emitted.
        var hasGroupHeaders = GroupHeaderHelper.HasGroupHeaders(columns);

        // content.xml references the header image path and the Default master page, which
        // styles.xml and the package builder must then supply under those exact names.
        var contentXml = BuildContentXml(columns, rows, options, culture, usedTypes, hasSubtotals, hasGroupHeaders);
        var stylesXml = BuildStylesXml();

        // Ensamblar el paquete ODS
        var builder = new OdfPackageBuilder(OdsMimeType)
            .SetTitle(options.SheetName)
            .SetContentXml(contentXml)
            .SetStylesXml(stylesXml);

        // The image path here must match the href that WriteTableShapesImage writes. Both build
        // Pictures/logo plus the file extension.
        if (options.HeaderImage != null)
        {
            var imagePath = $"Pictures/logo{options.HeaderImage.FileExtension}";
            builder.AddImage(imagePath, options.HeaderImage.Data, options.HeaderImage.MimeType);
        }

        var stream = builder.Build();

        // An explicit FileName wins; otherwise a name is generated from the sheet name for the ODS
        // format.
        var fileName = options.FileName
                       ?? ExportResult.GenerateFileName(options.SheetName, ExportFormat.Ods);

        _logger.LogDebug("ODS generado: {FileName}, {ColCount} columnas",
            fileName, columns.Count);

        return new ExportResult(
            stream,
            ExportResult.GetContentType(ExportFormat.Ods),
            fileName);
    }

    // ========================================================================
    // Construcción del content.xml
    // ========================================================================

    private string BuildContentXml(
        List<ColumnDefinition> columns,
        IEnumerable<Func<string, object>> rows,
        TabularOptions options,
        CultureInfo culture,
        HashSet<ExportDataType> usedTypes,
        bool hasSubtotals,
        bool hasGroupHeaders)
    {
        // Both streams are disposed when the method returns. The XmlWriter's own using block ends
        // before sw.Flush and ToArray, so all buffered XML reaches the memory stream first.
        using var ms = new MemoryStream();
        // UTF-8 without a byte-order mark, so the decoded string does not start with a BOM
        // character.
        using var sw = new StreamWriter(ms, new UTF8Encoding(false));

        var settings = CreateXmlSettings();

        // XmlWriterSettings.CloseOutput is false by default, so disposing this writer leaves sw
        // open for the Flush below.
        using (var writer = XmlWriter.Create(sw, settings))
        {
            writer.WriteStartDocument();

            // Elemento raíz office:document-content
            writer.WriteStartElement("office", "document-content", NsOffice);
            // The draw and xlink prefixes are declared only when a header image exists. That is
            // the same condition under which WriteTableShapesImage writes draw:frame and the xlink
            // attributes.
            WriteContentNamespaces(writer, options.HeaderImage != null);
            writer.WriteAttributeString("office", "version", NsOffice, "1.2");

            // Font declarations
            WriteFontFaceDecls(writer);

            // Automatic styles
            WriteAutomaticStyles(writer, columns, culture, usedTypes, hasSubtotals, hasGroupHeaders, options);

            // Body
            writer.WriteStartElement("office", "body", NsOffice);
            writer.WriteStartElement("office", "spreadsheet", NsOffice);

            // Rows are enumerated here, after all automatic styles are written. The styles
            // therefore come only from column definitions and options, never from data values.
            WriteTable(writer, columns, rows, options, culture, hasSubtotals, hasGroupHeaders);

            writer.WriteEndElement(); // office:spreadsheet
            writer.WriteEndElement(); // office:body
            writer.WriteEndElement(); // office:document-content

            writer.WriteEndDocument();
        }

        // Flush moves the StreamWriter's remaining buffer into ms; without it ToArray could miss
        // the end of the document.
        sw.Flush();
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Declares the prefixes as xmlns attributes on the root element, so later elements written
    /// with the same URIs reuse these prefixes instead of redeclaring them.
    /// </summary>
    private static void WriteContentNamespaces(XmlWriter writer, bool includeDrawNamespaces)
    {
        writer.WriteAttributeString("xmlns", "office", null, NsOffice);
        writer.WriteAttributeString("xmlns", "style", null, NsStyle);
        writer.WriteAttributeString("xmlns", "text", null, NsText);
        writer.WriteAttributeString("xmlns", "table", null, NsTable);
        writer.WriteAttributeString("xmlns", "fo", null, NsFo);
        writer.WriteAttributeString("xmlns", "number", null, NsNumber);
        writer.WriteAttributeString("xmlns", "svg", null, NsSvg);
        if (includeDrawNamespaces)
        {
            writer.WriteAttributeString("xmlns", "draw", null, NsDraw);
            writer.WriteAttributeString("xmlns", "xlink", null, NsXLink);
        }
    }

    /// <summary>
    /// Declares a single font face named Arial. styles.xml declares the same face and uses it as
    /// the default cell font.
    /// </summary>
    private static void WriteFontFaceDecls(XmlWriter writer)
    {
        writer.WriteStartElement("office", "font-face-decls", NsOffice);

        writer.WriteStartElement("style", "font-face", NsStyle);
        writer.WriteAttributeString("style", "name", NsStyle, "Arial");
        writer.WriteAttributeString("svg", "font-family", NsSvg, "Arial");
        writer.WriteAttributeString("style", "font-family-generic", NsStyle, "swiss");
        writer.WriteAttributeString("style", "font-pitch", NsStyle, "variable");
        writer.WriteEndElement();

        writer.WriteEndElement(); // office:font-face-decls
    }

    // ========================================================================
    // Automatic styles — el corazón del motor open source
    // ========================================================================

    private void WriteAutomaticStyles(
        XmlWriter writer,
        List<ColumnDefinition> columns,
        CultureInfo culture,
        HashSet<ExportDataType> usedTypes,
        bool hasSubtotals,
        bool hasGroupHeaders,
        TabularOptions? options = null)
    {
        // style is null when options is null or carries no Style. Each style writer below then
        // falls back to fixed defaults.
        var style = options?.Style;
        // Data styles are written before the cell styles that name them through data-style-name.
        // Column and row styles are also written before the table content that refers to them as
        // co{i} and ro names.
        writer.WriteStartElement("office", "automatic-styles", NsOffice);

        // 1. Data styles (number formats)
        WriteNumberFormats(writer, columns, culture, usedTypes);

        // 2. Table style
        WriteTableStyle(writer);

        // 3. Column styles
        WriteColumnStyles(writer, columns, options);

        // 4. Row styles
        WriteRowStyles(writer, hasSubtotals, hasGroupHeaders, style);

        // 5. Cell styles
        WriteCellStyles(writer, columns, usedTypes, hasSubtotals, hasGroupHeaders, style);

        writer.WriteEndElement(); // office:automatic-styles
    }

    // ------------------------------------------------------------------
    // Number formats (data styles)
    // ------------------------------------------------------------------

    private static void WriteNumberFormats(
        XmlWriter writer,
        List<ColumnDefinition> columns,
        CultureInfo culture,
        HashSet<ExportDataType> usedTypes)
    {
        // Integer format
        if (usedTypes.Contains(ExportDataType.Integer))
            WriteIntegerNumberFormat(writer);

        // Decimal formats (por cada decimals único encontrado)
        var usedDecimals = new HashSet<int>();
        // Decimal and Percentage share usedDecimals. Percentages are keyed as 2000 plus their
        // decimals so the two kinds do not suppress each other. With a Decimal column and a
        // Percentage column both at 2 decimals, the set receives 2 and 2002, and both NDec2 and
        // NPct2 are written.
        var usedCurrencies = new HashSet<string>();
        // Looping over columns rather than usedTypes lets each distinct decimals count, or each
        // distinct currency key, produce one style. WriteCellStyles repeats this loop with the
        // same keys so every NDec, NCur and NPct name gets a matching cell style.
        foreach (var col in columns)
        {
            switch (col.DataType)
            {
                case ExportDataType.Decimal:
                    if (usedDecimals.Add(col.Decimals))
                        WriteDecimalNumberFormat(writer, col.Decimals);
                    break;
                // A column without its own CurrencySymbol takes the culture's symbol, and its key
                // is the decimals alone. All such columns with equal decimals therefore share one
                // style and one symbol.
                case ExportDataType.Currency:
                    // Una moneda por decimales y símbolo, para que cada columna muestre el suyo
                    if (usedCurrencies.Add(CurrencyStyleKey(col)))
                        WriteCurrencyNumberFormat(writer, col.Decimals,
                            col.CurrencySymbol ?? culture.NumberFormat.CurrencySymbol, CurrencyStyleKey(col));
                    break;
                case ExportDataType.Percentage:
                    if (usedDecimals.Add(2000 + col.Decimals))
                        WritePercentageNumberFormat(writer, col.Decimals);
                    break;
            }
        }

        // Date format
        if (usedTypes.Contains(ExportDataType.Date))
            WriteDateFormat(writer, culture);

        // DateTime format
        if (usedTypes.Contains(ExportDataType.DateTime))
            WriteDateTimeFormat(writer, culture);

        // Time format
        if (usedTypes.Contains(ExportDataType.Time))
            WriteTimeFormat(writer);
    }

    /// <summary>
    /// NInt shows whole numbers with thousands grouping and at least one integer digit, so zero
    /// shows as 0 rather than empty.
    /// </summary>
    private static void WriteIntegerNumberFormat(XmlWriter writer)
    {
        writer.WriteStartElement("number", "number-style", NsNumber);
        writer.WriteAttributeString("style", "name", NsStyle, "NInt");

        writer.WriteStartElement("number", "number", NsNumber);
        writer.WriteAttributeString("number", "decimal-places", NsNumber, "0");
        writer.WriteAttributeString("number", "min-integer-digits", NsNumber, "1");
        writer.WriteAttributeString("number", "grouping", NsNumber, "true");
        writer.WriteEndElement();

        writer.WriteEndElement();
    }

    /// <summary>
    /// Named NDec plus the decimals, for example NDec2 for two places. The same name is rebuilt
    /// separately in WriteCellStyles and ResolveDataStyleName, so all three must agree.
    /// </summary>
    private static void WriteDecimalNumberFormat(XmlWriter writer, int decimals)
    {
        writer.WriteStartElement("number", "number-style", NsNumber);
        writer.WriteAttributeString("style", "name", NsStyle, $"NDec{decimals}");

        writer.WriteStartElement("number", "number", NsNumber);
        writer.WriteAttributeString("number", "decimal-places", NsNumber, decimals.ToString());
        writer.WriteAttributeString("number", "min-integer-digits", NsNumber, "1");
        writer.WriteAttributeString("number", "grouping", NsNumber, "true");
        writer.WriteEndElement();

        writer.WriteEndElement();
    }

    /// <summary>
    /// Named NCur plus the key from CurrencyStyleKey. The display is the grouped amount, a literal
    /// space, then the symbol, so the symbol always follows the amount here whatever the culture's
    /// own currency pattern.
    /// </summary>
    private static void WriteCurrencyNumberFormat(XmlWriter writer, int decimals, string currencySymbol, string styleKey)
    {
        writer.WriteStartElement("number", "currency-style", NsNumber);
        writer.WriteAttributeString("style", "name", NsStyle, $"NCur{styleKey}");

        // Parte numérica
        writer.WriteStartElement("number", "number", NsNumber);
        writer.WriteAttributeString("number", "decimal-places", NsNumber, decimals.ToString());
        writer.WriteAttributeString("number", "min-integer-digits", NsNumber, "1");
        writer.WriteAttributeString("number", "grouping", NsNumber, "true");
        writer.WriteEndElement();

        // Separador
        writer.WriteStartElement("number", "text", NsNumber);
        writer.WriteString(" ");
        writer.WriteEndElement();

        // Símbolo de moneda
        writer.WriteStartElement("number", "currency-symbol", NsNumber);
        writer.WriteString(currencySymbol);
        writer.WriteEndElement();

        writer.WriteEndElement();
    }

    /// <summary>
    /// The number part has no grouping and is followed by the literal text ' %'. An ODF percentage
    /// style shows the stored value multiplied by 100, which is why WritePercentageCell stores a
    /// ratio.
    /// </summary>
    private static void WritePercentageNumberFormat(XmlWriter writer, int decimals)
    {
        writer.WriteStartElement("number", "percentage-style", NsNumber);
        writer.WriteAttributeString("style", "name", NsStyle, $"NPct{decimals}");

        writer.WriteStartElement("number", "number", NsNumber);
        writer.WriteAttributeString("number", "decimal-places", NsNumber, decimals.ToString());
        writer.WriteAttributeString("number", "min-integer-digits", NsNumber, "1");
        writer.WriteEndElement();

        writer.WriteStartElement("number", "text", NsNumber);
        writer.WriteString(" %");
        writer.WriteEndElement();

        writer.WriteEndElement();
    }

    /// <summary>
    /// Only the order of day, month and year is taken from the culture's ShortDatePattern. The
    /// separator between them is set in WriteDateComponents.
    /// </summary>
    private static void WriteDateFormat(XmlWriter writer, CultureInfo culture)
    {
        writer.WriteStartElement("number", "date-style", NsNumber);
        writer.WriteAttributeString("style", "name", NsStyle, "NDate");

        // Convertir DateTimeFormat .NET a componentes OpenDocument
        var pattern = culture.DateTimeFormat.ShortDatePattern;
        WriteDateComponents(writer, pattern, includeTime: false);

        writer.WriteEndElement();
    }

    /// <summary>
    /// Uses the same date part as NDate followed by hours and minutes. Seconds stored in the cell
    /// value are not shown by this format.
    /// </summary>
    private static void WriteDateTimeFormat(XmlWriter writer, CultureInfo culture)
    {
        writer.WriteStartElement("number", "date-style", NsNumber);
        writer.WriteAttributeString("style", "name", NsStyle, "NDateTime");

        var pattern = culture.DateTimeFormat.ShortDatePattern;
        WriteDateComponents(writer, pattern, includeTime: true);

        writer.WriteEndElement();
    }

    /// <summary>
    /// NTime shows hours and minutes in long form with no seconds. Unlike the date styles, it does
    /// not consult the culture.
    /// </summary>
    private static void WriteTimeFormat(XmlWriter writer)
    {
        writer.WriteStartElement("number", "time-style", NsNumber);
        writer.WriteAttributeString("style", "name", NsStyle, "NTime");

        writer.WriteStartElement("number", "hours", NsNumber);
        writer.WriteAttributeString("number", "style", NsNumber, "long");
        writer.WriteEndElement();

        writer.WriteStartElement("number", "text", NsNumber);
        writer.WriteString(":");
        writer.WriteEndElement();

        writer.WriteStartElement("number", "minutes", NsNumber);
        writer.WriteAttributeString("number", "style", NsNumber, "long");
        writer.WriteEndElement();

        writer.WriteEndElement();
    }

    /// <summary>
    /// Convierte un DateTimeFormat.NET pattern a componentes ODF.
    /// Ejemplos: "dd/MM/yyyy" → day, text(/), month, text(/), year
    ///           "yyyy-MM-dd" → year, text(/), month, text(/), day
    /// </summary>
    private static void WriteDateComponents(XmlWriter writer, string pattern, bool includeTime)
    {
        // Parse the pattern into components
        var components = new List<(char type, int pos)>();
        // Walks the pattern case-insensitively and keeps only d, m and y characters, recording a
        // type only when it differs from the last one kept. Tracing dd/MM/yyyy: d at 0 is added, d
        // at 1 is skipped, the slash is ignored, M at 3 lowercases to m and is added, and y at 6
        // is added. Literal characters in the pattern are never copied.
        for (int i = 0; i < pattern.Length; i++)
        {
            var ch = char.ToLower(pattern[i]);
            if (ch is 'd' or 'm' or 'y')
            {
                // Solo registrar si no es duplicado consecutivo (dd es el mismo componente)
                if (components.Count == 0 || components[^1].type != ch)
                    components.Add((ch, i));
            }
        }

        // Emits the components in pattern order with a number:text slash between each pair, so
        // yyyy-MM-dd also produces year/month/day with slashes. A pattern with no d, m or y
        // characters yields no date components.
        for (int i = 0; i < components.Count; i++)
        {
            if (i > 0)
            {
                writer.WriteStartElement("number", "text", NsNumber);
                writer.WriteString("/");
                writer.WriteEndElement();
            }

            switch (components[i].type)
            {
                case 'd':
                    // The long style requests the two-digit day and month and the four-digit year.
                    writer.WriteStartElement("number", "day", NsNumber);
                    writer.WriteAttributeString("number", "style", NsNumber, "long");
                    writer.WriteEndElement();
                    break;
                case 'm':
                    writer.WriteStartElement("number", "month", NsNumber);
                    writer.WriteAttributeString("number", "style", NsNumber, "long");
                    writer.WriteEndElement();
                    break;
                case 'y':
                    writer.WriteStartElement("number", "year", NsNumber);
                    writer.WriteAttributeString("number", "style", NsNumber, "long");
                    writer.WriteEndElement();
                    break;
            }
        }

        // The time part is a space, hours, a colon and minutes. It is appended after the date
        // whatever the culture's time pattern.
        if (includeTime)
        {
            writer.WriteStartElement("number", "text", NsNumber);
            writer.WriteString(" ");
            writer.WriteEndElement();

            writer.WriteStartElement("number", "hours", NsNumber);
            writer.WriteAttributeString("number", "style", NsNumber, "long");
            writer.WriteEndElement();

            writer.WriteStartElement("number", "text", NsNumber);
            writer.WriteString(":");
            writer.WriteEndElement();

            writer.WriteStartElement("number", "minutes", NsNumber);
            writer.WriteAttributeString("number", "style", NsNumber, "long");
            writer.WriteEndElement();
        }
    }

    // ------------------------------------------------------------------
    // Table & Column styles
    // ------------------------------------------------------------------

    private static void WriteTableStyle(XmlWriter writer)
    {
        // ta1 is the only table style. Its master page name must match the Default master page
        // written in styles.xml, which carries the pm1 page margins.
        writer.WriteStartElement("style", "style", NsStyle);
        writer.WriteAttributeString("style", "name", NsStyle, "ta1");
        writer.WriteAttributeString("style", "family", NsStyle, "table");
        writer.WriteAttributeString("style", "master-page-name", NsStyle, "Default");

        writer.WriteStartElement("style", "table-properties", NsStyle);
        writer.WriteAttributeString("table", "display", NsTable, "true");
        writer.WriteEndElement();

        writer.WriteEndElement();
    }

    /// <summary>
    /// Writes one style per column, named co{i} by position. WriteTable refers to the same indices,
    /// so the list must keep its order between the two calls. Widths are written with two decimals
    /// in invariant culture, so 3.5 becomes 3.50cm.
    /// </summary>
    private void WriteColumnStyles(XmlWriter writer, List<ColumnDefinition> columns, TabularOptions? options = null)
    {
        for (int i = 0; i < columns.Count; i++)
        {
            var col = columns[i];
            double widthCm = ResolveColumnWidth(col, options);

            writer.WriteStartElement("style", "style", NsStyle);
            writer.WriteAttributeString("style", "name", NsStyle, $"co{i}");
            writer.WriteAttributeString("style", "family", NsStyle, "table-column");
            writer.WriteStartElement("style", "table-column-properties", NsStyle);
            writer.WriteAttributeString("style", "column-width", NsStyle,
                widthCm.ToString("F2", CultureInfo.InvariantCulture) + "cm");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }

    // ------------------------------------------------------------------
    // Row styles
    // ------------------------------------------------------------------

    private static void WriteRowStyles(XmlWriter writer, bool hasSubtotals, bool hasGroupHeaders, TabularStyle? style = null)
    {
        // Row con altura de cabecera (configurable)
        var headerHeight = style != null
            ? (style.HeaderRowHeight * 0.03).ToString("F2", CultureInfo.InvariantCulture) + "cm"
            : "0.65cm";
        // With a TabularStyle, the header height is HeaderRowHeight times 0.03 in centimetres, so
        // 20 gives 0.60cm; without one it is 0.65cm.
        writer.WriteStartElement("style", "style", NsStyle);
        writer.WriteAttributeString("style", "name", NsStyle, "roHeader");
        writer.WriteAttributeString("style", "family", NsStyle, "table-row");
        writer.WriteStartElement("style", "table-row-properties", NsStyle);
        writer.WriteAttributeString("style", "row-height", NsStyle, headerHeight);
        writer.WriteEndElement();
        writer.WriteEndElement();

        // Row de datos
        writer.WriteStartElement("style", "style", NsStyle);
        // roData is the plain data row. use-optimal-row-height lets the row grow when wrapped text
        // needs more room.
        writer.WriteAttributeString("style", "name", NsStyle, "roData");
        writer.WriteAttributeString("style", "family", NsStyle, "table-row");
        writer.WriteStartElement("style", "table-row-properties", NsStyle);
        writer.WriteAttributeString("style", "row-height", NsStyle, "0.50cm");
        writer.WriteAttributeString("style", "use-optimal-row-height", NsStyle, "true");
        writer.WriteEndElement();
        writer.WriteEndElement();

        // Row de datos con zebra striping (filas pares)
        if (style?.ZebraStriping == true)
        {
            // roDataZebra is written only when ZebraStriping is true, which is also the only case
            // in which WriteDataRow picks it. The background is ZebraColor as given.
            writer.WriteStartElement("style", "style", NsStyle);
            writer.WriteAttributeString("style", "name", NsStyle, "roDataZebra");
            writer.WriteAttributeString("style", "family", NsStyle, "table-row");
            writer.WriteStartElement("style", "table-row-properties", NsStyle);
            writer.WriteAttributeString("style", "row-height", NsStyle, "0.50cm");
            writer.WriteAttributeString("style", "use-optimal-row-height", NsStyle, "true");
            writer.WriteAttributeString("fo", "background-color", NsFo, style.ZebraColor);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        // Row de cabecera de grupo
        if (hasGroupHeaders)
        {
            // roGroupHeader and roSubtotal are written only when the rows that use them will be
            // written. Both are driven by the same flags that WriteTable receives.
            writer.WriteStartElement("style", "style", NsStyle);
            writer.WriteAttributeString("style", "name", NsStyle, "roGroupHeader");
            writer.WriteAttributeString("style", "family", NsStyle, "table-row");
            writer.WriteStartElement("style", "table-row-properties", NsStyle);
            writer.WriteAttributeString("style", "row-height", NsStyle, "0.60cm");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        // Rows de subtotales
        if (hasSubtotals)
        {
            writer.WriteStartElement("style", "style", NsStyle);
            writer.WriteAttributeString("style", "name", NsStyle, "roSubtotal");
            writer.WriteAttributeString("style", "family", NsStyle, "table-row");
            writer.WriteStartElement("style", "table-row-properties", NsStyle);
            writer.WriteAttributeString("style", "row-height", NsStyle, "0.55cm");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }

    // ------------------------------------------------------------------
    // Cell styles — ESTO ES LO QUE CONSTRUYE LA TABLA BONITA
    // ------------------------------------------------------------------

    private static void WriteCellStyles(
        XmlWriter writer,
        List<ColumnDefinition> columns,
        HashSet<ExportDataType> usedTypes,
        bool hasSubtotals,
        bool hasGroupHeaders,
        TabularStyle? style = null)
    {
        // ---- Estilo cabecera principal (configurable) ----
        WriteCellStyle(writer, "ceHeader", dataStyleName: null, new CellStyleProps
        {
            Bold = true,
            BackgroundColor = style?.HeaderBackgroundColor ?? HeaderBgColor,
            ForegroundColor = style?.HeaderForegroundColor ?? HeaderFgColor,
            FontSize = style?.HeaderFontSize,
            HAlign = "center",
            VAlign = "middle",
            BorderBottom = $"0.06cm solid {HeaderBorderColor}"
        });

        // ---- Estilo cabecera de grupo ----
        if (hasGroupHeaders)
        {
            // Group header cells use fixed colors rather than the TabularStyle header colors, and
            // share the header's bottom border.
            WriteCellStyle(writer, "ceGroupHeader", dataStyleName: null, new CellStyleProps
            {
                Bold = true,
                BackgroundColor = GroupHeaderBgColor,
                ForegroundColor = GroupHeaderFgColor,
                HAlign = "center",
                VAlign = "middle",
                BorderBottom = $"0.06cm solid {HeaderBorderColor}"
            });
        }

        // ---- Estilo texto (con BorderStyle configurable) ----
        string? borderWidth = null;
        // borderWidth stays null when there is no style, when BorderStyle is None, or for any
        // value other than Thin, Medium and Thick. In those cases the data styles get no border.
        if (style != null && style.BorderStyle != BorderStyle.None)
        {
            borderWidth = style.BorderStyle switch
            {
                BorderStyle.Thin => "0.02cm",
                BorderStyle.Medium => "0.04cm",
                BorderStyle.Thick => "0.06cm",
                _ => null
            };
        }
        // The null-forgiving operator holds because borderWidth can be non-null only inside the
        // branch that checked style for null.
        var commonBorder = borderWidth != null
            ? $"{borderWidth} solid {style!.BorderColor}"
            : null;

        // ceText is always written because ResolveCellStyleName returns it for Text and for any
        // data type it does not list.
        WriteCellStyle(writer, "ceText", dataStyleName: null, new CellStyleProps
        {
            HAlign = "start",
            Border = commonBorder
        });

        // ---- Estilos numéricos ----
        if (usedTypes.Contains(ExportDataType.Integer))
            WriteCellStyle(writer, "ceInt", dataStyleName: "NInt",
                new CellStyleProps { HAlign = "end", Border = commonBorder });

        // Repeats the deduplication in WriteNumberFormats with the same keys, including 2000 plus
        // decimals for percentages. Each ceDec, ceCur and cePct style is written once and points
        // at a data style that exists.
        var usedDecimals = new HashSet<int>();
        var usedCurrencies = new HashSet<string>();
        foreach (var col in columns)
        {
            switch (col.DataType)
            {
                case ExportDataType.Decimal:
                    if (usedDecimals.Add(col.Decimals))
                        WriteCellStyle(writer, $"ceDec{col.Decimals}", dataStyleName: $"NDec{col.Decimals}",
                            new CellStyleProps { HAlign = "end", Border = commonBorder });
                    break;
                case ExportDataType.Currency:
                    if (usedCurrencies.Add(CurrencyStyleKey(col)))
                        WriteCellStyle(writer, $"ceCur{CurrencyStyleKey(col)}", dataStyleName: $"NCur{CurrencyStyleKey(col)}",
                            new CellStyleProps { HAlign = "end", Border = commonBorder });
                    break;
                case ExportDataType.Percentage:
                    if (usedDecimals.Add(2000 + col.Decimals))
                        WriteCellStyle(writer, $"cePct{col.Decimals}", dataStyleName: $"NPct{col.Decimals}",
                            new CellStyleProps { HAlign = "end", Border = commonBorder });
                    break;
            }
        }

        // ---- Estilo fecha ----
        if (usedTypes.Contains(ExportDataType.Date))
            WriteCellStyle(writer, "ceDate", dataStyleName: "NDate",
                new CellStyleProps { HAlign = "center", Border = commonBorder });

        // Date and DateTime get separate cell styles because they point at different data styles,
        // NDate and NDateTime, although both center their text.
        if (usedTypes.Contains(ExportDataType.DateTime))
            WriteCellStyle(writer, "ceDateTime", dataStyleName: "NDateTime",
                new CellStyleProps { HAlign = "center", Border = commonBorder });

        if (usedTypes.Contains(ExportDataType.Time))
            WriteCellStyle(writer, "ceTime", dataStyleName: "NTime",
                new CellStyleProps { HAlign = "center", Border = commonBorder });

        // ---- Estilo booleano ----
        if (usedTypes.Contains(ExportDataType.Boolean))
            WriteCellStyle(writer, "ceBool", dataStyleName: null,
                new CellStyleProps { HAlign = "center", Border = commonBorder });

        // ---- Estilos subtotal ----
        if (hasSubtotals)
        {
            // The four subtotal styles have no data-style-name, so the visible text of subtotal
            // cells comes from ValueFormatter rather than a number format. None of them takes the
            // configured border.
            WriteCellStyle(writer, "ceSubtotal", dataStyleName: null, new CellStyleProps
            {
                Bold = true,
                BackgroundColor = SubtotalBgColor,
                HAlign = "start"
            });

            WriteCellStyle(writer, "ceSubtotalNum", dataStyleName: null, new CellStyleProps
            {
                Bold = true,
                BackgroundColor = SubtotalBgColor,
                HAlign = "end"
            });

            // Grand-total cells reuse the header palette through fixed constants, unaffected by
            // TabularStyle.
            WriteCellStyle(writer, "ceGrandTotal", dataStyleName: null, new CellStyleProps
            {
                Bold = true,
                BackgroundColor = GrandTotalBgColor,
                ForegroundColor = GrandTotalFgColor,
                HAlign = "start"
            });

            WriteCellStyle(writer, "ceGrandTotalNum", dataStyleName: null, new CellStyleProps
            {
                Bold = true,
                BackgroundColor = GrandTotalBgColor,
                ForegroundColor = GrandTotalFgColor,
                HAlign = "end"
            });
        }

        // ---- Estilos per-column overrides (solo para columnas con personalización) ----
        for (int i = 0; i < columns.Count; i++)
        {
            // A per-column style ce_col{i} is written only for columns that HasCustomColumnStyle
            // accepts. ResolveCellStyleName applies the same test, so every ce_col name used in
            // the table has a definition.
            var col = columns[i];
            if (!HasCustomColumnStyle(col)) continue;

            // Center maps to middle, as does any value not listed.
            var valign = col.VAlign switch
            {
                VerticalAlignment.Top => "top",
                VerticalAlignment.Bottom => "bottom",
                _ => "middle"
            };

            // The per-column style keeps the type's data style and base alignment but not
            // commonBorder, so a customised column's cells are drawn without the configured
            // border.
            var colDataStyleName = ResolveDataStyleName(col);
            var baseHalign = ResolveBaseHAlign(col);

            WriteCellStyle(writer, $"ce_col{i}", colDataStyleName,
                new CellStyleProps
                {
                    HAlign = baseHalign,
                    VAlign = valign,
                    WrapText = col.WrapText,
                    FontColor = col.FontColor,
                    Underline = col.Underline
                });
        }
    }

    /// <summary>
    /// Escribe un estilo de celda ODF con todas sus propiedades.
    /// </summary>
    private static void WriteCellStyle(XmlWriter writer, string name, string? dataStyleName, CellStyleProps props)
    {
        // Properties are grouped by the ODF element that carries them, in the order table-cell,
        // paragraph, text. Each child element is written only when at least one of its properties
        // is set, so an all-default CellStyleProps yields a bare style element.
        writer.WriteStartElement("style", "style", NsStyle);
        writer.WriteAttributeString("style", "name", NsStyle, name);
        writer.WriteAttributeString("style", "family", NsStyle, "table-cell");

        // When dataStyleName is null no data-style-name is written, and the cell has no number
        // format of its own.
        if (dataStyleName != null)
            writer.WriteAttributeString("style", "data-style-name", NsStyle, dataStyleName);

        // Table-cell properties: backgroundColor, border, wrap, vertical-align
        if (props.BackgroundColor != null || props.BorderBottom != null || props.Border != null || props.WrapText || props.VAlign != null)
        {
            writer.WriteStartElement("style", "table-cell-properties", NsStyle);
            if (props.BackgroundColor != null)
                writer.WriteAttributeString("fo", "background-color", NsFo, props.BackgroundColor);
            if (props.BorderBottom != null)
                writer.WriteAttributeString("fo", "border-bottom", NsFo, props.BorderBottom);
            if (props.Border != null)
                writer.WriteAttributeString("fo", "border", NsFo, props.Border);
            if (props.WrapText)
                writer.WriteAttributeString("fo", "wrap-option", NsFo, "wrap");
            if (props.VAlign != null)
                writer.WriteAttributeString("style", "vertical-align", NsStyle, props.VAlign);
            writer.WriteEndElement();
        }

        // Paragraph properties: horizontal alignment
        if (props.HAlign != null)
        {
            writer.WriteStartElement("style", "paragraph-properties", NsStyle);
            writer.WriteAttributeString("fo", "text-align", NsFo, props.HAlign);
            writer.WriteEndElement();
        }

        // Text properties: bold, color, font-size, underline
        if (props.Bold || props.ForegroundColor != null || props.FontSize.HasValue || props.FontColor != null || props.Underline)
        {
            writer.WriteStartElement("style", "text-properties", NsStyle);
            if (props.Bold)
                writer.WriteAttributeString("fo", "font-weight", NsFo, "bold");
            if (props.ForegroundColor != null)
                writer.WriteAttributeString("fo", "color", NsFo, props.ForegroundColor);
            // FontSize is written as whole points with F0, so 10.6 becomes 11pt.
            if (props.FontSize.HasValue)
                writer.WriteAttributeString("fo", "font-size", NsFo,
                    props.FontSize.Value.ToString("F0", CultureInfo.InvariantCulture) + "pt");
            // FontColor applies only when ForegroundColor is unset. An explicit ForegroundColor
            // takes precedence, and fo:color is never written twice.
            if (props.FontColor != null && props.ForegroundColor == null)
                writer.WriteAttributeString("fo", "color", NsFo, props.FontColor);
            if (props.Underline)
            {
                // Underline is written as a solid line of automatic width.
                writer.WriteAttributeString("style", "text-underline-style", NsStyle, "solid");
                writer.WriteAttributeString("style", "text-underline-width", NsStyle, "auto");
            }
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    // ========================================================================
    // Construcción de la tabla en el content.xml
    // ========================================================================

    private void WriteTable(
        XmlWriter writer,
        List<ColumnDefinition> columns,
        IEnumerable<Func<string, object>> rows,
        TabularOptions options,
        CultureInfo culture,
        bool hasSubtotals,
        bool hasGroupHeaders)
    {
        // The sheet name becomes the table name as given; the XmlWriter handles escaping.
        writer.WriteStartElement("table", "table", NsTable);
        writer.WriteAttributeString("table", "name", NsTable, options.SheetName);
        writer.WriteAttributeString("table", "style-name", NsTable, "ta1");

        // Imagen de cabecera (si existe)
        if (options.HeaderImage != null)
            WriteTableShapesImage(writer, options.HeaderImage);

        // Table columns
        for (int i = 0; i < columns.Count; i++)
        {
            // Each table-column gets its width style co{i} and a default cell style from
            // ResolveCellStyleName. An empty data cell, which is written without a style name,
            // takes this default.
            var col = columns[i];
            writer.WriteStartElement("table", "table-column", NsTable);
            writer.WriteAttributeString("table", "style-name", NsTable, $"co{i}");

            // Estilo de celda por defecto para la columna
            var cellStyle = ResolveCellStyleName(col, i);
            writer.WriteAttributeString("table", "default-cell-style-name", NsTable, cellStyle);

            writer.WriteEndElement();
        }

        // Fila de cabecera de grupos (if any)
        if (hasGroupHeaders)
            WriteGroupHeaderRow(writer, columns);

        // Fila de cabecera
        WriteHeaderRow(writer, columns);

        // Data rows (con o sin subtotales)
        if (hasSubtotals && options.Subtotals != null)
        {
            // Repeats Generate's null test on Subtotals. The subtotal path buffers every row
            // before writing, while the path below writes each row as it is enumerated.
            WriteDataRowsWithSubtotals(writer, columns, rows, culture, options.Subtotals, options.StripHtml, options.Style);
        }
        else
        {
            // dataRowIndex is incremented before each write, so the first row is 1 and is not
            // striped. After the loop it equals the number of rows written, which the debug log
            // reports.
            int dataRowIndex = 0;
            foreach (var row in rows)
            {
                dataRowIndex++;
                WriteDataRow(writer, columns, row, culture, options.StripHtml, options.Style, dataRowIndex);
            }
            _logger.LogDebug("ODS tabla '{SheetName}': {RowCount} filas escritas",
                options.SheetName, dataRowIndex);
        }

        writer.WriteEndElement(); // table:table
    }

    /// <summary>
    /// Anchors the logo at the table's top-left corner inside table:shapes, which comes before the
    /// column definitions. Sizes are written with one decimal in invariant culture, so a WidthCm of
    /// 3.14 becomes 3.1cm.
    /// </summary>
    private static void WriteTableShapesImage(XmlWriter writer, HeaderImage image)
    {
        var imagePath = $"Pictures/logo{image.FileExtension}";
        var widthCm = image.WidthCm.ToString("F1", CultureInfo.InvariantCulture) + "cm";
        var heightCm = image.HeightCm.ToString("F1", CultureInfo.InvariantCulture) + "cm";

        writer.WriteStartElement("table", "shapes", NsTable);
        writer.WriteStartElement("draw", "frame", NsDraw);
        writer.WriteAttributeString("draw", "name", NsDraw, "Logo");
        writer.WriteAttributeString("svg", "width", NsSvg, widthCm);
        writer.WriteAttributeString("svg", "height", NsSvg, heightCm);
        writer.WriteAttributeString("svg", "x", NsSvg, "0cm");
        writer.WriteAttributeString("svg", "y", NsSvg, "0cm");

        writer.WriteStartElement("draw", "image", NsDraw);
        // The href is relative to the package root and must equal the path Generate passes to
        // AddImage.
        writer.WriteAttributeString("xlink", "href", NsXLink, imagePath);
        writer.WriteAttributeString("xlink", "type", NsXLink, "simple");
        writer.WriteAttributeString("xlink", "show", NsXLink, "embed");
        writer.WriteAttributeString("xlink", "actuate", NsXLink, "onLoad");
        writer.WriteEndElement(); // draw:image

        writer.WriteEndElement(); // draw:frame
        writer.WriteEndElement(); // table:shapes
    }

    /// <summary>
    /// Writes one string cell per column holding its DisplayName, each styled ceHeader on a
    /// roHeader row. It follows the optional group header row and precedes any data.
    /// </summary>
    private static void WriteHeaderRow(XmlWriter writer, List<ColumnDefinition> columns)
    {
        writer.WriteStartElement("table", "table-row", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, "roHeader");

        foreach (var col in columns)
        {
            writer.WriteStartElement("table", "table-cell", NsTable);
            writer.WriteAttributeString("table", "style-name", NsTable, "ceHeader");
            writer.WriteAttributeString("office", "value-type", NsOffice, "string");
            writer.WriteStartElement("text", "p", NsText);
            writer.WriteString(col.DisplayName);
            writer.WriteEndElement(); // text:p
            writer.WriteEndElement(); // table:table-cell
        }

        writer.WriteEndElement(); // table:table-row
    }

    /// <summary>
    /// Each span from ComputeGroupSpans becomes one cell covering its ColumnCount, followed by
    /// ColumnCount minus one covered cells. A span of 3, for example, yields a cell with
    /// number-columns-spanned 3 and two covered-table-cell elements. The cell count equals the sum
    /// of ColumnCount over the spans.
    /// </summary>
    private static void WriteGroupHeaderRow(XmlWriter writer, List<ColumnDefinition> columns)
    {
        var spans = GroupHeaderHelper.ComputeGroupSpans(columns);

        writer.WriteStartElement("table", "table-row", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, "roGroupHeader");

        foreach (var span in spans)
        {
            writer.WriteStartElement("table", "table-cell", NsTable);
            writer.WriteAttributeString("table", "style-name", NsTable, "ceGroupHeader");
            writer.WriteAttributeString("office", "value-type", NsOffice, "string");

            if (span.ColumnCount > 1)
                writer.WriteAttributeString("table", "number-columns-spanned", NsTable, span.ColumnCount.ToString());

            // A span without a group name is written as an empty styled cell, so the group-header
            // fill continues across columns that have no group.
            if (span.GroupName != null)
            {
                writer.WriteStartElement("text", "p", NsText);
                writer.WriteString(span.GroupName);
                writer.WriteEndElement(); // text:p
            }

            writer.WriteEndElement(); // table:table-cell

            // Celdas cubiertas para el span
            for (int i = 1; i < span.ColumnCount; i++)
            {
                writer.WriteStartElement("table", "covered-table-cell", NsTable);
                writer.WriteEndElement();
            }
        }

        writer.WriteEndElement(); // table:table-row
    }

    // dataRowIndex: contador monotónico 1-based de filas de datos (sin contar cabecera ni
    // subtotales). Se usa para aplicar zebra striping de forma consistente sin importar si
    // el export tiene subtotales o no — las filas pares reciben roDataZebra cuando
    // style.ZebraStriping == true.
    private static void WriteDataRow(
        XmlWriter writer,
        List<ColumnDefinition> columns,
        Func<string, object> getValueForField,
        CultureInfo culture,
        bool stripHtml = false,
        TabularStyle? style = null,
        int dataRowIndex = 0)
    {
        // Filas alternas (pares) reciben el estilo roDataZebra cuando zebra striping está activo.
        var rowStyle = (style?.ZebraStriping == true && dataRowIndex % 2 == 0)
            ? "roDataZebra"
            : "roData";

        writer.WriteStartElement("table", "table-row", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, rowStyle);

        // The row accessor is called once per column with that column's FieldId, in column order.
        for (int colIdx = 0; colIdx < columns.Count; colIdx++)
        {
            var col = columns[colIdx];
            // null and DBNull both become empty cells in WriteCellValue.
            object? rawValue = getValueForField(col.FieldId);

            WriteCellValue(writer, rawValue, col, culture, stripHtml, colIdx);
        }

        writer.WriteEndElement(); // table:table-row
    }

    /// <summary>
    /// Reads all rows into field dictionaries before writing anything, because grouping needs the
    /// whole set. Memory grows with rows times columns, unlike the streaming path in WriteTable.
    /// </summary>
    private void WriteDataRowsWithSubtotals(
        XmlWriter writer,
        List<ColumnDefinition> columns,
        IEnumerable<Func<string, object>> rows,
        CultureInfo culture,
        SubtotalConfiguration subtotalConfig,
        bool stripHtml = false,
        TabularStyle? style = null)
    {
        // The same aggregator is fed every row. It is reset with ResetGroup before each group,
        // read with GetGroupValue after a group, and read with GetGrandTotalValue at the end.
        var aggregator = new SubtotalAggregator(columns);
        // Each subtotal row's label goes into this column; FindFirstTextColumnIndex decides the
        // fallback.
        int firstTextColIndex = FindFirstTextColumnIndex(columns);

        // Each accessor is called once per column here. Later writes read the captured dictionary,
        // so accessors are not called again.
        var rowDataList = rows.Select(getVal =>
        {
            var rowData = new Dictionary<string, object?>();
            foreach (var col in columns)
                rowData[col.FieldId] = getVal(col.FieldId);
            return rowData;
        }).ToList();

        int flatRowIndex = 0;
        // Without a GroupByFieldId there are no group subtotal rows, only the optional grand
        // total.
        if (subtotalConfig.GroupByFieldId != null)
        {
            // The group key is the field's ToString; a null value and a missing field are both
            // keyed as the empty string. GroupBy keeps groups in order of first appearance without
            // sorting, so rows keyed A, B, A give group A with two rows, then group B.
            var groups = rowDataList.GroupBy(r =>
                r.TryGetValue(subtotalConfig.GroupByFieldId, out var v) ? v?.ToString() ?? "" : "").ToList();

            foreach (var group in groups)
            {
                aggregator.ResetGroup();
                foreach (var rowData in group)
                {
                    // flatRowIndex keeps counting across groups. If the first group has 3 rows,
                    // the next group starts at 4, an even number, and its first row is striped.
                    flatRowIndex++;
                    Func<string, object?> getVal = fieldId =>
                        rowData.TryGetValue(fieldId, out var v) ? v : null;
                    aggregator.ProcessRow(columns, getVal);
                    WriteDataRow(writer, columns, getVal, culture, stripHtml, style, flatRowIndex);
                }

                // The label is SubtotalLabel, a space, then the key, so label Total with key North
                // gives Total North. An empty key leaves a trailing space.
                WriteSubtotalRow(writer, columns, aggregator,
                    subtotalConfig.SubtotalLabel + " " + group.Key,
                    firstTextColIndex, culture, false);
            }
        }
        else
        {
            foreach (var rowData in rowDataList)
            {
                flatRowIndex++;
                Func<string, object?> getVal = fieldId =>
                    rowData.TryGetValue(fieldId, out var v) ? v : null;
                aggregator.ProcessRow(columns, getVal);
                WriteDataRow(writer, columns, getVal, culture, stripHtml, style, flatRowIndex);
            }
        }

        // The grand total row comes after all groups, or after the flat rows when no grouping is
        // set.
        if (subtotalConfig.ShowGrandTotal)
        {
            WriteSubtotalRow(writer, columns, aggregator,
                subtotalConfig.GrandTotalLabel, firstTextColIndex, culture, true);
        }

        _logger.LogDebug("ODS tabla con subtotales: {RowCount} filas de datos", flatRowIndex);
    }

    /// <summary>
    /// Writes one cell per column on a roSubtotal row: the label at the chosen index, a float cell
    /// where the aggregator returns a value, and an empty styled cell otherwise. The row thus has
    /// as many cells as there are columns.
    /// </summary>
    private static void WriteSubtotalRow(
        XmlWriter writer,
        List<ColumnDefinition> columns,
        SubtotalAggregator aggregator,
        string label,
        int firstTextColumnIndex,
        CultureInfo culture,
        bool isGrandTotal)
    {
        // Group subtotal rows and the grand total row differ only in these styles and in which
        // aggregator value is read.
        var textStyle = isGrandTotal ? "ceGrandTotal" : "ceSubtotal";
        var numStyle = isGrandTotal ? "ceGrandTotalNum" : "ceSubtotalNum";

        writer.WriteStartElement("table", "table-row", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, "roSubtotal");

        for (int i = 0; i < columns.Count; i++)
        {
            var col = columns[i];

            if (i == firstTextColumnIndex)
            {
                writer.WriteStartElement("table", "table-cell", NsTable);
                writer.WriteAttributeString("table", "style-name", NsTable, textStyle);
                writer.WriteAttributeString("office", "value-type", NsOffice, "string");
                writer.WriteStartElement("text", "p", NsText);
                writer.WriteString(label);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            else
            {
                // A null value, whatever its cause in the aggregator, gives an empty cell with the
                // text style, so the row's fill continues across the column.
                decimal? subtotalVal = isGrandTotal
                    ? aggregator.GetGrandTotalValue(col)
                    : aggregator.GetGroupValue(col);

                if (subtotalVal.HasValue)
                {
                    writer.WriteStartElement("table", "table-cell", NsTable);
                    writer.WriteAttributeString("table", "style-name", NsTable, numStyle);
                    writer.WriteAttributeString("office", "value-type", NsOffice, "float");
                    // The stored value is invariant-culture decimal text. The visible text is
                    // formatted with the column's rules because the subtotal styles carry no
                    // number format.
                    writer.WriteAttributeString("office", "value", NsOffice,
                        subtotalVal.Value.ToString(CultureInfo.InvariantCulture));

                    var formatted = ValueFormatter.FormatAsText(subtotalVal.Value, col, culture);
                    writer.WriteStartElement("text", "p", NsText);
                    writer.WriteString(formatted);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                else
                {
                    writer.WriteStartElement("table", "table-cell", NsTable);
                    writer.WriteAttributeString("table", "style-name", NsTable, textStyle);
                    writer.WriteEndElement();
                }
            }
        }

        writer.WriteEndElement(); // table:table-row
    }

    /// <summary>
    /// For columns Date, Text, Currency this returns 1. With no Text column it returns 0, so the
    /// label takes column 0's place and any subtotal for that column is not shown.
    /// </summary>
    private static int FindFirstTextColumnIndex(List<ColumnDefinition> columns)
    {
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].DataType == ExportDataType.Text)
                return i;
        }
        return 0;
    }

    // ========================================================================
    // Escritura de celdas ODS — AQUÍ SE GARANTIZA LA COMPATIBILIDAD
    // ========================================================================

    private static void WriteCellValue(
        XmlWriter writer,
        object? value,
        ColumnDefinition column,
        CultureInfo culture,
        bool stripHtml = false,
        int colIndex = -1)
    {
        // null and DBNull become a cell with no style and no value; the column's
        // default-cell-style-name then applies to it.
        if (value == null || value is DBNull)
        {
            writer.WriteStartElement("table", "table-cell", NsTable);
            writer.WriteEndElement();
            return;
        }

        // Integer and Decimal share one writer, and Date and DateTime share another. Every other
        // type, Text included, goes to the text writer, which is the only path that applies
        // stripHtml.
        switch (column.DataType)
        {
            case ExportDataType.Integer:
            case ExportDataType.Decimal:
                WriteNumericCell(writer, value, column, culture, colIndex);
                break;

            case ExportDataType.Currency:
                WriteCurrencyCell(writer, value, column, culture, colIndex);
                break;

            case ExportDataType.Percentage:
                WritePercentageCell(writer, value, column, culture, colIndex);
                break;

            case ExportDataType.Date:
            case ExportDataType.DateTime:
                WriteDateCell(writer, value, column, culture, colIndex);
                break;

            case ExportDataType.Time:
                WriteTimeCell(writer, value, column, culture, colIndex);
                break;

            case ExportDataType.Boolean:
                WriteBooleanCell(writer, value, column, culture, colIndex);
                break;

            default:
                WriteTextCell(writer, value, column, culture, stripHtml, colIndex);
                break;
        }
    }

    /// <summary>
    /// The style name comes from the column. When a numeric or date writer falls back here, the
    /// cell keeps that column's style, such as ceInt or ceDate, but is written with the string
    /// value-type. Those fallbacks always pass stripHtml as false.
    /// </summary>
    private static void WriteTextCell(XmlWriter writer, object value, ColumnDefinition column, CultureInfo culture, bool stripHtml = false, int colIndex = -1)
    {
        var styleName = ResolveCellStyleName(column, colIndex);
        // If ToString returns null, the paragraph is empty.
        var text = value.ToString() ?? string.Empty;
        if (stripHtml)
            text = HtmlStripper.Strip(text);

        writer.WriteStartElement("table", "table-cell", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, styleName);
        writer.WriteAttributeString("office", "value-type", NsOffice, "string");
        writer.WriteStartElement("text", "p", NsText);
        writer.WriteString(text);
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// When ExtractNumericValue yields null, the value is written as text instead. Otherwise
    /// office:value holds the invariant-culture number, such as 1234.5, and text:p holds
    /// ValueFormatter's culture-specific rendering of the original value.
    /// </summary>
    private static void WriteNumericCell(XmlWriter writer, object value, ColumnDefinition column, CultureInfo culture, int colIndex = -1)
    {
        var num = ValueFormatter.ExtractNumericValue(value);
        if (num == null)
        {
            WriteTextCell(writer, value, column, culture, false, colIndex);
            return;
        }

        var styleName = ResolveCellStyleName(column, colIndex);
        var formatted = ValueFormatter.FormatAsText(value, column, culture);

        writer.WriteStartElement("table", "table-cell", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, styleName);
        writer.WriteAttributeString("office", "value-type", NsOffice, "float");
        writer.WriteAttributeString("office", "value", NsOffice,
            num.Value.ToString(CultureInfo.InvariantCulture));
        writer.WriteStartElement("text", "p", NsText);
        writer.WriteString(formatted);
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Follows the numeric writer but uses the currency value-type and adds office:currency.
    /// </summary>
    private static void WriteCurrencyCell(XmlWriter writer, object value, ColumnDefinition column, CultureInfo culture, int colIndex = -1)
    {
        var num = ValueFormatter.ExtractNumericValue(value);
        if (num == null)
        {
            WriteTextCell(writer, value, column, culture, false, colIndex);
            return;
        }

        var styleName = ResolveCellStyleName(column, colIndex);
        // Resolves the symbol exactly as WriteNumberFormats does, so the cell's currency attribute
        // agrees with the symbol in its NCur style.
        var currencySymbol = column.CurrencySymbol ?? culture.NumberFormat.CurrencySymbol;
        var formatted = ValueFormatter.FormatAsText(value, column, culture);

        writer.WriteStartElement("table", "table-cell", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, styleName);
        writer.WriteAttributeString("office", "value-type", NsOffice, "currency");
        writer.WriteAttributeString("office", "value", NsOffice,
            num.Value.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("office", "currency", NsOffice, currencySymbol);
        writer.WriteStartElement("text", "p", NsText);
        writer.WriteString(formatted);
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Values beyond plus or minus 1 are treated as whole percents: 48 is stored as 0.48 and -150
    /// as -1.5. Values such as 0.48 and exactly 1 are kept, so 1 means 100 percent. The display
    /// text is formatted from the original value, not from the ratio.
    /// </summary>
    private static void WritePercentageCell(XmlWriter writer, object value, ColumnDefinition column, CultureInfo culture, int colIndex = -1)
    {
        var num = ValueFormatter.ExtractNumericValue(value);
        if (num == null)
        {
            WriteTextCell(writer, value, column, culture, false, colIndex);
            return;
        }

        var styleName = ResolveCellStyleName(column, colIndex);
        var ratio = num.Value;
        // Si viene como entero (ej: 48), convertir a ratio (0.48)
        if (ratio > 1m || ratio < -1m)
            ratio = ratio / 100m;

        var formatted = ValueFormatter.FormatAsText(value, column, culture);

        writer.WriteStartElement("table", "table-cell", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, styleName);
        writer.WriteAttributeString("office", "value-type", NsOffice, "percentage");
        writer.WriteAttributeString("office", "value", NsOffice,
            ratio.ToString(CultureInfo.InvariantCulture));
        writer.WriteStartElement("text", "p", NsText);
        writer.WriteString(formatted);
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Date columns store only the calendar date as yyyy-MM-dd. DateTime columns store date and
    /// time to the second as yyyy-MM-ddTHH:mm:ss. Both use invariant culture, and fractional
    /// seconds are dropped.
    /// </summary>
    private static void WriteDateCell(XmlWriter writer, object value, ColumnDefinition column, CultureInfo culture, int colIndex = -1)
    {
        var dt = ValueFormatter.ExtractDateTimeValue(value);
        if (dt == null)
        {
            WriteTextCell(writer, value, column, culture, false, colIndex);
            return;
        }

        var styleName = ResolveCellStyleName(column, colIndex);
        var isoDate = column.DataType == ExportDataType.Date
            ? dt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : dt.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        var formatted = ValueFormatter.FormatAsText(value, column, culture);

        writer.WriteStartElement("table", "table-cell", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, styleName);
        writer.WriteAttributeString("office", "value-type", NsOffice, "date");
        writer.WriteAttributeString("office", "date-value", NsOffice, isoDate);
        writer.WriteStartElement("text", "p", NsText);
        writer.WriteString(formatted);
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// TotalHours is truncated to an int, so a span over a day keeps counting hours: 26 hours, 5
    /// minutes and 7 seconds becomes PT26H05M07S. Minutes and seconds are padded to two digits, and
    /// milliseconds are dropped.
    /// </summary>
    private static void WriteTimeCell(XmlWriter writer, object value, ColumnDefinition column, CultureInfo culture, int colIndex = -1)
    {
        var ts = ValueFormatter.ExtractTimeValue(value);
        if (ts == null)
        {
            WriteTextCell(writer, value, column, culture, false, colIndex);
            return;
        }

        var styleName = ResolveCellStyleName(column, colIndex);
        // Formato ISO 8601 duration: PT10H30M15S
        var isoDuration = $"PT{(int)ts.Value.TotalHours}H{ts.Value.Minutes:D2}M{ts.Value.Seconds:D2}S";
        var formatted = ValueFormatter.FormatAsText(value, column, culture);

        writer.WriteStartElement("table", "table-cell", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, styleName);
        writer.WriteAttributeString("office", "value-type", NsOffice, "time");
        writer.WriteAttributeString("office", "time-value", NsOffice, isoDuration);
        writer.WriteStartElement("text", "p", NsText);
        writer.WriteString(formatted);
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Booleans are written as string cells holding ValueFormatter's text, with no extraction step
    /// and therefore no fallback branch.
    /// </summary>
    private static void WriteBooleanCell(XmlWriter writer, object value, ColumnDefinition column, CultureInfo culture, int colIndex = -1)
    {
        var styleName = ResolveCellStyleName(column, colIndex);
        var formatted = ValueFormatter.FormatAsText(value, column, culture);

        writer.WriteStartElement("table", "table-cell", NsTable);
        writer.WriteAttributeString("table", "style-name", NsTable, styleName);
        writer.WriteAttributeString("office", "value-type", NsOffice, "string");
        writer.WriteStartElement("text", "p", NsText);
        writer.WriteString(formatted);
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    // ========================================================================
    // styles.xml — estilos globales (página, fuentes)
    // ========================================================================

    private static string BuildStylesXml()
    {
        // Builds styles.xml with the same writer setup as content.xml. It holds the Arial font
        // face, a default table-cell style of Arial 10pt, the pm1 page layout with its margins,
        // and the Default master page that ta1 refers to.
        using var ms = new MemoryStream();
        using var sw = new StreamWriter(ms, new UTF8Encoding(false));

        var settings = CreateXmlSettings();

        using (var writer = XmlWriter.Create(sw, settings))
        {
            writer.WriteStartDocument();

            writer.WriteStartElement("office", "document-styles", NsOffice);
            // Only the prefixes used in this part are declared; table, text, number and draw are
            // not needed here.
            writer.WriteAttributeString("xmlns", "office", null, NsOffice);
            writer.WriteAttributeString("xmlns", "style", null, NsStyle);
            writer.WriteAttributeString("xmlns", "fo", null, NsFo);
            writer.WriteAttributeString("xmlns", "svg", null, NsSvg);
            writer.WriteAttributeString("office", "version", NsOffice, "1.2");

            // Font declarations
            writer.WriteStartElement("office", "font-face-decls", NsOffice);
            writer.WriteStartElement("style", "font-face", NsStyle);
            writer.WriteAttributeString("style", "name", NsStyle, "Arial");
            writer.WriteAttributeString("svg", "font-family", NsSvg, "Arial");
            writer.WriteAttributeString("style", "font-family-generic", NsStyle, "swiss");
            writer.WriteAttributeString("style", "font-pitch", NsStyle, "variable");
            writer.WriteEndElement();
            writer.WriteEndElement();

            // Styles (estilos generales de página)
            writer.WriteStartElement("office", "styles", NsOffice);
            // The default cell style sets the font and size for every cell. The automatic cell
            // styles in content.xml add only what they change.
            writer.WriteStartElement("style", "default-style", NsStyle);
            writer.WriteAttributeString("style", "family", NsStyle, "table-cell");
            writer.WriteStartElement("style", "text-properties", NsStyle);
            writer.WriteAttributeString("style", "font-name", NsStyle, "Arial");
            writer.WriteAttributeString("fo", "font-size", NsFo, "10pt");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();

            // Automatic styles (page layout)
            writer.WriteStartElement("office", "automatic-styles", NsOffice);
            writer.WriteStartElement("style", "page-layout", NsStyle);
            writer.WriteAttributeString("style", "name", NsStyle, "pm1");
            writer.WriteStartElement("style", "page-layout-properties", NsStyle);
            writer.WriteAttributeString("fo", "margin-top", NsFo, "1.5cm");
            writer.WriteAttributeString("fo", "margin-bottom", NsFo, "1.5cm");
            writer.WriteAttributeString("fo", "margin-left", NsFo, "2cm");
            writer.WriteAttributeString("fo", "margin-right", NsFo, "2cm");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();

            // Master styles
            writer.WriteStartElement("office", "master-styles", NsOffice);
            // The name Default must stay in step with the master-page-name set in WriteTableStyle.
            writer.WriteStartElement("style", "master-page", NsStyle);
            writer.WriteAttributeString("style", "name", NsStyle, "Default");
            writer.WriteAttributeString("style", "page-layout-name", NsStyle, "pm1");
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteEndElement(); // office:document-styles

            writer.WriteEndDocument();
        }

        sw.Flush();
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    // ========================================================================
    // Helpers
    // ========================================================================

    /// <summary>
    /// Resuelve el ancho de columna para ODS en centímetros.
    /// Un ancho explícito (en caracteres) se convierte a razón de 0.25cm por carácter.
    /// Sin ancho explícito se usa un valor por defecto según el tipo de dato:
    ///   Text=4.0cm | Integer/Percentage=3.0cm | Decimal/Currency/Date/DateTime=3.5cm
    ///   Time/Boolean=2.5cm
    /// acotado por MinColumnWidth/MaxColumnWidth (en caracteres, convertidos igual).
    /// </summary>
    private static double ResolveColumnWidth(
        ColumnDefinition column,
        TabularOptions? options = null)
    {
        // Si tiene width explícito en caracteres, convertir a cm
        if (column.Width > 0)
            return column.Width * 0.25;

        // Defaults por tipo, ya en cm
        double widthCm = column.DataType switch
        {
            ExportDataType.Text => 4.0,
            ExportDataType.Integer => 3.0,
            ExportDataType.Decimal => 3.5,
            ExportDataType.Currency => 3.5,
            ExportDataType.Percentage => 3.0,
            ExportDataType.Date => 3.5,
            ExportDataType.DateTime => 3.5,
            ExportDataType.Time => 2.5,
            ExportDataType.Boolean => 2.5,
            _ => 4.0
        };

        // Clampar a los rangos configurados (en caracteres, convertidos a cm)
        if (options != null)
        {
            // With MinColumnWidth 10 and MaxColumnWidth 40, the bounds are 2.5cm and 10cm, and a
            // Text default of 4.0cm is unchanged. The clamp applies only to type defaults, so an
            // explicit Width of 60 returns 15cm. Math.Clamp throws ArgumentException when the
            // minimum exceeds the maximum.
            double minWidthCm = options.MinColumnWidth * 0.25;
            double maxWidthCm = options.MaxColumnWidth * 0.25;

            return Math.Clamp(widthCm, minWidthCm, maxWidthCm);
        }

        return widthCm;
    }

    /// <summary>
    /// Returns the style name used by a cell or a column default, and it must match a name that
    /// WriteCellStyles wrote. A colIndex of -1 skips per-column styles, but every caller here
    /// passes a real index.
    /// </summary>
    private static string ResolveCellStyleName(ColumnDefinition column, int colIndex = -1)
    {
        // Si la columna tiene estilo personalizado, usar el estilo por columna
        if (colIndex >= 0 && HasCustomColumnStyle(column))
            return $"ce_col{colIndex}";

        return column.DataType switch
        {
            ExportDataType.Integer => "ceInt",
            ExportDataType.Decimal => $"ceDec{column.Decimals}",
            ExportDataType.Currency => $"ceCur{CurrencyStyleKey(column)}",
            ExportDataType.Percentage => $"cePct{column.Decimals}",
            ExportDataType.Date => "ceDate",
            ExportDataType.DateTime => "ceDateTime",
            ExportDataType.Time => "ceTime",
            ExportDataType.Boolean => "ceBool",
            _ => "ceText"
        };
    }

    /// <summary>
    /// A column counts as customised if it wraps, has a font color, is underlined, or has any
    /// vertical alignment other than Center. Center is the one value that needs no extra style.
    /// </summary>
    private static bool HasCustomColumnStyle(ColumnDefinition column)
    {
        return column.WrapText
            || column.FontColor != null
            || column.Underline
            || column.VAlign != VerticalAlignment.Center;
    }

    /// <summary>
    /// Returns null for Text, Boolean and any unlisted type, so the per-column style gets no number
    /// format.
    /// </summary>
    private static string? ResolveDataStyleName(ColumnDefinition column) =>
        column.DataType switch
        {
            ExportDataType.Integer => "NInt",
            ExportDataType.Decimal => $"NDec{column.Decimals}",
            ExportDataType.Currency => $"NCur{CurrencyStyleKey(column)}",
            ExportDataType.Percentage => $"NPct{column.Decimals}",
            ExportDataType.Date => "NDate",
            ExportDataType.DateTime => "NDateTime",
            ExportDataType.Time => "NTime",
            _ => null
        };

    /// <summary>
    /// Sufijo de los estilos de moneda: los decimales y, si la columna fija su símbolo, sus bytes
    /// UTF-8 en hexadecimal (p. ej. "2_E282AC" para €), válidos en un nombre de estilo.
    /// </summary>
    private static string CurrencyStyleKey(ColumnDefinition column) =>
        column.CurrencySymbol == null
            ? $"{column.Decimals}"
            : $"{column.Decimals}_{Convert.ToHexString(Encoding.UTF8.GetBytes(column.CurrencySymbol))}";

    /// <summary>
    /// Matches the alignment of the shared type styles: numbers to the end; dates, times and
    /// booleans centered; the rest to the start. A customised column therefore aligns like an
    /// uncustomised one of the same type.
    /// </summary>
    private static string ResolveBaseHAlign(ColumnDefinition column) =>
        column.DataType switch
        {
            ExportDataType.Integer or ExportDataType.Decimal
                or ExportDataType.Currency or ExportDataType.Percentage => "end",
            ExportDataType.Date or ExportDataType.DateTime
                or ExportDataType.Time or ExportDataType.Boolean => "center",
            _ => "start"
        };

    /// <summary>
    /// Only data types are collected here; decimals and currency keys are collected per column
    /// inside the style writers.
    /// </summary>
    private static HashSet<ExportDataType> ResolveUsedTypes(List<ColumnDefinition> columns)
    {
        var types = new HashSet<ExportDataType>();
        foreach (var col in columns)
        {
            types.Add(col.DataType);
        }
        return types;
    }

    /// <summary>
    /// Produces indented output with an XML declaration. Because both builders write through a
    /// StreamWriter, that writer's UTF8Encoding(false) decides the bytes, and the Encoding setting
    /// here is ignored.
    /// </summary>
    private static XmlWriterSettings CreateXmlSettings()
    {
        return new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false), // Sin BOM
            OmitXmlDeclaration = false
        };
    }

    /// <summary>
    /// Propiedades para escribir estilos de celda ODS.
    /// </summary>
    private struct CellStyleProps
    {
        /// <summary>
        /// As a struct, any field left unset is false or null, and WriteCellStyle writes nothing
        /// for it.
        /// </summary>
        public bool Bold;
        public string? BackgroundColor;
        /// <summary>
        /// ForegroundColor and FontColor both become fo:color, and ForegroundColor wins when both
        /// are set.
        /// </summary>
        public string? ForegroundColor;
        public double? FontSize;
        public string? HAlign;
        public string? VAlign;
        /// <summary>
        /// BorderBottom and Border are separate attributes: the header styles use the first and the
        /// data styles the second.
        /// </summary>
        public string? BorderBottom;
        public string? Border;
        public bool WrapText;
        public string? FontColor;
        public bool Underline;
    }
}
