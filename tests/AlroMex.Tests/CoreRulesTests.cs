/*
 * Pins down the core rules with xUnit facts: how ValueFormatter renders each data type, how
 * DataTypeResolver maps CLR types and default decimals, and how ModelAnalyzer orders and names a
 * model's columns. It also covers how SubtotalAggregator keeps group and grand totals apart, how
 * GroupHeaderHelper spans grouped columns and how HtmlStripper turns markup into text.
 */
using System.Globalization;
using AlroMex.Attributes;
using AlroMex.Core;
using AlroMex.Models;

namespace AlroMex.Tests;

public class CoreRulesTests
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Decimals come from ResolveDecimals(-1, type), the per-type default, and the boolean texts
    /// are fixed so the assertions can compare against them.
    /// </summary>
    private static ColumnDefinition Column(ExportDataType type, string? group = null, SubtotalType subtotal = SubtotalType.None,
        string? currencySymbol = null, string fieldId = "f") => new()
    {
        FieldId = fieldId,
        DisplayName = fieldId,
        DataType = type,
        Decimals = DataTypeResolver.ResolveDecimals(-1, type),
        GroupName = group,
        Subtotal = subtotal,
        CurrencySymbol = currencySymbol,
        TrueText = "Verdadero",
        FalseText = "Falso"
    };

    [Fact]
    public void ValueFormatter_AppliesTheRulesOfEachType()
    {
        // Expected: 0.25 is scaled to 25.00 %, while 48 and 1 are shown as given, not multiplied
        // by 100.
        var percentage = Column(ExportDataType.Percentage);
        Assert.Equal("25.00 %", ValueFormatter.FormatAsText(0.25m, percentage, Invariant));
        Assert.Equal("48.00 %", ValueFormatter.FormatAsText(48, percentage, Invariant));
        Assert.Equal("1.00 %", ValueFormatter.FormatAsText(1, percentage, Invariant));

        // InvariantCulture is read-only, so a clone is needed before its currency symbol can be
        // set.
        var culture = (CultureInfo)Invariant.Clone();
        culture.NumberFormat.CurrencySymbol = "$";
        // The column's symbol wins over the culture's, and without one the culture's "$" is used;
        // a double is accepted as well as a decimal.
        Assert.Equal("1,234.50 €", ValueFormatter.FormatAsText(1234.5m, Column(ExportDataType.Currency, currencySymbol: "€"), culture));
        Assert.Equal("1,234.50 $", ValueFormatter.FormatAsText(1234.5, Column(ExportDataType.Currency), culture));

        var time = Column(ExportDataType.Time);
        // Hours run past 24 (1 day 2 h 30 min 5 s gives 26:30:05), and a negative span keeps its
        // sign.
        Assert.Equal("26:30:05", ValueFormatter.FormatAsText(new TimeSpan(1, 2, 30, 5), time, Invariant));
        Assert.Equal("24:00:00", ValueFormatter.FormatAsText(TimeSpan.FromHours(24), time, Invariant));
        Assert.Equal("-1:30:00", ValueFormatter.FormatAsText(TimeSpan.FromMinutes(-90), time, Invariant));
        Assert.Equal("10:15", ValueFormatter.FormatAsText(new TimeSpan(10, 15, 0), time, Invariant));

        var boolean = Column(ExportDataType.Boolean);
        Assert.Equal("Verdadero", ValueFormatter.FormatAsText(true, boolean, Invariant));
        // A "FALSE" string is read as a boolean, but the integer 1 is left as the text "1".
        Assert.Equal("Falso", ValueFormatter.FormatAsText("FALSE", boolean, Invariant));
        Assert.Equal("1", ValueFormatter.FormatAsText(1, boolean, Invariant));

        var text = Column(ExportDataType.Text);
        // A 40000-character text is cut to MaxCellTextLength.
        Assert.Equal(ValueFormatter.MaxCellTextLength, ValueFormatter.FormatAsText(new string('x', 40000), text, Invariant).Length);
        Assert.Equal("", ValueFormatter.FormatAsText(DBNull.Value, text, Invariant));
        // Un valor que no encaja con el tipo se muestra tal cual
        Assert.Equal("n/d", ValueFormatter.FormatAsText("n/d", Column(ExportDataType.Integer), Invariant));
        // NaN, infinito o un double fuera del rango de decimal tambien, sin excepcion
        Assert.Equal(double.NaN.ToString(), ValueFormatter.FormatAsText(double.NaN, Column(ExportDataType.Decimal), Invariant));
        // The expected strings come from ToString in the current culture, not from the Invariant
        // culture passed in.
        Assert.Equal(1e30.ToString(), ValueFormatter.FormatAsText(1e30, Column(ExportDataType.Currency), Invariant));
        Assert.Equal(float.PositiveInfinity.ToString(), ValueFormatter.FormatAsText(float.PositiveInfinity, percentage, Invariant));
    }

    [Fact]
    public void DataTypeResolver_MapsClrTypesAndDefaultDecimals()
    {
        // Nullable types are unwrapped first, so int? maps like int.
        Assert.Equal(ExportDataType.Integer, DataTypeResolver.ResolveFromClrType(typeof(int?)));
        Assert.Equal(ExportDataType.Integer, DataTypeResolver.ResolveFromClrType(typeof(ulong)));
        Assert.Equal(ExportDataType.Decimal, DataTypeResolver.ResolveFromClrType(typeof(double)));
        Assert.Equal(ExportDataType.Date, DataTypeResolver.ResolveFromClrType(typeof(DateTime)));
        Assert.Equal(ExportDataType.Date, DataTypeResolver.ResolveFromClrType(typeof(DateOnly)));
        Assert.Equal(ExportDataType.DateTime, DataTypeResolver.ResolveFromClrType(typeof(DateTimeOffset)));
        Assert.Equal(ExportDataType.Time, DataTypeResolver.ResolveFromClrType(typeof(TimeSpan)));
        Assert.Equal(ExportDataType.Boolean, DataTypeResolver.ResolveFromClrType(typeof(bool?)));
        Assert.Equal(ExportDataType.Text, DataTypeResolver.ResolveFromClrType(typeof(DayOfWeek)));
        // An explicit type is kept even when the CLR type (int) would give another.
        Assert.Equal(ExportDataType.Currency, DataTypeResolver.Resolve(ExportDataType.Currency, typeof(int)));

        Assert.Equal(2, DataTypeResolver.ResolveDecimals(-1, ExportDataType.Currency));
        Assert.Equal(0, DataTypeResolver.ResolveDecimals(-1, ExportDataType.Integer));
        Assert.Equal(0, DataTypeResolver.ResolveDecimals(-1, ExportDataType.Date));
        // -1 means the per-type default; any other value, such as 0 or 3, is kept even for
        // Integer.
        Assert.Equal(0, DataTypeResolver.ResolveDecimals(0, ExportDataType.Decimal));
        Assert.Equal(3, DataTypeResolver.ResolveDecimals(3, ExportDataType.Integer));
    }

    /// <summary>
    /// Hidden is ignored, Name has only a display name, HTMLCode only an Order, and BirthYear and
    /// Id have no attribute.
    /// </summary>
    private class Person
    {
        [ExportColumn("Nombre")]
        public string Name { get; set; } = "";

        public int BirthYear { get; set; }

        [ExportColumn(Order = -1)]
        public string HTMLCode { get; set; } = "";

        [ExportIgnore]
        public string Hidden { get; set; } = "";

        public string Id { get; set; } = "";
    }

    [Fact]
    public void ModelAnalyzer_OrdersIgnoresAndHumanizes()
    {
        var columns = ModelAnalyzer.Analyze<Person>();

        // Order explicito primero; sin Order, orden de declaracion aunque haya atributo
        Assert.Equal(["HTML Code", "Nombre", "Birth year", "Id"], columns.Select(c => c.DisplayName));
        // Order is the position among the non-ignored properties (Id is 3 because Hidden does not
        // count) unless set explicitly. Members without a display name are humanized: HTMLCode
        // becomes "HTML Code" and BirthYear becomes "Birth year".
        Assert.Equal([-1, 0, 1, 3], columns.Select(c => c.Order));
        Assert.Equal("Id", ModelAnalyzer.HumanizeName("Id"));
    }

    [Fact]
    public void SubtotalAggregator_CountsAveragesAndKeepsGrandTotalAcrossGroups()
    {
        var count = Column(ExportDataType.Text, subtotal: SubtotalType.Count, fieldId: "count");
        var average = Column(ExportDataType.Decimal, subtotal: SubtotalType.Average, fieldId: "avg");
        var sum = Column(ExportDataType.Decimal, subtotal: SubtotalType.Sum, fieldId: "sum");
        var columns = new List<ColumnDefinition> { count, average, sum };
        var aggregator = new SubtotalAggregator(columns);

        void Row(object? text, object? avg, object? total)
        {
            var row = new Dictionary<string, object?> { ["count"] = text, ["avg"] = avg, ["sum"] = total };
            aggregator.ProcessRow(columns, f => row[f]);
        }

        Row("a", 2, 1);
        // The null text is not counted and "x" is left out of the average, so after two rows count
        // is 1, average 2 and sum 1 + 2m = 3.
        Row(null, "x", 2m);
        Assert.Equal(1, aggregator.GetGroupValue(count));
        Assert.Equal(2, aggregator.GetGroupValue(average));
        Assert.Equal(3, aggregator.GetGroupValue(sum));

        // After a reset, an average with no values is null while a sum is 0.
        aggregator.ResetGroup();
        Assert.Null(aggregator.GetGroupValue(average));
        Assert.Equal(0, aggregator.GetGroupValue(sum));

        Row("b", 6, 3);
        Assert.Equal(1, aggregator.GetGroupValue(count));
        Assert.Equal(6, aggregator.GetGroupValue(average));
        // Grand totals survive the reset: count 2 ("a", "b"), average (2 + 6) / 2 = 4, sum 1 + 2 +
        // 3 = 6.
        Assert.Equal(2, aggregator.GetGrandTotalValue(count));
        Assert.Equal(4, aggregator.GetGrandTotalValue(average));
        Assert.Equal(6, aggregator.GetGrandTotalValue(sum));
    }

    [Fact]
    public void GroupHeaderHelper_SpansConsecutiveRunsOnly()
    {
        var columns = new[] { "A", "A", null, "B", "A" }.Select(g => Column(ExportDataType.Text, g)).ToList();

        Assert.True(GroupHeaderHelper.HasGroupHeaders(columns));
        // Only adjacent columns with the same group share a span (name, start, count). The last
        // "A" gets its own span, and ungrouped columns get a span with a null name.
        Assert.Equal(
            [new GroupSpan("A", 0, 2), new GroupSpan(null!, 2, 1), new GroupSpan("B", 3, 1), new GroupSpan("A", 4, 1)],
            GroupHeaderHelper.ComputeGroupSpans(columns));
        Assert.False(GroupHeaderHelper.HasGroupHeaders([Column(ExportDataType.Text)]));
        Assert.Empty(GroupHeaderHelper.ComputeGroupSpans([]));
    }

    [Fact]
    public void HtmlStripper_KeepsLineBreaksAndDecodesEntities()
    {
        // Closing </p> and <br/> become line breaks; entities are decoded, with &nbsp; as a plain
        // space.
        Assert.Equal("Uno\nDos\nTres", HtmlStripper.Strip("<p>Uno</p><p>Dos<br/>Tres</p>"));
        Assert.Equal("<b> & x", HtmlStripper.Strip("&lt;b&gt; &amp;&nbsp;x"));
        // Four <br> in a row, in any case, give only two line breaks.
        Assert.Equal("a\n\nb", HtmlStripper.Strip("a<br><br><BR><br>b"));
        Assert.Equal("", HtmlStripper.Strip(""));
    }
}
