using ClosedXML.Excel;
using AlroMex.Core;
using AlroMex.Models;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace AlroMex.Exporters.Tabular;

/// <summary>
/// Generador de archivos Excel (.xlsx) usando ClosedXML.
/// Soporta formatos, merges, subtotales, grupos y filtros.
/// </summary>
internal class XlsxExporter
{
    private readonly ILogger _logger;

    // Colores predeterminados
    private static readonly XLColor HeaderBackground = XLColor.FromHtml("#2c3e50");
    private static readonly XLColor HeaderForeground = XLColor.White;
    private static readonly XLColor GroupHeaderBackground = XLColor.FromHtml("#34495e");
    private static readonly XLColor GroupHeaderForeground = XLColor.White;
    private static readonly XLColor SubtotalBackground = XLColor.FromHtml("#d5dbdb");
    private static readonly XLColor GrandTotalBackground = XLColor.FromHtml("#2c3e50");
    private static readonly XLColor GrandTotalForeground = XLColor.White;

    public XlsxExporter(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Genera un archivo Excel a partir de datos tabulares.
    /// </summary>
    public ExportResult Generate(
        List<ColumnDefinition> columns,
        IEnumerable<Func<string, object?>> rows,
        TabularOptions options)
    {
        var culture = options.EffectiveCulture;

        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add(SanitizeSheetName(options.SheetName));

        // Insertar imagen de cabecera si existe
        var imageRowOffset = 0;
        if (options.HeaderImage != null)
        {
            imageRowOffset = InsertHeaderImage(worksheet, options.HeaderImage);
        }

        // Detectar columnas padre para encabezado de dos filas
        if (GroupHeaderHelper.HasGroupHeaders(columns))
        {
            WriteGroupHeaders(worksheet, columns, imageRowOffset);
            // The group row takes the first row after the image, so the column header and all
            // later rows move down one row. headerRow below accounts for this.
            imageRowOffset++;
        }

        // Escribir cabecera
        WriteHeaders(worksheet, columns, imageRowOffset, options.Style);

        // Escribir datos con subtotales
        int lastDataRow;
        if (options.Subtotals != null)
        {
            lastDataRow = WriteDataRowsWithSubtotals(
                worksheet, columns, rows, culture,
                options.Subtotals, imageRowOffset, options.StripHtml, options.Style);
        }
        else
        {
            lastDataRow = WriteDataRows(
                worksheet, columns, rows, culture, 
                imageRowOffset, options.StripHtml, options.Style);
        }

        // Aplicar formatos de columna
        ApplyColumnFormats(worksheet, columns, lastDataRow, culture, imageRowOffset);

        // Auto-filtro
        var headerRow = 1 + imageRowOffset;
        // The filter needs at least one row below the header. With no data rows, lastDataRow
        // equals headerRow and no filter is added.
        if (options.AutoFilter && lastDataRow > headerRow)
        {
            worksheet.Range(headerRow, 1, lastDataRow, columns.Count).SetAutoFilter();
        }

        // Freeze header
        if (options.FreezeHeader)
        {
            // Freezing up to headerRow keeps the image and group rows visible too, since they sit
            // above it.
            worksheet.SheetView.FreezeRows(headerRow);
        }

        // Ajustar anchos de columna
        AdjustColumnWidths(worksheet, columns, options);

        // Serializar a MemoryStream
        var memoryStream = new MemoryStream();
        workbook.SaveAs(memoryStream);
        memoryStream.Position = 0;

        var fileName = options.FileName ?? ExportResult.GenerateFileName(options.SheetName, ExportFormat.Xlsx);
        _logger.LogDebug("Excel generado: {FileName}, {RowCount} filas, {ColCount} columnas",
            fileName, lastDataRow - headerRow, columns.Count);

        return new ExportResult(
            memoryStream,
            ExportResult.GetContentType(ExportFormat.Xlsx),
            fileName);
    }

    /// <summary>
    /// Inserta la imagen de cabecera en el worksheet.
    /// </summary>
    private static int InsertHeaderImage(IXLWorksheet worksheet, HeaderImage image)
    {
        using var imageStream = new MemoryStream(image.Data);
        // 37.8 pixels per centimetre corresponds to 96 DPI, e.g. 5 cm becomes 189 pixels after
        // truncation.
        var pixelWidth = (int)(image.WidthCm * 37.8);
        var pixelHeight = (int)(image.HeightCm * 37.8);

        worksheet.AddPicture(imageStream)
            .MoveTo(worksheet.Cell(1, 1))
            .WithSize(pixelWidth, pixelHeight);

        // La imagen ocupa aproximadamente 4 filas
        return 4;
    }

    /// <summary>
    /// Escribe la cabecera de columnas con el fondo de estilo.
    /// </summary>
    private static void WriteHeaders(IXLWorksheet worksheet, List<ColumnDefinition> columns, int offset, TabularStyle? style)
    {
        var headerRow = 1 + offset;

        // Colores de cabecera desde estilo
        var headerBgColor = style != null ? XLColor.FromHtml(style.HeaderBackgroundColor) : HeaderBackground;
        var headerFgColor = style != null ? XLColor.FromHtml(style.HeaderForegroundColor) : HeaderForeground;
        var headerFontSize = style?.HeaderFontSize ?? 10;
        var headerRowHeight = style?.HeaderRowHeight ?? 22;

        for (var i = 0; i < columns.Count; i++)
        {
            var cell = worksheet.Cell(headerRow, i + 1);
            cell.Value = columns[i].DisplayName;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = headerFgColor;
            cell.Style.Font.FontSize = headerFontSize;
            cell.Style.Fill.BackgroundColor = headerBgColor;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.BottomBorderColor = XLColor.FromHtml("#7f8c8d");
        }

        // Altura de la fila de cabecera
        worksheet.Row(headerRow).Height = headerRowHeight;
    }

    /// <summary>
    /// Escribe la fila de cabeceras de grupo (columnas padre) con celdas mergeadas.
    /// </summary>
    private static void WriteGroupHeaders(IXLWorksheet worksheet, List<ColumnDefinition> columns, int offset)
    {
        var groupRow = 1 + offset;
        var groupSpans = GroupHeaderHelper.ComputeGroupSpans(columns);

        foreach (var span in groupSpans)
        {
            // span indexes are 0-based, and endCol is inclusive: start 2 with 3 columns covers
            // sheet columns 3 to 5.
            var startCol = span.StartIndex + 1; // 1-based
            var endCol = span.StartIndex + span.ColumnCount;

            if (span.GroupName != null)
            {
                // Escribir el nombre del grupo
                worksheet.Cell(groupRow, startCol).Value = span.GroupName;

                if (span.ColumnCount > 1)
                {
                    worksheet.Range(groupRow, startCol, groupRow, endCol).Merge();
                }
            }

            // Formato para todas las celdas del grupo (incluso sin merge)
            for (var col = startCol; col <= endCol; col++)
            {
                var cell = worksheet.Cell(groupRow, col);
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontColor = GroupHeaderForeground;
                cell.Style.Fill.BackgroundColor = GroupHeaderBackground;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.BottomBorderColor = XLColor.FromHtml("#7f8c8d");
            }
        }

        // Altura de la fila de grupos
        worksheet.Row(groupRow).Height = 20;
    }

    /// <summary>
    /// Escribe las filas de datos con formato por tipo.
    /// </summary>
    private static int WriteDataRows(
        IXLWorksheet worksheet,
        List<ColumnDefinition> columns,
        IEnumerable<Func<string, object?>> rows,
        CultureInfo culture,
        int offset,
        bool stripHtml = false,
        TabularStyle? style = null)
    {
        // rowIndex starts on the header row and is incremented before each write, so the first
        // data row lands just below the header. With no rows it returns the header row itself,
        // which callers treat as "no data".
        var rowIndex = offset + 1; // 1-based con offsets
        var dataRowIndex = 0; // Contador de filas de datos para zebra
        foreach (var rowData in rows)
        {
            rowIndex++;
            dataRowIndex++;
            for (var colIndex = 0; colIndex < columns.Count; colIndex++)
            {
                var column = columns[colIndex];
                var value = rowData(column.FieldId);
                WriteCellValue(worksheet.Cell(rowIndex, colIndex + 1), value, column, culture, stripHtml);
            }

            // Zebra parity uses dataRowIndex rather than the sheet row. In the subtotal path it
            // keeps counting across groups, so subtotal rows do not shift the stripe pattern.
            ApplyRowStyle(worksheet, rowIndex, columns.Count, dataRowIndex, style);
        }

        return rowIndex;
    }

    /// <summary>
    /// Escribe las filas de datos con subtotales y grupos.
    /// </summary>
    private static int WriteDataRowsWithSubtotals(
        IXLWorksheet worksheet,
        List<ColumnDefinition> columns,
        IEnumerable<Func<string, object?>> rows,
        CultureInfo culture,
        SubtotalConfiguration subtotalConfig,
        int offset,
        bool stripHtml = false,
        TabularStyle? style = null)
    {
        var aggregator = new SubtotalAggregator(columns);

        // Si no hay columnas con subtotal, escribir sin subtotales
        if (!aggregator.HasAnySubtotal)
        {
            // Falls back to plain writing when no column aggregates, so no subtotal or grand-total
            // rows appear even if they are configured.
            return WriteDataRows(worksheet, columns, rows, culture, offset, stripHtml, style);
        }

        // Materializar los datos para poder procesarlos por grupos
        var rowList = rows.Select(getVal =>
        {
            var dict = new Dictionary<string, object?>();
            foreach (var col in columns)
            {
                dict[col.FieldId] = getVal(col.FieldId);
            }
            return dict;
        }).ToList();

        var rowIndex = offset + 1;
        var dataRowIndex = 0;
        var firstTextColumnIndex = FindFirstTextColumnIndex(columns);

        if (subtotalConfig.GroupByFieldId != null)
        {
            // Agrupar por campo de corte
            var grouped = rowList.GroupBy(r =>
                r.TryGetValue(subtotalConfig.GroupByFieldId, out var val)
                    ? val?.ToString() ?? ""
                    : "").ToList();

            foreach (var group in grouped)
            {
                // Group accumulators are cleared before each group, but grand-total accumulators
                // keep running, so the grand total covers all groups.
                aggregator.ResetGroup();

                foreach (var rowData in group)
                {
                    rowIndex++;
                    dataRowIndex++;

                    Func<string, object?> getVal = fieldId =>
                        rowData.TryGetValue(fieldId, out var val) ? val : null;

                    aggregator.ProcessRow(columns, getVal);

                    for (var colIndex = 0; colIndex < columns.Count; colIndex++)
                    {
                        var column = columns[colIndex];
                        var value = getVal(column.FieldId);
                        WriteCellValue(worksheet.Cell(rowIndex, colIndex + 1), value, column, culture, stripHtml);
                    }

                    ApplyRowStyle(worksheet, rowIndex, columns.Count, dataRowIndex, style);
                }

                // Fila de subtotal
                rowIndex++;
                // The label is the configured text, a space, then the key. For the empty key the
                // label ends in a trailing space.
                WriteSubtotalRow(worksheet, columns, aggregator, rowIndex, subtotalConfig.SubtotalLabel + " " + group.Key, firstTextColumnIndex, culture);
            }
        }
        else
        {
            // Sin agrupación — escribir todo seguido y al final subtotal
            foreach (var rowData in rowList)
            {
                rowIndex++;
                dataRowIndex++;

                Func<string, object?> getVal = fieldId =>
                    rowData.TryGetValue(fieldId, out var val) ? val : null;

                aggregator.ProcessRow(columns, getVal);

                for (var colIndex = 0; colIndex < columns.Count; colIndex++)
                {
                    var column = columns[colIndex];
                    var value = getVal(column.FieldId);
                    WriteCellValue(worksheet.Cell(rowIndex, colIndex + 1), value, column, culture, stripHtml);
                }

                ApplyRowStyle(worksheet, rowIndex, columns.Count, dataRowIndex, style);
            }
        }

        // Total general
        if (subtotalConfig.ShowGrandTotal)
        {
            rowIndex++;
            // The grand total is written in both the grouped and ungrouped paths. Without a group
            // field and with ShowGrandTotal off, only data rows are written.
            WriteSubtotalRow(worksheet, columns, aggregator, rowIndex, subtotalConfig.GrandTotalLabel, firstTextColumnIndex, culture, isGrandTotal: true);
        }

        return rowIndex;
    }

    /// <summary>
    /// Escribe una fila de subtotal con fondo diferenciado y valores calculados.
    /// </summary>
    private static void WriteSubtotalRow(
        IXLWorksheet worksheet,
        List<ColumnDefinition> columns,
        SubtotalAggregator aggregator,
        int rowIndex,
        string label,
        int firstTextColumnIndex,
        CultureInfo culture,
        bool isGrandTotal = false)
    {
        var bgColor = isGrandTotal ? GrandTotalBackground : SubtotalBackground;
        var fgColor = isGrandTotal ? GrandTotalForeground : XLColor.Black;

        for (var i = 0; i < columns.Count; i++)
        {
            var cell = worksheet.Cell(rowIndex, i + 1);
            var col = columns[i];

            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = bgColor;
            cell.Style.Font.FontColor = fgColor;

            // The label takes the first text column. When no text column exists this is column 0,
            // and the label replaces that column's subtotal value.
            if (i == firstTextColumnIndex)
            {
                cell.SetValue(label);
            }
            else
            {
                var subtotalValue = isGrandTotal
                    ? aggregator.GetGrandTotalValue(col)
                    : aggregator.GetGroupValue(col);

                if (subtotalValue.HasValue)
                {
                    // The value is converted from decimal to double because cells take double. The
                    // number format is set per cell here, because this row is styled again later
                    // by ApplyColumnFormats over the same range.
                    // Percentages on a 0-100 scale become ratios, as in WriteNumericCell.
                    var total = subtotalValue.Value;
                    if (col.DataType == ExportDataType.Percentage && (total > 1 || total < -1))
                        total = total / 100m;
                    cell.SetValue((double)total);
                    var numberFormat = GetExcelNumberFormat(col, culture);
                    if (numberFormat != null)
                    {
                        cell.Style.NumberFormat.Format = numberFormat;
                    }
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }
            }
        }
    }

    /// <summary>
    /// Encuentra el índice de la primera columna de texto para usar como label de subtotal.
    /// </summary>
    private static int FindFirstTextColumnIndex(List<ColumnDefinition> columns)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            if (columns[i].DataType == ExportDataType.Text)
                return i;
        }
        return 0;
    }

    /// <summary>
    /// Escribe un valor en una celda según su tipo de dato.
    /// </summary>
    private static void WriteCellValue(
        IXLCell cell,
        object? value,
        ColumnDefinition column,
        CultureInfo culture,
        bool stripHtml = false)
    {
        // Null and DBNull both give a truly empty cell rather than text, so sums and filters treat
        // the cell as blank.
        if (value == null || value is DBNull)
        {
            cell.SetValue(Blank.Value);
            return;
        }

        switch (column.DataType)
        {
            case ExportDataType.Integer:
            case ExportDataType.Decimal:
            case ExportDataType.Currency:
            case ExportDataType.Percentage:
                WriteNumericCell(cell, value, column);
                break;

            case ExportDataType.Date:
            case ExportDataType.DateTime:
                WriteDateTimeCell(cell, value, column, culture);
                break;

            case ExportDataType.Time:
                WriteTimeCell(cell, value, column, culture);
                break;

            case ExportDataType.Boolean:
                var boolText = ValueFormatter.FormatAsText(value, column, culture);
                cell.SetValue(boolText);
                // Booleans are written as formatted text, so they do not become native true/false
                // cells.
                break;

            default:
                var text = value.ToString() ?? string.Empty;
                if (stripHtml)
                    text = HtmlStripper.Strip(text);
                cell.SetValue(text);
                break;
        }
    }

    /// <summary>
    /// Escribe un valor numérico en la celda.
    /// </summary>
    private static void WriteNumericCell(IXLCell cell, object value, ColumnDefinition column)
    {
        var numericValue = ValueFormatter.ExtractNumericValue(value);
        if (!numericValue.HasValue)
        {
            // Values that cannot be read as numbers, dates or times are kept as text rather than
            // dropped. The column format applied later has no effect on them.
            cell.SetValue(value.ToString() ?? string.Empty);
            return;
        }

        // Para porcentajes, ClosedXML usa el formato 0.00% donde el valor es proporción (0.0-1.0)
        if (column.DataType == ExportDataType.Percentage)
        {
            var pctValue = numericValue.Value;
            // Si el valor parece ser un porcentaje en escala 0-100, convertir a proporción
            if (pctValue > 1 || pctValue < -1)
            {
                pctValue = pctValue / 100m;
            }
            cell.SetValue((double)pctValue);
            return;
        }

        cell.SetValue((double)numericValue.Value);
        // El formato numérico se aplica al rango al final (ApplyColumnFormats)
    }

    /// <summary>
    /// Escribe un valor de fecha/datetime en la celda.
    /// </summary>
    private static void WriteDateTimeCell(IXLCell cell, object value, ColumnDefinition column, CultureInfo culture)
    {
        var dateValue = ValueFormatter.ExtractDateTimeValue(value);
        if (!dateValue.HasValue)
        {
            cell.SetValue(value.ToString() ?? string.Empty);
            return;
        }

        cell.SetValue(dateValue.Value);
        // El formato de fecha se aplica al rango al final (ApplyColumnFormats)
    }

    /// <summary>
    /// Escribe un valor de hora (TimeSpan) en la celda.
    /// </summary>
    private static void WriteTimeCell(IXLCell cell, object value, ColumnDefinition column, CultureInfo culture)
    {
        var timeValue = ValueFormatter.ExtractTimeValue(value);
        if (!timeValue.HasValue)
        {
            cell.SetValue(value.ToString() ?? string.Empty);
            return;
        }

        // Guardar como duración (número de días) para que Excel lo reconozca
        cell.SetValue(timeValue.Value);
    }

    /// <summary>
    /// Aplica formatos de alineación, número y colores en las columnas (rangos).
    /// </summary>
    private static void ApplyColumnFormats(IXLWorksheet worksheet, List<ColumnDefinition> columns, int lastRow, CultureInfo culture, int offset)
    {
        var headerRow = 1 + offset;
        // Nothing is formatted when there are no data rows, which avoids a range that would end
        // above its first row.
        if (lastRow <= headerRow) return;

        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            // The range covers subtotal and total rows too, so the column alignment and format
            // also apply to them after they are written.
            var range = worksheet.Range(headerRow + 1, i + 1, lastRow, i + 1);

            // Alineación
            range.Style.Alignment.Horizontal = column.Alignment switch
            {
                HorizontalAlignment.Center => XLAlignmentHorizontalValues.Center,
                HorizontalAlignment.Right => XLAlignmentHorizontalValues.Right,
                _ => XLAlignmentHorizontalValues.Left
            };

            range.Style.Alignment.Vertical = column.VAlign switch
            {
                VerticalAlignment.Top => XLAlignmentVerticalValues.Top,
                VerticalAlignment.Bottom => XLAlignmentVerticalValues.Bottom,
                _ => XLAlignmentVerticalValues.Center
            };

            // Formato de número/fecha
            var numberFormat = GetExcelNumberFormat(column, culture);
            if (numberFormat != null)
            {
                range.Style.NumberFormat.Format = numberFormat;
            }

            // Wrap text
            if (column.WrapText)
            {
                range.Style.Alignment.WrapText = true;
            }

            // Color de texto
            if (column.FontColor != null)
            {
                range.Style.Font.FontColor = XLColor.FromHtml(column.FontColor);
            }

            // Subrayado
            if (column.Underline)
            {
                range.Style.Font.Underline = XLFontUnderlineValues.Single;
            }
        }
    }

    /// <summary>
    /// Obtiene el formato de número de Excel para un tipo de columna.
    /// </summary>
    private static string? GetExcelNumberFormat(ColumnDefinition column, CultureInfo culture)
    {
        return column.DataType switch
        {
            ExportDataType.Integer => "#,##0",
            ExportDataType.Decimal => "#,##0" + GetDecimalPart(column.Decimals),
            ExportDataType.Currency => "#,##0" + GetDecimalPart(column.Decimals) + " [$" + (column.CurrencySymbol ?? culture.NumberFormat.CurrencySymbol) + "]",
            ExportDataType.Percentage => "0" + GetDecimalPart(column.Decimals) + "%",
            ExportDataType.Date => column.Format ?? ConvertToExcelDateFormat(culture.DateTimeFormat.ShortDatePattern),
            ExportDataType.DateTime => column.Format ?? ConvertToExcelDateFormat(culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.ShortTimePattern),
            ExportDataType.Time => column.Format ?? ConvertToExcelDateFormat(culture.DateTimeFormat.ShortTimePattern),
            _ => null
        };
    }

    /// <summary>
    /// Obtiene la parte decimal del formato Excel.
    /// </summary>
    private static string GetDecimalPart(int decimals)
    {
        // Zero or negative decimals give no fraction part, e.g. Decimal with 0 yields "#,##0".
        if (decimals <= 0)
            return string.Empty;
        return "." + new string('0', decimals);
    }

    /// <summary>
    /// Convierte un formato .NET a formato Excel (los patrones son similares pero no idénticos).
    /// </summary>
    private static string ConvertToExcelDateFormat(string dotNetFormat)
    {
        // Order matters: "MM" is lowered first, then any remaining single "M". The final "m" also
        // turns month letters into the same letter Excel uses for minutes, so Excel tells them
        // apart only by context. Day, year and hour letters are passed through unchanged.
        return dotNetFormat
            .Replace("MM", "mm")
            .Replace("M", "m");
    }

    /// <summary>
    /// Ajusta los anchos de columna.
    /// </summary>
    private static void AdjustColumnWidths(IXLWorksheet worksheet, List<ColumnDefinition> columns, TabularOptions options)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            var column = worksheet.Column(i + 1);

            // An explicit positive width wins and is never clamped. Only auto-fitted widths are
            // held between MinColumnWidth and MaxColumnWidth.
            if (columns[i].Width > 0)
            {
                column.Width = columns[i].Width;
            }
            else if (options.AutoFitColumns)
            {
                // Auto-fit runs last so it measures the final values and formats of every row,
                // including headers and totals.
                column.AdjustToContents();

                if (column.Width < options.MinColumnWidth)
                    column.Width = options.MinColumnWidth;
                if (column.Width > options.MaxColumnWidth)
                    column.Width = options.MaxColumnWidth;
            }
        }
    }

    /// <summary>
    /// Aplica estilo visual a una fila de datos: fondo zebra y borde.
    /// </summary>
    private static void ApplyRowStyle(IXLWorksheet worksheet, int rowIndex, int columnCount, int dataRowIndex, TabularStyle? style)
    {
        // With no style object, data rows get neither striping nor borders.
        if (style == null) return;

        // Zebra striping
        if (style.ZebraStriping && dataRowIndex % 2 == 0)
        {
            var range = worksheet.Range(rowIndex, 1, rowIndex, columnCount);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml(style.ZebraColor);
        }

        // Borde de fila
        if (style.BorderStyle != BorderStyle.None)
        {
            var borderStyle = style.BorderStyle switch
            {
                BorderStyle.Thin => XLBorderStyleValues.Thin,
                BorderStyle.Medium => XLBorderStyleValues.Medium,
                BorderStyle.Thick => XLBorderStyleValues.Thick,
                _ => XLBorderStyleValues.None
            };
            var borderColor = XLColor.FromHtml(style.BorderColor);

            var range = worksheet.Range(rowIndex, 1, rowIndex, columnCount);
            range.Style.Border.TopBorder = borderStyle;
            range.Style.Border.TopBorderColor = borderColor;
            range.Style.Border.BottomBorder = borderStyle;
            range.Style.Border.BottomBorderColor = borderColor;
            range.Style.Border.LeftBorder = borderStyle;
            range.Style.Border.LeftBorderColor = borderColor;
            range.Style.Border.RightBorder = borderStyle;
            range.Style.Border.RightBorderColor = borderColor;
        }
    }

    /// <summary>
    /// Sanitiza el nombre de la hoja de cálculo (sin caracteres prohibidos, máx 31 chars).
    /// </summary>
    private static string SanitizeSheetName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Datos";

        var invalid = new[] { ':', '\\', '/', '?', '*', '[', ']' };
        // Split on the characters that sheet names cannot contain, then join, which removes them.
        // For example "Q1/Q2" becomes "Q1Q2".
        var sanitized = string.Join("", name.Split(invalid));

        // Sheet names are limited to 31 characters, so longer names are cut at that point.
        if (sanitized.Length > 31)
            sanitized = sanitized[..31];

        // A name made only of disallowed characters, such as "//", falls back to the default name.
        return string.IsNullOrWhiteSpace(sanitized) ? "Datos" : sanitized;
    }
}
