using System.Text;
using AlroMex.Core;
using AlroMex.Models;
using Microsoft.Extensions.Logging;

namespace AlroMex.Exporters.Tabular;

/// <summary>
/// Generador de archivos CSV (separados por comas, UTF-8 con BOM).
/// Solo filas de datos: sin filas de grupo ni de subtotal.
/// </summary>
internal class CsvExporter
{
    private readonly ILogger _logger;

    public CsvExporter(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Genera un CSV con una linea de cabecera y una linea por fila, en el orden de las columnas.
    /// </summary>
    public ExportResult Generate(
        List<ColumnDefinition> columns,
        IEnumerable<Func<string, object?>> rows,
        TabularOptions options)
    {
        var culture = options.EffectiveCulture;
        var sb = new StringBuilder();

        sb.AppendLine(string.Join(",", columns.Select(c => EscapeField(c.DisplayName))));

        var rowCount = 0;
        foreach (var rowData in rows)
        {
            rowCount++;
            var fields = columns.Select(column =>
            {
                var text = ValueFormatter.FormatAsText(rowData(column.FieldId), column, culture);
                if (options.StripHtml && column.DataType == ExportDataType.Text)
                    text = HtmlStripper.Strip(text);
                return EscapeField(text);
            });
            sb.AppendLine(string.Join(",", fields));
        }

        // UTF-8 con BOM, igual que el TXT, para que Excel detecte la codificacion
        var memoryStream = new MemoryStream();
        memoryStream.Write([0xEF, 0xBB, 0xBF]);
        memoryStream.Write(Encoding.UTF8.GetBytes(sb.ToString()));
        memoryStream.Position = 0;

        var fileName = options.FileName ?? ExportResult.GenerateFileName(options.SheetName, ExportFormat.Csv);
        _logger.LogDebug("CSV generado: {FileName}, {RowCount} filas, {ColCount} columnas",
            fileName, rowCount, columns.Count);

        return new ExportResult(memoryStream, ExportResult.GetContentType(ExportFormat.Csv), fileName);
    }

    /// <summary>
    /// Entrecomilla un campo con coma, comillas o salto de linea, duplicando las comillas.
    /// </summary>
    private static string EscapeField(string field)
    {
        if (field.IndexOfAny([',', '"', '\n', '\r']) < 0)
            return field;

        return "\"" + field.Replace("\"", "\"\"") + "\"";
    }
}
