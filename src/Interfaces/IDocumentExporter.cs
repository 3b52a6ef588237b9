using AlroMex.Models;

namespace AlroMex.Interfaces;

/// <summary>
/// Interfaz para exportacion de documentos con formato libre (Word/ODT, Txt)
/// </summary>
public interface IDocumentExporter
{
    /// <summary>
    /// Exporta un objeto a un documento usando reflexion para mapear propiedades
    /// </summary>
    /// <typeparam name="T">Tipo del objeto a exportar</typeparam>
    /// <param name="data">Objeto con datos</param>
    /// <param name="format">Formato de salida (Docx, Odt, Txt)</param>
    /// <param name="options">Opciones del documento</param>
    /// <returns>Resultado con archivo generado y bytes</returns>
    Task<ExportResult> ExportAsync<T>(T data, ExportFormat format, DocumentOptions? options = null) where T : class;

    /// <summary>
    /// Exporta un diccionario con metadatos explícitos
    /// </summary>
    /// <param name="data">Diccionario de datos</param>
    /// <param name="definition">Definición del documento</param>
    /// <param name="format">Formato de salida (Docx, Odt, Txt)</param>
    /// <param name="options">Opciones del documento</param>
    /// <returns>Resultado con archivo generado y bytes</returns>
    Task<ExportResult> ExportAsync(IDictionary<string, object?> data, ExportDefinition definition, ExportFormat format, DocumentOptions? options = null);
}
