// Stand-in for the OfficeIMO.Word package, which the NuGet registry used here does not serve.
// It holds only the members that AlroMex's DocxExporter calls, written from those calls, and
// writes a real .docx through DocumentFormat.OpenXml.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace OfficeIMO.Word;

/// <summary>Paragraph styles defined in the styles part of every document.</summary>
public enum WordParagraphStyles
{
    Heading1,
    Heading2
}

/// <summary>Table styles defined in the styles part of every document.</summary>
public enum WordTableStyle
{
    TableGrid
}

/// <summary>
/// A Word document built in memory and written out by <see cref="Save(Stream)"/>.
/// </summary>
public sealed class WordDocument : IDisposable
{
    private readonly MemoryStream _buffer = new();
    private readonly WordprocessingDocument _package;
    private readonly Body _body = new();
    private uint _lastDrawingId;

    private WordDocument()
    {
        _package = WordprocessingDocument.Create(_buffer, WordprocessingDocumentType.Document);
        MainPart = _package.AddMainDocumentPart();
        MainPart.Document = new Document(_body);
        MainPart.AddNewPart<StyleDefinitionsPart>().Styles = CreateStyles();
    }

    /// <summary>Title and author written to the core properties of the package.</summary>
    public BuiltinDocumentProperties BuiltinDocumentProperties { get; } = new();

    internal MainDocumentPart MainPart { get; }

    public static WordDocument Create() => new();

    public WordParagraph AddParagraph()
    {
        var paragraph = _body.AppendChild(new Paragraph());
        return new WordParagraph(this, paragraph);
    }

    public WordParagraph AddParagraph(string text)
    {
        var paragraph = AddParagraph();
        paragraph.Text = text;
        return paragraph;
    }

    public WordTable AddTable(int rows, int columns, WordTableStyle style)
    {
        var table = _body.AppendChild(new Table());
        return new WordTable(this, table, rows, columns, style);
    }

    /// <summary>Writes the document as a .docx package into <paramref name="stream"/>.</summary>
    public void Save(Stream stream)
    {
        // Clone saves the parts first, so the copy holds everything added so far; the core
        // properties are not cloned and are written on the copy.
        using var copy = _package.Clone(stream);
        copy.PackageProperties.Title = BuiltinDocumentProperties.Title;
        copy.PackageProperties.Creator = BuiltinDocumentProperties.Creator;
    }

    internal uint NextDrawingId() => ++_lastDrawingId;

    public void Dispose()
    {
        _package.Dispose();
        _buffer.Dispose();
    }

    private static Styles CreateStyles()
    {
        var single = BorderValues.Single;
        return new Styles(
            new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri", ComplexScript = "Calibri" },
                    new FontSize { Val = "22" })),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines { After = "120" }))),
            new Style(new StyleName { Val = "Normal" }, new PrimaryStyle())
            {
                Type = StyleValues.Paragraph, StyleId = "Normal", Default = true
            },
            HeadingStyle(WordParagraphStyles.Heading1, "heading 1", 0, "32"),
            HeadingStyle(WordParagraphStyles.Heading2, "heading 2", 1, "26"),
            new Style(
                new StyleName { Val = "Table Grid" },
                new StyleTableProperties(
                    new TableBorders(
                        new TopBorder { Val = single, Size = 4 },
                        new LeftBorder { Val = single, Size = 4 },
                        new BottomBorder { Val = single, Size = 4 },
                        new RightBorder { Val = single, Size = 4 },
                        new InsideHorizontalBorder { Val = single, Size = 4 },
                        new InsideVerticalBorder { Val = single, Size = 4 })))
            {
                Type = StyleValues.Table, StyleId = WordTableStyle.TableGrid.ToString()
            });
    }

    private static Style HeadingStyle(WordParagraphStyles id, string name, int outlineLevel, string halfPoints) =>
        new(
            new StyleName { Val = name },
            new BasedOn { Val = "Normal" },
            new NextParagraphStyle { Val = "Normal" },
            new PrimaryStyle(),
            new StyleParagraphProperties(
                new KeepNext(),
                new SpacingBetweenLines { Before = "240", After = "120" },
                new OutlineLevel { Val = outlineLevel }),
            new StyleRunProperties(new Bold(), new FontSize { Val = halfPoints }))
        {
            Type = StyleValues.Paragraph, StyleId = id.ToString()
        };
}

/// <summary>Core properties of the package (title, creator).</summary>
public sealed class BuiltinDocumentProperties
{
    public string? Title { get; set; }

    public string? Creator { get; set; }
}
