// Stand-in for the OfficeIMO.Word package, which the NuGet registry used here does not serve.
// It holds only the members that AlroMex's DocxExporter calls, written from those calls, and
// writes a real .docx through DocumentFormat.OpenXml.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace OfficeIMO.Word;

/// <summary>
/// A paragraph and one of its runs: the text and format members act on that run, and
/// <see cref="AddText"/> gives the paragraph again with a new run.
/// </summary>
public sealed class WordParagraph
{
    // One pixel at 96 DPI in English Metric Units.
    private const long EmuPerPixel = 9525;

    private readonly WordDocument _document;
    private readonly Paragraph _paragraph;
    private Run? _run;
    private WordParagraphStyles? _style;

    internal WordParagraph(WordDocument document, Paragraph paragraph, Run? run = null)
    {
        _document = document;
        _paragraph = paragraph;
        _run = run;
    }

    public WordParagraphStyles? Style
    {
        get => _style;
        set
        {
            _style = value;
            var properties = _paragraph.ParagraphProperties ??= new ParagraphProperties();
            properties.ParagraphStyleId = value is null ? null : new ParagraphStyleId { Val = value.ToString() };
        }
    }

    public string Text
    {
        get => Run.InnerText;
        set
        {
            Run.RemoveAllChildren<Text>();
            Run.AppendChild(new Text(value) { Space = SpaceProcessingModeValues.Preserve });
        }
    }

    public bool Bold
    {
        get => RunProperties.Bold is not null;
        set => RunProperties.Bold = value ? new Bold() : null;
    }

    public string? FontFamily
    {
        get => RunProperties.RunFonts?.Ascii;
        set => RunProperties.RunFonts = value is null
            ? null
            : new RunFonts { Ascii = value, HighAnsi = value, ComplexScript = value, EastAsia = value };
    }

    /// <summary>Font size in points.</summary>
    public int? FontSize
    {
        get => RunProperties.FontSize?.Val is { } halfPoints ? int.Parse(halfPoints.Value!) / 2 : null;
        set => RunProperties.FontSize = value is null ? null : new FontSize { Val = (value * 2).ToString() };
    }

    /// <summary>Text colour as hex without '#', e.g. "2c3e50".</summary>
    public string? ColorHex
    {
        get => RunProperties.Color?.Val;
        set => RunProperties.Color = value is null ? null : new Color { Val = value };
    }

    // The run is created on first use, so an empty paragraph stays without one.
    private Run Run => _run ??= _paragraph.AppendChild(new Run());

    private RunProperties RunProperties => Run.RunProperties ??= new RunProperties();

    public WordParagraph AddText(string text)
    {
        var added = new WordParagraph(_document, _paragraph, _paragraph.AppendChild(new Run()));
        added.Text = text;
        return added;
    }

    public WordParagraph AddFormattedText(string text, bool bold = false)
    {
        var added = AddText(text);
        added.Bold = bold;
        return added;
    }

    public WordParagraph SetFontFamily(string fontFamily)
    {
        FontFamily = fontFamily;
        return this;
    }

    public WordParagraph SetFontSize(int fontSize)
    {
        FontSize = fontSize;
        return this;
    }

    /// <summary>
    /// Embeds the image in the package and shows it inline in a new run, at the given size in
    /// pixels (96 DPI).
    /// </summary>
    public WordParagraph AddImage(Stream imageStream, string mimeType, double width, double height)
    {
        var mainPart = _document.MainPart;
        var imagePart = mainPart.AddImagePart(mimeType);
        imagePart.FeedData(imageStream);
        var relationshipId = mainPart.GetIdOfPart(imagePart);

        var cx = (long)(width * EmuPerPixel);
        var cy = (long)(height * EmuPerPixel);
        var id = _document.NextDrawingId();
        var name = "Imagen " + id;

        var picture = new PIC.Picture(
            new PIC.NonVisualPictureProperties(
                new PIC.NonVisualDrawingProperties { Id = 0U, Name = name },
                new PIC.NonVisualPictureDrawingProperties()),
            new PIC.BlipFill(
                new A.Blip { Embed = relationshipId },
                new A.Stretch(new A.FillRectangle())),
            new PIC.ShapeProperties(
                new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = cx, Cy = cy }),
                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle }));

        var inline = new DW.Inline(
            new DW.Extent { Cx = cx, Cy = cy },
            new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
            new DW.DocProperties { Id = id, Name = name },
            new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
            new A.Graphic(new A.GraphicData(picture)
            {
                Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
            }))
        {
            DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U
        };

        var run = _paragraph.AppendChild(new Run(new Drawing(inline)));
        return new WordParagraph(_document, _paragraph, run);
    }
}
