using AlroMex.Core;

namespace AlroMex.Models;

/// <summary>
/// Definicion explicita de un documento o tabla para exportar datos sin modelo tipado
/// (diccionarios campo -> valor).
/// </summary>
public class ExportDefinition
{
    /// <summary>Titulo del documento (nombre de hoja en tabulares).</summary>
    public string? Title { get; set; }

    /// <summary>Autor del documento.</summary>
    public string? Author { get; set; }

    /// <summary>Columnas o campos a exportar.</summary>
    public List<ExportColumn> Columns { get; set; } = [];
}

/// <summary>
/// Columna o campo de una <see cref="ExportDefinition"/>.
/// </summary>
public class ExportColumn
{
    /// <summary>Clave del campo en el diccionario de datos.</summary>
    public required string FieldId { get; set; }

    /// <summary>Nombre visible de la columna o campo.</summary>
    public required string DisplayName { get; set; }

    /// <summary>Tipo de dato; en definicion manual debe ser explicito (Auto se rechaza).</summary>
    public ExportDataType DataType { get; set; } = ExportDataType.Auto;

    /// <summary>Orden de la columna.</summary>
    public int Order { get; set; }

    /// <summary>Decimales (default: -1 = segun el tipo).</summary>
    public int Decimals { get; set; } = -1;

    /// <summary>Formato personalizado para fechas y horas (ej: "dd/MM/yyyy").</summary>
    public string? Format { get; set; }

    /// <summary>Simbolo para valores monetarios (ej: "€").</summary>
    public string? CurrencySymbol { get; set; }

    /// <summary>Texto para true en columnas booleanas.</summary>
    public string? TrueText { get; set; }

    /// <summary>Texto para false en columnas booleanas.</summary>
    public string? FalseText { get; set; }

    /// <summary>Ancho de la columna en caracteres (0 = auto-ajustar).</summary>
    public int Width { get; set; }

    /// <summary>Nombre del grupo (null = sin grupo).</summary>
    public string? GroupName { get; set; }

    /// <summary>Orden del grupo.</summary>
    public int GroupOrder { get; set; }

    /// <summary>Tipo de subtotal de la columna.</summary>
    public SubtotalType Subtotal { get; set; } = SubtotalType.None;

    /// <summary>Si el texto hace wrap dentro de la celda.</summary>
    public bool WrapText { get; set; }

    /// <summary>Color de la fuente en hex (ej: "#FF0000").</summary>
    public string? FontColor { get; set; }

    /// <summary>Si el texto va subrayado.</summary>
    public bool Underline { get; set; }

    /// <summary>Alineacion vertical (default: centro).</summary>
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Center;
}
