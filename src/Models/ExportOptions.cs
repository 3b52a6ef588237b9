using System.Globalization;

namespace AlroMex.Models;

/// <summary>
/// Opciones comunes a las exportaciones tabulares y documentales.
/// </summary>
public abstract record ExportOptionsBase
{
    /// <summary>Nombre del archivo generado; null = se deriva del titulo o la hoja.</summary>
    public string? FileName { get; set; }

    /// <summary>Imagen de cabecera (logo); null = sin imagen.</summary>
    public HeaderImage? HeaderImage { get; set; }

    /// <summary>Cultura para fechas, numeros y monedas; null = cultura actual.</summary>
    public CultureInfo? Culture { get; set; }

    /// <summary>Cultura que se aplica: <see cref="Culture"/> o, si es null, la cultura actual.</summary>
    public CultureInfo EffectiveCulture => Culture ?? CultureInfo.CurrentCulture;
}

/// <summary>
/// Opciones de exportacion documental (Docx, Odt, Txt).
/// </summary>
public record DocumentOptions : ExportOptionsBase
{
    /// <summary>Titulo del documento; null = se toma de [ExportDocument] o de la definicion.</summary>
    public string? Title { get; set; }

    /// <summary>Autor del documento; null = se toma de [ExportDocument] o de la definicion.</summary>
    public string? Author { get; set; }

    /// <summary>Layout del documento.</summary>
    public DocumentLayout Layout { get; set; } = DocumentLayout.LabelValue;
}

/// <summary>
/// Opciones de exportacion tabular (Xlsx, Ods, Csv).
/// </summary>
public record TabularOptions : ExportOptionsBase
{
    /// <summary>Nombre de la hoja; "Datos" se considera no establecido y se sustituye por el titulo.</summary>
    public string SheetName { get; set; } = "Datos";

    /// <summary>Estilo visual; null = sin zebra, sin bordes y colores de cabecera por defecto.</summary>
    public TabularStyle? Style { get; set; }

    /// <summary>Configuracion de subtotales; null = sin subtotales.</summary>
    public SubtotalConfiguration? Subtotals { get; set; }

    /// <summary>Si se quitan las etiquetas HTML de las celdas de texto.</summary>
    public bool StripHtml { get; set; }

    /// <summary>Si se anade auto-filtro a la cabecera.</summary>
    public bool AutoFilter { get; set; } = true;

    /// <summary>Si se inmoviliza la fila de cabecera.</summary>
    public bool FreezeHeader { get; set; } = true;

    /// <summary>Si se ajusta el ancho de las columnas al contenido.</summary>
    public bool AutoFitColumns { get; set; } = true;

    /// <summary>Ancho minimo de columna en caracteres.</summary>
    public double MinColumnWidth { get; set; } = 8;

    /// <summary>Ancho maximo de columna en caracteres.</summary>
    public double MaxColumnWidth { get; set; } = 60;
}

/// <summary>
/// Estilo visual de la tabla exportada.
/// </summary>
public class TabularStyle
{
    /// <summary>Color de fondo de la cabecera (hex).</summary>
    public string HeaderBackgroundColor { get; set; } = "#2c3e50";

    /// <summary>Color del texto de la cabecera (hex).</summary>
    public string HeaderForegroundColor { get; set; } = "#ffffff";

    /// <summary>Tamano de fuente de la cabecera en puntos.</summary>
    public double HeaderFontSize { get; set; } = 10;

    /// <summary>Altura de la fila de cabecera en puntos.</summary>
    public double HeaderRowHeight { get; set; } = 22;

    /// <summary>Si las filas pares llevan fondo alterno.</summary>
    public bool ZebraStriping { get; set; }

    /// <summary>Color de fondo de las filas alternas (hex).</summary>
    public string ZebraColor { get; set; } = "#f2f4f4";

    /// <summary>Borde de las filas de datos.</summary>
    public BorderStyle BorderStyle { get; set; } = BorderStyle.None;

    /// <summary>Color del borde (hex).</summary>
    public string BorderColor { get; set; } = "#bdc3c7";
}

/// <summary>
/// Configuracion de subtotales por grupo y total general.
/// </summary>
public class SubtotalConfiguration
{
    /// <summary>Campo de corte para agrupar; null = un solo bloque sin filas de subtotal.</summary>
    public string? GroupByFieldId { get; set; }

    /// <summary>Etiqueta de las filas de subtotal (seguida del valor del grupo).</summary>
    public string SubtotalLabel { get; set; } = "Subtotal";

    /// <summary>Etiqueta de la fila de total general.</summary>
    public string GrandTotalLabel { get; set; } = "Total general";

    /// <summary>Si se escribe la fila de total general.</summary>
    public bool ShowGrandTotal { get; set; } = true;
}

/// <summary>
/// Imagen de cabecera (logo) incrustada en el archivo.
/// </summary>
public class HeaderImage
{
    /// <summary>Bytes de la imagen.</summary>
    public required byte[] Data { get; set; }

    /// <summary>Tipo MIME (image/png o image/jpeg).</summary>
    public required string MimeType { get; set; }

    /// <summary>Ancho en centimetros.</summary>
    public double WidthCm { get; set; }

    /// <summary>Alto en centimetros.</summary>
    public double HeightCm { get; set; }

    /// <summary>Extension de archivo segun <see cref="MimeType"/>.</summary>
    public string FileExtension => MimeType == "image/jpeg" ? ".jpg" : ".png";
}
