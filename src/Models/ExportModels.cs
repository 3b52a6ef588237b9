namespace AlroMex.Models;

/// <summary>
/// Formatos de salida soportados
/// </summary>
public enum ExportFormat
{
    /// <summary>Excel Open XML</summary>
    Xlsx,
    /// <summary>OpenDocument Spreadsheet</summary>
    Ods,
    /// <summary>Valores separados por comas</summary>
    Csv,
    /// <summary>Documento Word Open XML</summary>
    Docx,
    /// <summary>OpenDocument Text</summary>
    Odt,
    /// <summary>Texto plano</summary>
    Txt
}

/// <summary>
/// Tipos de dato para exportacion
/// </summary>
public enum ExportDataType
{
    /// <summary>Deteccion automatica por el tipo de la propiedad</summary>
    Auto,
    /// <summary>Texto</summary>
    Text,
    /// <summary>Numero entero</summary>
    Integer,
    /// <summary>Numero decimal</summary>
    Decimal,
    /// <summary>Moneda</summary>
    Currency,
    /// <summary>Porcentaje</summary>
    Percentage,
    /// <summary>Fecha</summary>
    Date,
    /// <summary>Fecha y hora</summary>
    DateTime,
    /// <summary>Hora</summary>
    Time,
    /// <summary>Booleano</summary>
    Boolean
}

/// <summary>
/// Tipo de subtotal a calcular
/// </summary>
public enum SubtotalType
{
    /// <summary>Sin subtotal</summary>
    None,
    /// <summary>Suma</summary>
    Sum,
    /// <summary>Cuenta</summary>
    Count,
    /// <summary>Promedio</summary>
    Average,
    /// <summary>Minimo</summary>
    Min,
    /// <summary>Maximo</summary>
    Max
}

/// <summary>
/// Tipo de borde para tablas
/// </summary>
public enum BorderStyle
{
    /// <summary>Sin borde</summary>
    None,
    /// <summary>Delgado</summary>
    Thin,
    /// <summary>Medio</summary>
    Medium,
    /// <summary>Grueso</summary>
    Thick
}

/// <summary>
/// Layout del documento
/// </summary>
public enum DocumentLayout
{
    /// <summary>Pares etiqueta:valor en lineas</summary>
    LabelValue,
    /// <summary>Secciones con tablas independientes</summary>
    Sections,
    /// <summary>Texto narrativo con placeholders</summary>
    Narrative
}
