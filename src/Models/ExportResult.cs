namespace AlroMex.Models;

/// <summary>
/// Resultado de una exportacion: el archivo generado, su tipo MIME y su nombre.
/// Es duenio del stream y lo libera al liberarse.
/// </summary>
public sealed class ExportResult : IDisposable
{
    /// <summary>
    /// Crea un resultado sobre un stream ya posicionado al inicio.
    /// </summary>
    public ExportResult(Stream stream, string contentType, string fileName)
    {
        Stream = stream;
        ContentType = contentType;
        FileName = fileName;
    }

    /// <summary>Contenido del archivo generado.</summary>
    public Stream Stream { get; }

    /// <summary>Tipo MIME del archivo.</summary>
    public string ContentType { get; }

    /// <summary>Nombre sugerido del archivo, con extension.</summary>
    public string FileName { get; }

    /// <summary>
    /// Devuelve el tipo MIME de un formato de salida.
    /// </summary>
    public static string GetContentType(ExportFormat format) => format switch
    {
        ExportFormat.Xlsx => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ExportFormat.Ods => "application/vnd.oasis.opendocument.spreadsheet",
        ExportFormat.Csv => "text/csv",
        ExportFormat.Docx => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ExportFormat.Odt => "application/vnd.oasis.opendocument.text",
        ExportFormat.Txt => "text/plain",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Formato no soportado.")
    };

    /// <summary>
    /// Construye un nombre de archivo a partir de un nombre base, sin caracteres invalidos
    /// para nombres de archivo, con la extension del formato.
    /// </summary>
    public static string GenerateFileName(string baseName, ExportFormat format)
    {
        // Caracteres que Windows no admite (Linux solo rechaza '/' y '\0'), para que el nombre sirva en cualquier sistema.
        var cleanName = new string(baseName.Where(c => !char.IsControl(c) && !"<>:\"/\\|?*".Contains(c)).ToArray());
        return cleanName + "." + format.ToString().ToLowerInvariant();
    }

    /// <inheritdoc />
    public void Dispose() => Stream.Dispose();
}
