using AlroMex.Attributes;
using AlroMex.Core;
using AlroMex.Interfaces;
using AlroMex.Models;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace AlroMex.Exporters.Tabular;

/// <summary>
/// Exportador tabular de datos (XLSX, ODS, CSV) basado en modelos POCO tipados.
/// Acepta objetos decorados con <see cref="ExportColumnAttribute"/> y
/// <see cref="ExportDocumentAttribute"/>, y genera archivos en formatos tabulares.
/// Thread-safe: una instancia puede utilizarse concurrentemente sin estado mutable.
/// </summary>
public class TabularExporter : ITabularExporter
{
    /// <summary>Conjunto de formatos soportados por este exportador.</summary>
    private static readonly HashSet<ExportFormat> TabularFormats =
    [
        ExportFormat.Xlsx,
        ExportFormat.Ods,
        ExportFormat.Csv,
    ];

    private readonly ILogger<TabularExporter> _logger;

    /// <summary>
    /// Inicializa una nueva instancia de <see cref="TabularExporter"/>.
    /// </summary>
    /// <param name="logger">Logger para registrar eventos y errores.</param>
    public TabularExporter(ILogger<TabularExporter> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    /// <exception cref="ArgumentNullException">Cuando <paramref name="data"/> es <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">
    /// Cuando <paramref name="format"/> no es un formato tabular.
    /// </exception>
    public Task<ExportResult> ExportAsync<T>(
        IEnumerable<T> data,
        ExportFormat format,
        TabularOptions? options = null)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(data);
        // The format is checked before options are defaulted or the model is analyzed, so an
        // unsupported format fails before any other work.
        ValidateTabularFormat(format);

        // A null options value gets a fresh instance; the sheet-name change below works on a copy,
        // so the caller's object is never modified.
        options ??= new TabularOptions();

        // Analizar el modelo una sola vez
        List<ColumnDefinition> columns = ModelAnalyzer.Analyze<T>();
        ExportDocumentAttribute? docMeta = ModelAnalyzer.GetDocumentMetadata<T>();

        // Aplicar metadatos del documento si existen
        if (docMeta?.Title is not null && options.SheetName == "Datos")
        {
            // This writes into a copy of the caller's options, so a reused instance keeps its own
            // sheet name. "Datos" is treated as "not set", so a caller who sets exactly
            // "Datos" still gets the title instead.
            options = options with { SheetName = docMeta.Title };
        }

        // Pre-indexar columnas por FieldId para evitar FirstOrDefault lineal en cada celda.
        // Complejidad de búsqueda: O(1) por celda en vez de O(N) lineal.
        Dictionary<string, ColumnDefinition> columnsByFieldId =
            columns.ToDictionary(c => c.FieldId);

        // Provider pattern: cada item mapea FieldId a su valor usando el índice
        IEnumerable<Func<string, object?>> rows = data.Select(item => (Func<string, object?>)(fieldId =>
            ModelAnalyzer.GetValue(item, columnsByFieldId[fieldId])));

        ValidateSubtotals(options, columns);

        _logger.LogInformation(
            "Exportando {Format} tabular desde tipo {Type}, {ColCount} columnas",
            format, typeof(T).Name, columns.Count);

        Stopwatch sw = Stopwatch.StartNew();
        // Because rows are lazy, the elapsed time includes enumerating and reading the source
        // data, not just writing the file.
        ExportResult result = GenerateForFormat(format, columns, rows, options);
        sw.Stop();

        _logger.LogInformation(
            "Exportacion {Format} completada en {ElapsedMs}ms",
            format, sw.ElapsedMilliseconds);

        // All work runs synchronously, and validation exceptions are thrown directly from the call
        // rather than through the returned Task.
        return Task.FromResult(result);
    }

    /// <inheritdoc />
    /// <exception cref="ArgumentNullException">Cuando <paramref name="data"/> o <paramref name="definition"/> son <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">
    /// Cuando <paramref name="format"/> no es un formato tabular.
    /// </exception>
    public Task<ExportResult> ExportAsync(
        IEnumerable<IDictionary<string, object?>> data,
        ExportDefinition definition,
        ExportFormat format,
        TabularOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(definition);
        ValidateTabularFormat(format);

        options ??= new TabularOptions();

        // Duplicate FieldIds make the ToDictionary below throw ArgumentException before anything
        // is generated or logged.
        List<ColumnDefinition> columns = DefinitionAnalyzer.Analyze(definition);

        // Aplicar metadatos de la definición si existen
        if (definition.Title is not null && options.SheetName == "Datos")
        {
            options = options with { SheetName = definition.Title };
        }

        // Pre-indexar columnas por FieldId para búsqueda O(1) por celda
        Dictionary<string, ColumnDefinition> columnsByFieldId =
            columns.ToDictionary(c => c.FieldId);

        // Rows are lazy. The data source is enumerated only inside the generator, so errors from
        // it surface there and are logged by GenerateForFormat. A fieldId missing from the index
        // throws KeyNotFoundException.
        IEnumerable<Func<string, object?>> rows = data.Select(
            dict => (Func<string, object?>)(fieldId =>
                DefinitionAnalyzer.GetValue(dict, columnsByFieldId[fieldId])));

        ValidateSubtotals(options, columns);

        _logger.LogInformation(
            "Exportando {Format} tabular desde definicion manual '{Title}', {ColCount} columnas",
            format, definition.Title ?? "(sin titulo)", columns.Count);

        Stopwatch sw = Stopwatch.StartNew();
        ExportResult result = GenerateForFormat(format, columns, rows, options);
        sw.Stop();

        _logger.LogInformation(
            "Exportacion {Format} completada en {ElapsedMs}ms",
            format, sw.ElapsedMilliseconds);

        return Task.FromResult(result);
    }

    /// <summary>
    /// Delega la generación al exporter concreto según el formato.
    /// </summary>
    private ExportResult GenerateForFormat(
        ExportFormat format,
        List<ColumnDefinition> columns,
        IEnumerable<Func<string, object?>> rows,
        TabularOptions options)
    {
        try
        {
            return format switch
            {
                ExportFormat.Xlsx => new XlsxExporter(_logger).Generate(columns, rows, options),
                ExportFormat.Ods => new OdsExporter(_logger).Generate(columns, rows, options),
                ExportFormat.Csv => new CsvExporter(_logger).Generate(columns, rows, options),
                _ => throw new ArgumentException(
                    $"Formato '{format}' no es tabular.", nameof(format)),
            };
        }
        catch (ArgumentException)
        {
            // Argument errors are rethrown without an error log so that invalid input is not
            // reported as a generation failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error generando exportacion tabular {Format}: {Message}",
                format, ex.Message);
            // A bare throw preserves the original stack trace after logging.
            throw;
        }
    }

    /// <summary>
    /// Emite una advertencia si el <see cref="SubtotalConfiguration.GroupByFieldId"/> no coincide
    /// con ninguna columna del documento. Esto ayuda a detectar errores de configuración.
    /// </summary>
    private void ValidateSubtotals(TabularOptions options, List<ColumnDefinition> columns)
    {
        string? groupField = options.Subtotals?.GroupByFieldId;
        // This only warns and never throws. It does nothing when subtotals or their group field
        // are null, and with no columns at all any group field triggers the warning.
        if (groupField is not null && columns.All(c => c.FieldId != groupField))
        {
            _logger.LogWarning(
                "SubtotalConfiguration.GroupByFieldId '{GroupByFieldId}' no coincide con ninguna columna definida. " +
                "Los subtotales de grupo no se generaran correctamente.",
                groupField);
        }
    }

    /// <summary>
    /// Verifica que el formato solicitado sea tabular (XLSX, ODS o CSV).
    /// </summary>
    /// <exception cref="ArgumentException">Cuando el formato no es tabular.</exception>
    private static void ValidateTabularFormat(ExportFormat format)
    {
        // This set and the switch in GenerateForFormat must list the same formats. A format added
        // here but not there reaches the switch's default arm and throws.
        if (!TabularFormats.Contains(format))
        {
            throw new ArgumentException(
                $"El formato '{format}' no es tabular. " +
                "Use ExportFormat.Xlsx, ExportFormat.Ods o ExportFormat.Csv para exportaciones tabulares. " +
                "Para documentos (Docx/Odt/Txt) use IDocumentExporter.",
                nameof(format));
        }
    }
}
