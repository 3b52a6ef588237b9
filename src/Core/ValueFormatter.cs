/*
 * Turns one raw cell value into display text according to a ColumnDefinition's data type, using
 * the given culture for numbers, dates and times. FormatAsText is the entry point: it returns an
 * empty string for null or DBNull, dispatches on DataType to a private formatter, then caps the
 * result at MaxCellTextLength. The public Extract helpers normalize many CLR types into a decimal,
 * a DateTime or a TimeSpan, and return null when they cannot. When that happens, each formatter
 * falls back to the value's own ToString text rather than formatting it.
 */
using System.Globalization;
using AlroMex.Models;

namespace AlroMex.Core;

public static class ValueFormatter
{
    /// <summary>
    /// Cell text longer than this is cut to exactly 32767 characters by FormatAsText, so any
    /// trailing content beyond that point is lost.
    /// </summary>
    public const int MaxCellTextLength = 32767;

    public static string FormatAsText(object? value, ColumnDefinition column, CultureInfo culture)
    {
        if (value is null || value is DBNull)
        {
            return string.Empty;
        }

        // Auto and any unlisted type fall through to plain ToString, so Auto gets typed formatting
        // only if the column's type is resolved before this call.
        var result = column.DataType switch
        {
            ExportDataType.Text => FormatText(value),
            ExportDataType.Integer => FormatInteger(value, culture),
            ExportDataType.Decimal => FormatDecimal(value, column.Decimals, culture),
            ExportDataType.Currency => FormatCurrency(value, column.Decimals, column.CurrencySymbol, culture),
            ExportDataType.Percentage => FormatPercentage(value, column.Decimals, culture),
            ExportDataType.Date => FormatDate(value, column.Format, culture),
            ExportDataType.DateTime => FormatDateTime(value, column.Format, culture),
            ExportDataType.Time => FormatTime(value, column.Format, culture),
            ExportDataType.Boolean => FormatBoolean(value, column.TrueText, column.FalseText),
            _ => value.ToString() ?? string.Empty
        };

        // Truncar strings largos para evitar limites de Excel (32767 caracteres)
        return result.Length > MaxCellTextLength ? result[..MaxCellTextLength] : result;
    }

    /// <summary>
    /// Returns null for null, DBNull, or text that does not parse. A double or float beyond the
    /// decimal range gives null too, and so do NaN and infinity.
    /// </summary>
    public static decimal? ExtractNumericValue(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        // Integral types widen exactly. Doubles and floats convert only when finite and below
        // decimal.MaxValue in magnitude. Anything else is parsed from its text with the current
        // thread culture, not the culture passed to FormatAsText.
        return value switch
        {
            decimal d => d,
            double dbl => double.IsFinite(dbl) && Math.Abs(dbl) < (double)decimal.MaxValue ? (decimal)dbl : null,
            float f => float.IsFinite(f) && Math.Abs(f) < (float)decimal.MaxValue ? (decimal)f : null,
            int i => i,
            long l => l,
            short s => s,
            byte b => b,
            uint ui => ui,
            ulong ul => ul,
            ushort us => us,
            sbyte sb => sb,
            _ => decimal.TryParse(value.ToString(), out var parsed) ? parsed : null
        };
    }

    public static TimeSpan? ExtractTimeValue(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        // Only the clock time is kept and the date is dropped; for DateTimeOffset it is the local
        // time at that offset, not UTC. Strings and other types give null.
        return value switch
        {
            TimeOnly to => to.ToTimeSpan(),
            TimeSpan ts => ts,
            DateTime dt => dt.TimeOfDay,
            DateTimeOffset dto => dto.TimeOfDay,
            _ => null
        };
    }

    public static DateTime? ExtractDateTimeValue(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        // DateOnly becomes midnight of that day, and DateTimeOffset keeps its clock time but drops
        // the offset. Strings are parsed with the current thread culture.
        return value switch
        {
            DateTime dt => dt,
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            DateTimeOffset dto => dto.DateTime,
            string s => DateTime.TryParse(s, out var parsed) ? parsed : null,
            _ => null
        };
    }

    private static string FormatText(object value) => value.ToString() ?? string.Empty;

    private static string FormatInteger(object value, CultureInfo culture)
    {
        var number = ExtractNumericValue(value);
        // N0 rounds to whole numbers and adds group separators, so 1234.6 gives "1,235" under
        // en-US.
        return number.HasValue ? number.Value.ToString("N0", culture) : value.ToString() ?? string.Empty;
    }

    private static string FormatDecimal(object value, int decimals, CultureInfo culture)
    {
        var number = ExtractNumericValue(value);
        return number.HasValue ? number.Value.ToString($"N{decimals}", culture) : value.ToString() ?? string.Empty;
    }

    private static string FormatCurrency(object value, int decimals, string? currencySymbol, CultureInfo culture)
    {
        var number = ExtractNumericValue(value);
        if (!number.HasValue)
        {
            return value.ToString() ?? string.Empty;
        }

        // The symbol goes after a space, and the column's symbol wins over the culture's. For
        // example, 1234.5 with 2 decimals and "€" gives "1,234.50 €" under en-US.
        var formatted = number.Value.ToString($"N{decimals}", culture);
        var symbol = currencySymbol ?? culture.NumberFormat.CurrencySymbol;
        return formatted + " " + symbol;
    }

    private static string FormatPercentage(object value, int decimals, CultureInfo culture)
    {
        var number = ExtractNumericValue(value);
        if (!number.HasValue)
        {
            return value.ToString() ?? string.Empty;
        }

        // Si el valor parece estar en rango 0-1 (tipico de porcentajes en BD),
        // lo multiplicamos por 100 antes de mostrar.
        var normalized = number.Value;
        // Only nonzero values strictly between -1 and 1 are scaled. With 1 decimal, 0.256 gives
        // "25.6 %", but 1 stays "1.0 %" rather than 100, and 5 stays "5.0 %".
        if (normalized != 0m && normalized > -1m && normalized < 1m)
        {
            normalized *= 100m;
        }

        return normalized.ToString($"N{decimals}", culture) + " %";
    }

    private static string FormatDate(object value, string? format, CultureInfo culture)
    {
        var date = ExtractDateTimeValue(value);
        if (!date.HasValue)
        {
            return value.ToString() ?? string.Empty;
        }

        // With no column format, the culture's short date pattern is used.
        var actualFormat = format ?? culture.DateTimeFormat.ShortDatePattern;
        return date.Value.ToString(actualFormat, culture);
    }

    private static string FormatDateTime(object value, string? format, CultureInfo culture)
    {
        var date = ExtractDateTimeValue(value);
        if (!date.HasValue)
        {
            return value.ToString() ?? string.Empty;
        }

        // The default pattern joins the culture's short date and short time patterns with a space.
        var actualFormat = format ?? culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.ShortTimePattern;
        return date.Value.ToString(actualFormat, culture);
    }

    private static string FormatTime(object value, string? format, CultureInfo culture)
    {
        // TimeOnly is handled here first because ExtractDateTimeValue does not accept it.
        if (value is TimeOnly timeOnly)
        {
            return timeOnly.ToString(format ?? culture.DateTimeFormat.ShortTimePattern, culture);
        }

        if (value is TimeSpan span)
        {
            // Manejar TimeSpans largos (EXTRACT epoch) como duracion absoluta hh:mm:ss
            if (span.TotalHours >= 24 || span < TimeSpan.Zero)
            {
                var sign = span < TimeSpan.Zero ? "-" : string.Empty;
                return $"{sign}{(int)Math.Abs(span.TotalHours)}:{Math.Abs(span.Minutes):D2}:{Math.Abs(span.Seconds):D2}";
            }

            var time = TimeOnly.FromTimeSpan(span);
            return time.ToString(format ?? culture.DateTimeFormat.ShortTimePattern, culture);
        }

        // DateTime, DateOnly, DateTimeOffset and parsable strings show their time part, so a
        // DateOnly shows midnight.
        var dateTime = ExtractDateTimeValue(value);
        if (!dateTime.HasValue)
        {
            return value.ToString() ?? string.Empty;
        }

        var actualFormat = format ?? culture.DateTimeFormat.ShortTimePattern;
        return dateTime.Value.ToString(actualFormat, culture);
    }

    private static string FormatBoolean(object value, string trueText, string falseText)
    {
        if (value is bool b)
        {
            return b ? trueText : falseText;
        }

        // Text "true" or "false", in any letter case, maps to the configured texts. Values such as
        // 1 or 0 do not parse and are shown as their raw text.
        if (bool.TryParse(value.ToString(), out var parsed))
        {
            return parsed ? trueText : falseText;
        }

        return value.ToString() ?? string.Empty;
    }
}
