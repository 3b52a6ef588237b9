namespace AlroMex.Core;

/// <summary>
/// Alineacion horizontal del contenido
/// </summary>
public enum HorizontalAlignment
{
    /// <summary>Izquierda</summary>
    Left,
    /// <summary>Centro</summary>
    Center,
    /// <summary>Derecha</summary>
    Right
}

/// <summary>
/// Alineacion vertical del contenido
/// </summary>
public enum VerticalAlignment
{
    /// <summary>Arriba</summary>
    Top,
    /// <summary>Centro</summary>
    Center,
    /// <summary>Abajo</summary>
    Bottom
}
