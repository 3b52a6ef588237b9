using AlroMex.Attributes;
using AlroMex.Core;
using AlroMex.Exceptions;
using AlroMex.Interfaces;
using AlroMex.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace AlroMex.Exporters.Document;

/// <summary>
/// Implementacion del exportador documental: orquesta el pipeline completo
/// ModelAnalyzer → Generador documental → ExportResult y aplica validacion
/// de formato (solo Docx/Odt/Txt) con fallo rapido.
/// Delega en la logica de <see cref="ModelAnalyzer"/>
/// y se apoya en Core/.
/// </summary>
public class DocumentExporter : IDocumentExporter
{
    /// <summary>
    /// Only these three formats pass ValidateDocumentFormat; any other value is rejected before any
    /// model analysis runs.
    /// </summary>
    private static readonly HashSet<ExportFormat> DocumentFormats =
    [
        ExportFormat.Docx,
        ExportFormat.Odt,
        ExportFormat.Txt
    ];

    private readonly ILogger<DocumentExporter> _logger;

    public DocumentExporter(ILogger<DocumentExporter> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    /// <exception cref="ValidationException">
    /// Si el modelo no puede procesarse segun su mapeo/atributos.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Si el formato no es documental — fallo rapido antes del pipeline.
    /// </exception>
    public Task<ExportResult> ExportAsync<T>(T data, ExportFormat format, DocumentOptions? options = null) where T : class
    {
        // Null data and a non-document format both fail before analysis, so invalid calls never
        // reach the generators.
        ArgumentNullException.ThrowIfNull(data, nameof(data));
        ValidateDocumentFormat(format);
        options ??= new DocumentOptions();

        // Pipeline: Atributos/Modelo → Columnas lógicas
        var columns = ModelAnalyzer.Analyze<T>();

        // Cabecera del documento desde el atributo [ExportDocument] si no se especifico
        var metadata = ModelAnalyzer.GetDocumentMetadata<T>();
        // Values already set in options win; the attribute title and author only fill gaps, in a
        // copy of options, so the caller's object is not modified.
        if (metadata?.Title is not null && options.Title is null)
            options = options with { Title = metadata.Title };
        if (metadata?.Author is not null && options.Author is null)
            options = options with { Author = metadata.Author };

        // Columnas ausentes/null -> celda vacia; se tolera sin fallo
        var columnsByFieldId = columns.ToDictionary(c => c.FieldId);
        // The lookup only receives FieldIds taken from these same columns, so the indexer does not
        // miss; a null value is passed on to the formatter.
        Func<string, object?> getValue = fieldId =>
            ModelAnalyzer.GetValue(data, columnsByFieldId[fieldId]);

        _logger.LogInformation(
            "Exportando {Format} documental desde tipo {Type}, {ColCount} campos",
            format, typeof(T).Name, columns.Count);

        var stopwatch = Stopwatch.StartNew();
        var result = GenerateForFormat(format, columns, getValue, options);
        stopwatch.Stop();

        _logger.LogInformation(
            "Exportacion {Format} completada en {ElapsedMs}ms",
            format, stopwatch.ElapsedMilliseconds);

        // Generation runs synchronously, so the result is wrapped in a completed task.
        return Task.FromResult(result);
    }

    /// <inheritdoc />
    /// <exception cref="ValidationException">
    /// Si la definicion no puede procesarse segun su definicion/atributos.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Si el formato no es documental — fallo rapido antes del pipeline.
    /// </exception>
    public Task<ExportResult> ExportAsync(
        IDictionary<string, object?> data,
        ExportDefinition definition,
        ExportFormat format,
        DocumentOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data, nameof(data));
        ArgumentNullException.ThrowIfNull(definition, nameof(definition));
        ValidateDocumentFormat(format);
        options ??= new DocumentOptions();

        // Pipeline: Definición (atributos) -> Columnas lógicas
        var columns = DefinitionAnalyzer.Analyze(definition);

        // La cabecera viene de la propia definicion si no se sobreescribe por options.
        if (definition.Title is not null && options.Title is null)
            options = options with { Title = definition.Title };
        // As with the typed overload, the definition only fills a title or author that options
        // left null.
        if (definition.Author is not null && options.Author is null)
            options = options with { Author = definition.Author };

        var columnsByFieldId = columns.ToDictionary(c => c.FieldId);
        Func<string, object?> getValue = fieldId =>
            DefinitionAnalyzer.GetValue(data, columnsByFieldId[fieldId]);

        _logger.LogInformation(
            "Exportando {Format} documental desde definicion manual '{Title}', {ColCount} campos",
            format, definition.Title ?? "(sin titulo)", columns.Count);

        var stopwatch = Stopwatch.StartNew();
        var result = GenerateForFormat(format, columns, getValue, options);
        stopwatch.Stop();

        _logger.LogInformation(
            "Exportacion {Format} completada en {ElapsedMs}ms",
            format, stopwatch.ElapsedMilliseconds);

        return Task.FromResult(result);
    }

    private ExportResult GenerateForFormat(
        ExportFormat format,
        List<ColumnDefinition> columns,
        Func<string, object?> getValue,
        DocumentOptions options)
    {
        try
        {
            // The default arm is not expected after ValidateDocumentFormat but keeps the switch
            // exhaustive.
            return format switch
            {
                ExportFormat.Docx => new DocxExporter(_logger).Generate(columns, getValue, options),
                ExportFormat.Odt => new OdtExporter(_logger).Generate(columns, getValue, options),
                ExportFormat.Txt => new TxtExporter(_logger).Generate(columns, getValue, options),
                _ => throw new ArgumentException($"Formato '{format}' no es documental.", nameof(format))
            };
        }
        catch (Exception ex) when (ex is not ArgumentException)
        {
            _logger.LogError(ex, "Error generando exportacion documental {Format}: {Message}",
                format, ex.Message);
            throw;
        }
    }

    private static void ValidateDocumentFormat(ExportFormat format)
    {
        if (!DocumentFormats.Contains(format))
            throw new ArgumentException(
                $"El formato '{format}' no es documental. " +
                "Use ExportFormat.Docx, ExportFormat.Odt o ExportFormat.Txt para exportaciones documentales. " +
                "Para tabulares (Xlsx/Ods/Csv) use ITabularExporter.", nameof(format));
    }
}
