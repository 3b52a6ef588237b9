using AlroMex.Models;

namespace AlroMex.Interfaces;

/// <summary>
/// Interfaz para exportacion de datos tabulares (Excel/ODS, CSV)
/// </summary>
public interface ITabularExporter
{
    /// <summary>
    /// Exporta una lista de objetos a un archivo tabular usando reflexion para mapear columnas
    /// </summary>
    /// <typeparam name="T">Tipo de los objetos a exportar</typeparam>
    /// <param name="data">Lista de objetos con datos</param>
    /// <param name="format">Formato de salida (Xlsx, Ods, Csv)</param>
    /// <param name="options">Opciones de tabulado</param>
    /// <returns>Resultado con archivo generado y bytes</returns>
    Task<ExportResult> ExportAsync<T>(IEnumerable<T> data, ExportFormat format, TabularOptions? options = null) where T : class;

    /// <summary>
    /// Exporta una lista de diccionarios con definicion explicita de columnas
    /// </summary>
    /// <param name="data">Lista de diccionarios (columna -> valor)</param>
    /// <param name="definition">Definición del documento con columnas</param>
    /// <param name="format">Formato de salida (Xlsx, Ods, Csv)</param>
    /// <param name="options">Opciones de tabulado</param>
    /// <returns>Resultado con archivo generado y bytes</returns>
    Task<ExportResult> ExportAsync(IEnumerable<IDictionary<string, object?>> data, ExportDefinition definition, ExportFormat format, TabularOptions? options = null);
}
