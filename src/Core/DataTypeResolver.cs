using AlroMex.Models;

namespace AlroMex.Core;

/// <summary>
/// Resolves <see cref="ExportDataType.Auto"/> to a concrete type based on the CLR type
/// of the POCO property. Also resolves decimal places via -1 (default by type).
/// </summary>
public static class DataTypeResolver
{
    /// <summary>
    /// Resolves an <see cref="ExportDataType.Auto"/> to a concrete type based on a CLR type.
    /// </summary>
    public static ExportDataType ResolveFromClrType(Type clrType)
    {
        // Nullable wrappers such as int? resolve the same way as their underlying type.
        var underlying = Nullable.GetUnderlyingType(clrType) ?? clrType;

        if (underlying == typeof(int) || underlying == typeof(long) || underlying == typeof(short) || underlying == typeof(byte) ||
            underlying == typeof(uint) || underlying == typeof(ulong) || underlying == typeof(ushort) || underlying == typeof(sbyte))
            return ExportDataType.Integer;

        if (underlying == typeof(decimal) || underlying == typeof(double) || underlying == typeof(float))
            return ExportDataType.Decimal;

        // DateTime maps to Date, not DateTime, so its time part is not signalled by the type;
        // DateTimeOffset maps to DateTime.
        if (underlying == typeof(DateTime) || underlying == typeof(DateOnly))
            return ExportDataType.Date;

        if (underlying == typeof(DateTimeOffset))
            return ExportDataType.DateTime;

        if (underlying == typeof(TimeOnly) || underlying == typeof(TimeSpan))
            return ExportDataType.Time;

        if (underlying == typeof(bool))
            return ExportDataType.Boolean;

        // Any other type, including enums, strings and nested objects, falls through to Text.
        return ExportDataType.Text;
    }

    /// <summary>
    /// Resolves the final <see cref="ExportDataType"/> using the specified type or by inference from CLR type.
    /// </summary>
    public static ExportDataType Resolve(ExportDataType specifiedType, Type clrType)
    {
        // An explicit type always wins, even if it does not match the CLR type.
        if (specifiedType == ExportDataType.Auto)
            return ResolveFromClrType(clrType);

        return specifiedType;
    }

    /// <summary>
    /// Resolves the number of decimal places. -1 = use default by type.
    /// </summary>
    public static int ResolveDecimals(int specifiedDecimals, ExportDataType dataType)
    {
        // Any value of zero or above is kept as given, so 0 forces whole numbers; only negative
        // values pick the per-type default.
        if (specifiedDecimals >= 0) return specifiedDecimals;

        // For example, -1 with Currency gives 2, and -1 with Date gives 0.
        return dataType switch
        {
            ExportDataType.Integer => 0,
            ExportDataType.Decimal => 2,
            ExportDataType.Currency => 2,
            ExportDataType.Percentage => 2,
            _ => 0
        };
    }

    /// <summary>
    /// Resolves the boolean text for true. null falls back to "Si".
    /// </summary>
    public static string ResolveTrueText(string? specifiedText) => specifiedText ?? "Si";

    /// <summary>
    /// Resolves the boolean text for false. null falls back to "No".
    /// </summary>
    public static string ResolveFalseText(string? specifiedText) => specifiedText ?? "No";
}
