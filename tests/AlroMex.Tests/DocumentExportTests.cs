/*
 * Tests the document exporter by exporting the first sample order to DOCX, ODT and plain text in
 * each of the three layouts. Each output is read back: DOCX with the Open XML SDK, ODT through a
 * zip reader and LINQ to XML, and text with a reader. The checks cover headings, table rows,
 * labels and metadata. Every layout export goes through the Export helper, which fixes the
 * invariant culture so amounts read "100.00 €". The ODT and text checks use ReadOdfXml and
 * ReadText from TestData, and the image test embeds the shared Logo in both package formats.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using AlroMex.Exporters.Document;
using AlroMex.Models;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Logging.Abstractions;
using static AlroMex.Tests.TestData;

namespace AlroMex.Tests;

public class DocumentExportTests
{
    private readonly DocumentExporter _exporter = new(NullLogger<DocumentExporter>.Instance);

    /// <summary>
    /// Always exports Orders()[0] (Lopez, Norte, 12 units, 100 €, paid) with the invariant culture,
    /// so number formatting in the assertions doesn't depend on the machine.
    /// </summary>
    private Task<ExportResult> Export(ExportFormat format, DocumentLayout layout, HeaderImage? image = null) =>
        _exporter.ExportAsync(Orders()[0], format,
            new DocumentOptions { Layout = layout, HeaderImage = image, Culture = CultureInfo.InvariantCulture });

    /// <summary>
    /// Pairs each body paragraph's style id (null when none is set) with its text and drops
    /// paragraphs whose text is empty, so positional asserts only see headings and text lines.
    /// </summary>
    private static List<(string? Style, string Text)> DocxParagraphs(WordprocessingDocument document) =>
        document.MainDocumentPart!.Document.Body!.Elements<Paragraph>()
            .Select(p => (p.ParagraphProperties?.ParagraphStyleId?.Val?.Value, p.InnerText))
            .Where(p => p.InnerText != "")
            .ToList();

    [Fact]
    public async Task AnnotatedObjectToDocx_RendersEachLayout()
    {
        using (var result = await Export(ExportFormat.Docx, DocumentLayout.LabelValue))
        {
            Assert.Equal("Pedidos.docx", result.FileName);
            using var document = WordprocessingDocument.Open(result.Stream, false);
            Assert.Equal("Pedidos", document.PackageProperties.Title);
            Assert.Equal([("Heading1", "Pedidos")], DocxParagraphs(document));
            var rows = document.MainDocumentPart!.Document.Body!.Elements<Table>().Single().Elements<TableRow>().ToList();
            // Six rows, one per exported Order property; Secret carries ExportIgnore and yields no
            // row.
            Assert.Equal(6, rows.Count);
            Assert.Equal(["Cliente:", "Lopez"], rows[0].Elements<TableCell>().Select(c => c.InnerText));
            // The first run in the label cell must carry bold run properties.
            Assert.NotNull(rows[0].Descendants<Run>().First().RunProperties?.Bold);
            // Row 3 is Amount (Customer, Region, Units, Amount), shown with two decimals and its
            // currency symbol.
            Assert.Equal(["Importe:", "100.00 €"], rows[3].Elements<TableCell>().Select(c => c.InnerText));
        }

        using (var result = await Export(ExportFormat.Docx, DocumentLayout.Sections))
        {
            using var document = WordprocessingDocument.Open(result.Stream, false);
            // Cliente precedes Pedido because the Pedido group has Order = 1; Paid has no group
            // and lands under "Otros datos".
            Assert.Equal(
                [("Heading1", "Pedidos"), ("Heading2", "Cliente"), ("Heading2", "Pedido"), ("Heading2", "Otros datos")],
                DocxParagraphs(document));
            // One table per section: Customer and Region, then Units, Amount and OrderDate, then
            // Paid.
            Assert.Equal([2, 3, 1], document.MainDocumentPart!.Document.Body!.Elements<Table>().Select(t => t.Elements<TableRow>().Count()));
        }

        using (var result = await Export(ExportFormat.Docx, DocumentLayout.Narrative))
        {
            using var document = WordprocessingDocument.Open(result.Stream, false);
            var paragraphs = DocxParagraphs(document);
            // Seven text paragraphs: the title heading plus one per field.
            Assert.Equal(7, paragraphs.Count);
            Assert.Equal((null, "Cliente: Lopez"), paragraphs[1]);
            // Label and value are separate runs, so the label run keeps its trailing space and
            // only that run is checked for bold.
            var label = document.MainDocumentPart!.Document.Body!.Descendants<Run>().First(r => r.InnerText == "Cliente: ");
            Assert.NotNull(label.RunProperties?.Bold);
        }
    }

    [Fact]
    public async Task AnnotatedObjectToOdt_RendersEachLayout()
    {
        using (var result = await Export(ExportFormat.Odt, DocumentLayout.LabelValue))
        {
            Assert.Equal("application/vnd.oasis.opendocument.text", result.ContentType);
            var content = ReadOdfXml(result, "content.xml");
            Assert.Equal("Pedidos", content.Descendants(TextNs + "h").Single().Value);
            var rows = content.Descendants(TableNs + "table-row").ToList();
            Assert.Equal(6, rows.Count);
            // Region has no ExportColumn attribute, so its label is the property name.
            Assert.Equal(["Region:", "Norte"], rows[1].Elements().Select(c => c.Value));
            // meta.xml is searched by local name, so the prefix of the title element doesn't
            // matter.
            Assert.Equal("Pedidos", ReadOdfXml(result, "meta.xml").Descendants().Single(e => e.Name.LocalName == "title").Value);
        }

        using (var result = await Export(ExportFormat.Odt, DocumentLayout.Sections))
        {
            var content = ReadOdfXml(result, "content.xml");
            // Same order as DOCX: the document title heading followed by one heading per group.
            Assert.Equal(["Pedidos", "Cliente", "Pedido", "Otros datos"], content.Descendants(TextNs + "h").Select(h => h.Value));
            Assert.Equal(3, content.Descendants(TableNs + "table").Count());
        }

        using (var result = await Export(ExportFormat.Odt, DocumentLayout.Narrative))
        {
            var content = ReadOdfXml(result, "content.xml");
            Assert.Empty(content.Descendants(TableNs + "table"));
            var paragraphs = content.Descendants(TextNs + "p").Select(p => p.Value).Where(v => v != "").ToList();
            // Unlike DOCX and text, ODT narrative puts the label and the value in separate
            // paragraphs.
            Assert.Equal(["Cliente:", "Lopez", "Region:", "Norte"], paragraphs.Take(4));
        }
    }

    [Fact]
    public async Task AnnotatedObjectToTxt_RendersEachLayout()
    {
        using (var result = await Export(ExportFormat.Txt, DocumentLayout.LabelValue))
        {
            Assert.Equal("Pedidos.txt", result.FileName);
            var lines = ReadText(result).Split(Environment.NewLine);
            // Title line, a blank line, then one "Label: value" line per field in declaration
            // order.
            Assert.Equal(["Pedidos", "", "Cliente: Lopez", "Region: Norte", "Unidades: 12"], lines.Take(5));
        }

        using (var result = await Export(ExportFormat.Txt, DocumentLayout.Sections))
        {
            var text = ReadText(result);
            // Each section opens with an "=== name ===" line and is separated from the next by a
            // blank line.
            Assert.Contains(string.Join(Environment.NewLine, "=== Cliente ===", "Cliente: Lopez", "Region: Norte", "", "=== Pedido ==="), text);
            // The boolean is written as "Si", and the text ends with a line break after the last
            // field.
            Assert.EndsWith(string.Join(Environment.NewLine, "=== Otros datos ===", "Paid: Si", ""), text);
        }

        using (var result = await Export(ExportFormat.Txt, DocumentLayout.Narrative))
            Assert.Contains(string.Join(Environment.NewLine, "Cliente: Lopez", "", "Region: Norte"), ReadText(result));
    }

    [Fact]
    public async Task DictionaryWithDefinition_TakesTitleAndAuthorFromTheDefinition()
    {
        // Definition-driven export: the title and author come from the definition rather than from
        // attributes.
        var definition = new ExportDefinition
        {
            Title = "Ficha",
            Author = "Archivo",
            Columns = [new ExportColumn { FieldId = "name", DisplayName = "Nombre", DataType = ExportDataType.Text }]
        };
        var data = new Dictionary<string, object?> { ["name"] = "Ana" };

        using var result = await _exporter.ExportAsync(data, definition, ExportFormat.Docx);
        using var document = WordprocessingDocument.Open(result.Stream, false);
        Assert.Equal("Ficha", document.PackageProperties.Title);
        Assert.Equal("Archivo", document.PackageProperties.Creator);
        // Table InnerText joins cell texts with no separator, so "Nombre:Ana" means a label cell
        // "Nombre:" and a value cell "Ana".
        Assert.Equal("Nombre:Ana", document.MainDocumentPart!.Document.Body!.Elements<Table>().Single().InnerText);
    }

    [Fact]
    public async Task TabularFormat_IsRejectedByDocumentExporter()
    {
        // Xlsx is a tabular format, so the document exporter throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Export(ExportFormat.Xlsx, DocumentLayout.LabelValue));
    }

    [Fact]
    public async Task HeaderImage_IsEmbeddedInOdtAndDocx()
    {
        // Las medidas ODF llevan punto decimal aunque la cultura actual use coma
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        // Export still passes InvariantCulture in the options, so a comma in the width could only
        // come from formatting with the current culture.
        CultureInfo.CurrentCulture = comma;
        using (var odt = await Export(ExportFormat.Odt, DocumentLayout.LabelValue, Logo()))
        {
            // leaveOpen keeps odt.Stream usable for the ReadOdfXml call that follows.
            using (var zip = new ZipArchive(odt.Stream, ZipArchiveMode.Read, leaveOpen: true))
                Assert.NotNull(zip.GetEntry("Pictures/logo.png"));
            var frame = ReadOdfXml(odt, "content.xml").Descendants(DrawNs + "frame").Single();
            // The svg namespace is spelled inline; "2.5cm" comes from Logo().WidthCm = 2.5.
            Assert.Equal("2.5cm", frame.Attribute(XName.Get("width", "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0"))?.Value);
            Assert.Equal("Pictures/logo.png", frame.Element(DrawNs + "image")?.Attribute(XLinkNs + "href")?.Value);
        }

        using var docx = await Export(ExportFormat.Docx, DocumentLayout.LabelValue, Logo());
        using var document = WordprocessingDocument.Open(docx.Stream, false);
        var imagePart = document.MainDocumentPart!.ImageParts.Single();
        Assert.Equal("image/png", imagePart.ContentType);
        using var stored = new MemoryStream();
        imagePart.GetStream().CopyTo(stored);
        // Logo() builds a new instance on each call but with the same bytes, so the stored part
        // must match byte for byte.
        Assert.Equal(Logo().Data, stored.ToArray());
        var blip = document.MainDocumentPart.Document.Body!.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Single();
        // The drawing's blip must point at the image part through its relationship id.
        Assert.Equal(document.MainDocumentPart.GetIdOfPart(imagePart), blip.Embed?.Value);
    }
}
