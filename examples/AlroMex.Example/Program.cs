/*
 * Writes sample exports of a small sales list into a folder. The tabular exporter turns all four
 * records into Xlsx, Ods and Csv with subtotals by region. The document exporter turns only the
 * first record into Docx, Odt and Txt. Each result is copied to a file named by the result and
 * reported with its size.
 */
using AlroMex.Attributes;
using AlroMex.Exporters.Document;
using AlroMex.Exporters.Tabular;
using AlroMex.Models;
using Microsoft.Extensions.Logging.Abstractions;

// Uso: dotnet run --project examples/AlroMex.Example -- <carpeta>
var folder = args.Length > 0 ? args[0] : "out";
Directory.CreateDirectory(folder);

var sales = new List<Sale>
{
    new() { Customer = "Ferreteria Lopez", Region = "Norte", Units = 12, Amount = 1520.50m, Date = new DateTime(2026, 3, 2), Paid = true, InternalNote = "-" },
    new() { Customer = "Papeleria Rio", Region = "Sur", Units = 4, Amount = 310.00m, Date = new DateTime(2026, 3, 5), Paid = false, InternalNote = "-" },
    new() { Customer = "Distribuidora Sol, S.A.", Region = "Norte", Units = 30, Amount = 4875.25m, Date = new DateTime(2026, 3, 9), Paid = true, InternalNote = "-" },
    new() { Customer = "Abarrotes \"La Luz\"", Region = "Sur", Units = 7, Amount = 642.80m, Date = new DateTime(2026, 3, 11), Paid = true, InternalNote = "-" },
};

var tabular = new TabularExporter(NullLogger<TabularExporter>.Instance);
var documents = new DocumentExporter(NullLogger<DocumentExporter>.Instance);
// Only Amount asks for a Sum subtotal, so that is the column totalled per region. The CSV
// generator writes only the header and data rows and leaves these options unused.
var tabularOptions = new TabularOptions { Subtotals = new SubtotalConfiguration { GroupByFieldId = nameof(Sale.Region) } };

foreach (var format in new[] { ExportFormat.Xlsx, ExportFormat.Ods, ExportFormat.Csv })
    Save(await tabular.ExportAsync(sales, format, tabularOptions));

foreach (var format in new[] { ExportFormat.Docx, ExportFormat.Odt, ExportFormat.Txt })
    Save(await documents.ExportAsync(sales[0], format, new DocumentOptions { Layout = DocumentLayout.Sections }));

void Save(ExportResult result)
{
    using (result)
    {
        var path = Path.Combine(folder, result.FileName);
        using (var file = File.Create(path))
            result.Stream.CopyTo(file);
        // The size is read after the using block above has closed the file, so it counts all
        // copied bytes.
        Console.WriteLine($"{result.FileName}: {new FileInfo(path).Length} bytes");
    }
}

[ExportDocument(Title = "Ventas de marzo", Author = "AlroMex")]
public class Sale
{
    [ExportColumn("Cliente")]
    [ExportGroup("Cliente")]
    public string Customer { get; set; } = "";

    [ExportColumn("Region")]
    [ExportGroup("Cliente")]
    public string Region { get; set; } = "";

    [ExportColumn("Unidades")]
    [ExportGroup("Venta", Order = 1)]
    public int Units { get; set; }

    [ExportColumn("Importe", DataType = ExportDataType.Currency, CurrencySymbol = "€", Subtotal = SubtotalType.Sum)]
    [ExportGroup("Venta", Order = 1)]
    public decimal Amount { get; set; }

    [ExportColumn("Fecha", Format = "dd/MM/yyyy")]
    [ExportGroup("Venta", Order = 1)]
    public DateTime Date { get; set; }

    [ExportColumn("Pagada")]
    public bool Paid { get; set; }

    /// <summary>
    /// InternalNote is ignored, so it is not exported.
    /// </summary>
    [ExportIgnore]
    public string InternalNote { get; set; } = "";
}
