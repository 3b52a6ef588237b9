/*
 * Tests the tabular exporter on XLSX, ODS and CSV output, reading XLSX back with ClosedXML and ODS
 * through the zip and XML helpers in TestData. The sample orders' attributes produce a group
 * header row (Cliente over two columns, Pedido over three) above the column headers, so
 * spreadsheet data starts on row 3. Definition-driven dictionaries have no groups and start their
 * data on row 2. Options() hands each test a fresh invariant-culture TabularOptions that the test
 * may mutate or copy with `with`. The checks cover typed cells, zebra rows, CSV quoting,
 * subtotals, header images and HTML stripping.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using AlroMex.Exporters.Tabular;
using AlroMex.Models;
using ClosedXML.Excel;
using Microsoft.Extensions.Logging.Abstractions;
using static AlroMex.Tests.TestData;

namespace AlroMex.Tests;

public class TabularExportTests
{
    private readonly TabularExporter _exporter = new(NullLogger<TabularExporter>.Instance);

    /// <summary>
    /// Returns a new instance on each call, so one test's changes to Style, Subtotals, HeaderImage
    /// or StripHtml don't reach another.
    /// </summary>
    private static TabularOptions Options() => new() { Culture = CultureInfo.InvariantCulture };

    [Fact]
    public async Task AnnotatedListToXlsx_WritesGroupRowHeadersAndTypedCells()
    {
        using var result = await _exporter.ExportAsync(Orders(), ExportFormat.Xlsx, Options());
        using var workbook = new XLWorkbook(result.Stream);
        var sheet = workbook.Worksheet(1);

        Assert.Equal("Pedidos", sheet.Name);
        Assert.Equal("Pedidos.xlsx", result.FileName);
        // Row 1 holds group headers merged across their columns: Cliente over A:B and Pedido over
        // C:E.
        Assert.Equal("A1:B1", sheet.Cell(1, 1).MergedRange().RangeAddress.ToString());
        Assert.Equal("Pedido", sheet.Cell(1, 3).GetString());
        Assert.Equal("C1:E1", sheet.Cell(1, 3).MergedRange().RangeAddress.ToString());
        // Row 2 holds the six headers; a seventh column is read too and filtered out when empty.
        Assert.Equal(Headers, Enumerable.Range(1, 7).Select(c => sheet.Cell(2, c).GetString()).Where(s => s != ""));
        // Row 3 is Lopez: Units in column C is stored as a number and OrderDate in column E as a
        // date, not as text.
        Assert.Equal(XLDataType.Number, sheet.Cell(3, 3).DataType);
        Assert.Equal(12, sheet.Cell(3, 3).GetDouble());
        Assert.Equal(XLDataType.DateTime, sheet.Cell(3, 5).DataType);
        Assert.Equal(new DateTime(2026, 3, 2), sheet.Cell(3, 5).GetDateTime());
        // Paid = true is written as the text "Si".
        Assert.Equal("Si", sheet.Cell(3, 6).GetString());
    }

    [Fact]
    public async Task AnnotatedListToOds_WritesStoredMimetypeTypedValuesSpansAndZebraRows()
    {
        var options = Options();
        // With zebra striping on, alternate data rows get a style with the given background
        // colour.
        options.Style = new TabularStyle { ZebraStriping = true, ZebraColor = "#ddeeff" };
        using var result = await _exporter.ExportAsync(Orders(), ExportFormat.Ods, options);

        using (var zip = new ZipArchive(result.Stream, ZipArchiveMode.Read, leaveOpen: true))
        {
            var first = zip.Entries[0];
            Assert.Equal("mimetype", first.FullName);
            // ODF packages put mimetype first and store it uncompressed, so its compressed and
            // uncompressed lengths match.
            Assert.Equal(first.Length, first.CompressedLength);
            using var reader = new StreamReader(first.Open());
            Assert.Equal("application/vnd.oasis.opendocument.spreadsheet", reader.ReadToEnd());
        }

        var content = ReadOdfXml(result, "content.xml");
        var rows = OdsRows(content);
        var groupRow = rows[0];
        // OdsRows keeps covered cells, so index 2 is the third column, where the three-column
        // Pedido span starts.
        Assert.Equal("2", groupRow[0].Attribute(TableNs + "number-columns-spanned")?.Value);
        Assert.Equal("3", groupRow[2].Attribute(TableNs + "number-columns-spanned")?.Value);
        Assert.Equal("Pedido", groupRow[2].Value);
        Assert.Equal(Headers, rows[1].Select(c => c.Value));

        var data = rows[2];
        Assert.Equal("float", data[2].Attribute(OfficeNs + "value-type")?.Value);
        Assert.Equal("12", data[2].Attribute(OfficeNs + "value")?.Value);
        Assert.Equal("currency", data[3].Attribute(OfficeNs + "value-type")?.Value);
        // The currency cell's office:value is the bare number 100, without decimals or symbol.
        Assert.Equal("100", data[3].Attribute(OfficeNs + "value")?.Value);
        Assert.Equal("2026-03-02", data[4].Attribute(OfficeNs + "date-value")?.Value);

        var zebra = content.Descendants(StyleNs + "style").Single(s => s.Attribute(StyleNs + "name")?.Value == "roDataZebra");
        Assert.Equal("#ddeeff", zebra.Element(StyleNs + "table-row-properties")?.Attribute(FoNs + "background-color")?.Value);
        // Skip(2) drops the group and header rows; the three data rows alternate, starting with
        // the plain style.
        var dataRowStyles = content.Descendants(TableNs + "table-row").Skip(2).Select(r => r.Attribute(TableNs + "style-name")?.Value);
        Assert.Equal(["roData", "roDataZebra", "roData"], dataRowStyles);
    }

    [Fact]
    public async Task AnnotatedListToCsv_QuotesFieldsWithCommaQuoteOrLineBreak()
    {
        var orders = Orders();
        // The customer contains a comma, double quotes and a newline, which covers every case that
        // forces quoting.
        orders[1].Customer = "Rio, \"El Grande\"\nSur";

        using var result = await _exporter.ExportAsync(orders, ExportFormat.Csv, Options());
        var bytes = ((MemoryStream)result.Stream).ToArray();

        // The file starts with the UTF-8 byte order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
        Assert.Equal("text/csv", result.ContentType);
        // CSV has no group row, so the header line comes first. Dates use the invariant short form
        // month/day/year, so 2 March 2026 becomes 03/02/2026. Embedded quotes are doubled, and the
        // newline stays inside the quoted field.
        var expected = new[]
        {
            string.Join(",", Headers),
            "Lopez,Norte,12,100.00 €,03/02/2026,Si",
            "\"Rio, \"\"El Grande\"\"\nSur\",Sur,4,30.00 €,03/05/2026,No",
            "Sol,Norte,30,50.00 €,03/09/2026,Si",
        };
        // Every line, including the last, ends with Environment.NewLine.
        Assert.Equal(string.Concat(expected.Select(l => l + Environment.NewLine)), Encoding.UTF8.GetString(bytes[3..]));
    }

    [Fact]
    public async Task DictionariesWithDefinition_ExportAndRejectAutoType()
    {
        // The columns are listed out of order; Order sorts them as sku, qty, time, usd, pct, eur,
        // which become columns A to F.
        var definition = new ExportDefinition
        {
            Title = "Stock",
            Columns =
            [
                new ExportColumn { FieldId = "qty", DisplayName = "Cantidad", DataType = ExportDataType.Integer, Order = 2 },
                new ExportColumn { FieldId = "sku", DisplayName = "Codigo", DataType = ExportDataType.Text, Order = 1 },
                new ExportColumn { FieldId = "time", DisplayName = "Tiempo", DataType = ExportDataType.Time, Order = 3 },
                new ExportColumn { FieldId = "usd", DisplayName = "Precio", DataType = ExportDataType.Currency, CurrencySymbol = "$", Order = 4 },
                new ExportColumn { FieldId = "pct", DisplayName = "Margen", DataType = ExportDataType.Percentage, Subtotal = SubtotalType.Average, Order = 5 },
                new ExportColumn { FieldId = "eur", DisplayName = "Coste", DataType = ExportDataType.Currency, CurrencySymbol = "€", Order = 6 },
            ]
        };
        // The second row only has sku and pct, so its other cells stay empty and pct averages 40
        // and 60.
        var data = new List<IDictionary<string, object?>>
        {
            new Dictionary<string, object?> { ["sku"] = "A-1", ["qty"] = 7, ["time"] = new TimeSpan(5, 30, 0), ["usd"] = 2m, ["pct"] = 40, ["eur"] = 1.5m },
            new Dictionary<string, object?> { ["sku"] = "B-2", ["pct"] = 60 },
        };

        // `with` copies the options record and adds a SubtotalConfiguration with no group field,
        // which yields only a grand total row.
        using (var result = await _exporter.ExportAsync(data, definition, ExportFormat.Xlsx, Options() with { Subtotals = new() }))
        {
            using var workbook = new XLWorkbook(result.Stream);
            var sheet = workbook.Worksheet("Stock");
            // Without groups the headers sit in row 1 and the data starts in row 2.
            Assert.Equal(["Codigo", "Cantidad"], new[] { sheet.Cell(1, 1).GetString(), sheet.Cell(1, 2).GetString() });
            Assert.Equal("A-1", sheet.Cell(2, 1).GetString());
            Assert.Equal(7, sheet.Cell(2, 2).GetDouble());
            // B-2 has no qty, so B3 is left empty rather than set to zero.
            Assert.True(sheet.Cell(3, 2).IsEmpty());
            // La duracion se guarda como su numero de dias
            Assert.Equal(5.5 / 24, sheet.Cell(2, 3).Value.GetUnifiedNumber(), 9);
            // El total de un porcentaje en escala 0-100 se guarda como proporcion, igual que sus celdas
            Assert.Equal(0.4, sheet.Cell(2, 5).GetDouble());
            // Two data rows in rows 2 and 3 put the grand total in row 4. pct's Average is (40 +
            // 60) / 2 = 50, stored as 0.5.
            Assert.Equal("Total general", sheet.Cell(4, 1).GetString());
            Assert.Equal(0.5, sheet.Cell(4, 5).GetDouble());
        }

        using (var ods = await _exporter.ExportAsync(data, definition, ExportFormat.Ods, Options()))
        {
            // Cada columna de moneda muestra su propio simbolo
            var content = ReadOdfXml(ods, "content.xml");
            // Follows the cell's style-name to its style:style, then that style's data-style-name
            // to the number:currency-style, and returns the symbol from it.
            string SymbolOf(XElement cell)
            {
                var dataStyle = content.Descendants(StyleNs + "style")
                    .Single(st => st.Attribute(StyleNs + "name")!.Value == cell.Attribute(TableNs + "style-name")!.Value)
                    .Attribute(StyleNs + "data-style-name")!.Value;
                return content.Descendants(NumberNs + "currency-style")
                    .Single(st => st.Attribute(StyleNs + "name")!.Value == dataStyle)
                    .Element(NumberNs + "currency-symbol")!.Value;
            }
            // Row 0 holds the headers and row 1 the A-1 data row; index 3 is usd and index 5 is
            // eur.
            var row = OdsRows(content)[1];
            Assert.Equal(["$", "€"], new[] { SymbolOf(row[3]), SymbolOf(row[5]) });
        }

        // Unlike every other column, the new column sets no DataType, and the exporter must throw
        // with a message that names 'note'.
        definition.Columns.Add(new ExportColumn { FieldId = "note", DisplayName = "Nota" });
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _exporter.ExportAsync(data, definition, ExportFormat.Csv));
        Assert.Contains("'note'", error.Message);
    }

    [Fact]
    public async Task SubtotalsByGroup_WriteOneRowPerGroupAndTheGrandTotal()
    {
        var options = Options();
        // Groups by Region; only Amount has a Subtotal (Sum), so column D carries the totals.
        options.Subtotals = new SubtotalConfiguration { GroupByFieldId = nameof(Order.Region) };

        using (var xlsx = await _exporter.ExportAsync(Orders(), ExportFormat.Xlsx, options))
        {
            using var workbook = new XLWorkbook(xlsx.Stream);
            var sheet = workbook.Worksheet(1);
            // Norte reune sus dos filas aunque no sean contiguas
            Assert.Equal("Sol", sheet.Cell(4, 1).GetString());
            Assert.Equal("Subtotal Norte", sheet.Cell(5, 1).GetString());
            Assert.Equal(150, sheet.Cell(5, 4).GetDouble());
            Assert.Equal("Subtotal Sur", sheet.Cell(7, 1).GetString());
            Assert.Equal(30, sheet.Cell(7, 4).GetDouble());
            Assert.Equal("Total general", sheet.Cell(8, 1).GetString());
            Assert.Equal(180, sheet.Cell(8, 4).GetDouble());
            Assert.True(sheet.Cell(9, 1).IsEmpty());
        }

        using var ods = await _exporter.ExportAsync(Orders(), ExportFormat.Ods, options);
        // Keeps the rows whose first cell starts with Subtotal or Total and reads the office:value
        // of the Amount column, index 3.
        var totals = OdsRows(ReadOdfXml(ods, "content.xml"))
            .Where(r => r[0].Value.StartsWith("Subtotal") || r[0].Value.StartsWith("Total"))
            .Select(r => (r[0].Value, r[3].Attribute(OfficeNs + "value")?.Value));
        Assert.Equal([("Subtotal Norte", "150"), ("Subtotal Sur", "30"), ("Total general", "180")], totals);
    }

    [Fact]
    public async Task DocumentFormat_IsRejectedByTabularExporter()
    {
        // Called without options; Docx is a document format, so it is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => _exporter.ExportAsync(Orders(), ExportFormat.Docx));
    }

    [Fact]
    public async Task HeaderImage_IsEmbeddedInXlsxAndOds()
    {
        var options = Options();
        options.HeaderImage = Logo();

        using (var xlsx = await _exporter.ExportAsync(Orders(), ExportFormat.Xlsx, options))
        {
            using var workbook = new XLWorkbook(xlsx.Stream);
            var sheet = workbook.Worksheet(1);
            Assert.Single(sheet.Pictures);
            // La imagen ocupa las primeras filas: la cabecera de grupo baja
            Assert.Equal("Cliente", sheet.Cell(5, 1).GetString());
        }

        using var ods = await _exporter.ExportAsync(Orders(), ExportFormat.Ods, options);
        using (var zip = new ZipArchive(ods.Stream, ZipArchiveMode.Read, leaveOpen: true))
            Assert.Equal(Logo().Data, ReadAll(zip.GetEntry("Pictures/logo.png")!));
        var href = ReadOdfXml(ods, "content.xml").Descendants(DrawNs + "image").Single().Attribute(XLinkNs + "href")?.Value;
        Assert.Equal("Pictures/logo.png", href);
        // The package manifest must list the picture path in one of its attributes.
        Assert.Contains(ReadOdfXml(ods, "META-INF/manifest.xml").Descendants().Attributes(),
            a => a.Value == "Pictures/logo.png");
    }

    [Fact]
    public async Task StripHtml_RemovesTagsFromTextCells()
    {
        var orders = Orders();
        // Tags must be removed and &amp; decoded to &.
        orders[0].Customer = "<p><b>Lopez</b> &amp; Hijos</p>";
        var options = Options();
        options.StripHtml = true;

        using (var xlsx = await _exporter.ExportAsync(orders, ExportFormat.Xlsx, options))
        {
            using var workbook = new XLWorkbook(xlsx.Stream);
            Assert.Equal("Lopez & Hijos", workbook.Worksheet(1).Cell(3, 1).GetString());
        }

        using (var ods = await _exporter.ExportAsync(orders, ExportFormat.Ods, options))
            Assert.Equal("Lopez & Hijos", OdsRows(ReadOdfXml(ods, "content.xml"))[2][0].Value);

        using var csv = await _exporter.ExportAsync(orders, ExportFormat.Csv, options);
        Assert.StartsWith("Lopez & Hijos,Norte", ReadText(csv).Split('\n')[1]);
    }

    /// <summary>
    /// Copies a zip entry's bytes into an array so they can be compared with the source data.
    /// </summary>
    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}
