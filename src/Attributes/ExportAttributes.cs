using AlroMex.Models;

namespace AlroMex.Attributes;

/// <summary>
/// Atributo para marcar una propiedad como columna exportable
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public class ExportColumnAttribute : Attribute
{
    /// <summary>
    /// Sin nombre, la columna toma el nombre de la propiedad en texto legible.
    /// </summary>
    public ExportColumnAttribute()
    {
    }

    public ExportColumnAttribute(string? name)
    {
        Name = name;
    }

    /// <summary>
    /// Nombre de la columna en el documento exportado
    /// </summary>
    public string? Name { get; }

    /// <summary>
    /// Tipo de dato de la columna
    /// </summary>
    public ExportDataType DataType { get; set; } = ExportDataType.Auto;

    /// <summary>
    /// Formato personalizado para el valor (ej: "dd/MM/yyyy", "N2")
    /// </summary>
    public string? Format { get; set; }

    /// <summary>
    /// Simbolo para valores monetarios (ej: "€")
    /// </summary>
    public string? CurrencySymbol { get; set; }

    /// <summary>
    /// Para Boolean, texto a mostrar cuando es true (default: "Si")
    /// </summary>
    public string? TrueText { get; set; }

    /// <summary>
    /// Para Boolean, texto a mostrar cuando es false (default: "No")
    /// </summary>
    public string? FalseText { get; set; }

    /// <summary>
    /// Ancho de la columna en caracteres (0 = auto-ajustar)
    /// </summary>
    public int Width { get; set; }

    /// <summary>
    /// Orden en que aparece la columna (default: orden de declaracion)
    /// </summary>
    public int Order { get; set; } = int.MaxValue;

    /// <summary>
    /// Decimales para formato numerico (default: -1 = automatico)
    /// </summary>
    public int Decimals { get; set; } = -1;

    /// <summary>
    /// Tipo de subtotal a calcular para esta columna
    /// </summary>
    public SubtotalType Subtotal { get; set; } = SubtotalType.None;

    /// <summary>
    /// Si es true, el texto hace wrap dentro de la celda (default: false = una linea)
    /// </summary>
    public bool WrapText { get; set; } = false;

    /// <summary>
    /// Color de la fuente en hex (ej: "FF0000" para rojo)
    /// </summary>
    public string? FontColor { get; set; }

    /// <summary>
    /// Si el texto debe ir subrayado (default: false)
    /// </summary>
    public bool Underline { get; set; } = false;
}

/// <summary>
/// Atributo para marcar una propiedad como columna de agrupacion
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public class ExportGroupAttribute(string name) : Attribute
{
    /// <summary>
    /// Nombre del grupo
    /// </summary>
    public string Name { get; } = name;

    /// <summary>
    /// Orden del grupo
    /// </summary>
    public int Order { get; set; }
}

/// <summary>
/// Atributo para excluir una propiedad de la exportacion
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public class ExportIgnoreAttribute : Attribute
{
}

/// <summary>
/// Atributo para marcar una clase como exportable con opciones
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public class ExportDocumentAttribute : Attribute
{
    /// <summary>
    /// Titulo del documento
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Autor del documento
    /// </summary>
    public string? Author { get; set; }
}
