/*
 * Shared fixtures for both export test classes: the attributed Order type, three sample orders, a
 * PNG header image, ODF namespaces, and helpers that read ODF parts or text back from an
 * ExportResult.
 */
using System.IO.Compression;
using System.Xml.Linq;
using AlroMex.Attributes;
using AlroMex.Models;

namespace AlroMex.Tests;

/// <summary>
/// Its Title gives the file name, the sheet name and the document title "Pedidos".
/// </summary>
[ExportDocument(Title = "Pedidos", Author = "Equipo de ventas")]
public class Order
{
    [ExportColumn("Cliente")]
    [ExportGroup("Cliente")]
    public string Customer { get; set; } = "";

    /// <summary>
    /// Without ExportColumn the header is the property name, "Region".
    /// </summary>
    [ExportGroup("Cliente")]
    public string Region { get; set; } = "";

    [ExportColumn("Unidades")]
    [ExportGroup("Pedido", Order = 1)]
    public int Units { get; set; }

    [ExportColumn("Importe", DataType = ExportDataType.Currency, CurrencySymbol = "€", Subtotal = SubtotalType.Sum)]
    [ExportGroup("Pedido", Order = 1)]
    public decimal Amount { get; set; }

    /// <summary>
    /// Exported with the header "Order date", as listed in Headers.
    /// </summary>
    [ExportGroup("Pedido", Order = 1)]
    public DateTime OrderDate { get; set; }

    /// <summary>
    /// Ungrouped, so document Sections put it under "Otros datos".
    /// </summary>
    public bool Paid { get; set; }

    /// <summary>
    /// Excluded from every export, which leaves six columns.
    /// </summary>
    [ExportIgnore]
    public string Secret { get; set; } = "oculto";
}

internal static class TestData
{
    /// <summary>
    /// Expected header texts in column order, shared by the XLSX, ODS and CSV checks.
    /// </summary>
    public static readonly string[] Headers = ["Cliente", "Region", "Unidades", "Importe", "Order date", "Paid"];

    /// <summary>
    /// Builds a new list on each call, so tests can mutate the orders. Norte appears in rows 1 and
    /// 3 with Sur between them, the Amounts total 180, and Rio's Paid stays false.
    /// </summary>
    public static List<Order> Orders() =>
    [
        new() { Customer = "Lopez", Region = "Norte", Units = 12, Amount = 100m, OrderDate = new DateTime(2026, 3, 2), Paid = true },
        new() { Customer = "Rio", Region = "Sur", Units = 4, Amount = 30m, OrderDate = new DateTime(2026, 3, 5) },
        new() { Customer = "Sol", Region = "Norte", Units = 30, Amount = 50m, OrderDate = new DateTime(2026, 3, 9), Paid = true },
    ];

    public static HeaderImage Logo() => new()
    {
        // PNG valido de 1x1 pixel
        Data = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="),
        MimeType = "image/png",
        WidthCm = 2.5,
        HeightCm = 1
    };

    public static readonly XNamespace OfficeNs = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    public static readonly XNamespace TableNs = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    public static readonly XNamespace TextNs = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    public static readonly XNamespace DrawNs = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    public static readonly XNamespace XLinkNs = "http://www.w3.org/1999/xlink";
    public static readonly XNamespace StyleNs = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    public static readonly XNamespace FoNs = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    public static readonly XNamespace NumberNs = "urn:oasis:names:tc:opendocument:xmlns:datastyle:1.0";

    /// <summary>Lee una parte XML de un paquete ODF.</summary>
    public static XDocument ReadOdfXml(ExportResult result, string entryName)
    {
        // leaveOpen keeps result.Stream open so the same result can be read again.
        using var zip = new ZipArchive(result.Stream, ZipArchiveMode.Read, leaveOpen: true);
        using var entry = zip.GetEntry(entryName)!.Open();
        return XDocument.Load(entry);
    }

    public static string ReadText(ExportResult result) => new StreamReader(result.Stream).ReadToEnd();

    /// <summary>Filas de la primera tabla ODS como listas de textos de celda.</summary>
    public static List<List<XElement>> OdsRows(XDocument content) =>
        content.Descendants(TableNs + "table-row")
            .Select(r => r.Elements().Where(e => e.Name == TableNs + "table-cell" || e.Name == TableNs + "covered-table-cell").ToList())
            .ToList();
}
