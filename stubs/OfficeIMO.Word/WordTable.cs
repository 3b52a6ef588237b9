// Stand-in for the OfficeIMO.Word package, which the NuGet registry used here does not serve.
// It holds only the members that AlroMex's DocxExporter calls, written from those calls, and
// writes a real .docx through DocumentFormat.OpenXml.
using DocumentFormat.OpenXml.Wordprocessing;

namespace OfficeIMO.Word;

/// <summary>
/// A table of fixed size across the page width, each cell holding one empty paragraph.
/// </summary>
public sealed class WordTable
{
    // Text width of an A4 page with 2 cm margins, in twentieths of a point.
    private const int PageTextWidth = 9638;

    internal WordTable(WordDocument document, Table table, int rows, int columns, WordTableStyle style)
    {
        var columnWidth = (PageTextWidth / columns).ToString();
        table.AppendChild(new TableProperties(
            new TableStyle { Val = style.ToString() },
            new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" }));
        table.AppendChild(new TableGrid(
            Enumerable.Range(0, columns).Select(_ => new GridColumn { Width = columnWidth })));

        var tableRows = new List<WordTableRow>(rows);
        for (var r = 0; r < rows; r++)
        {
            var row = table.AppendChild(new TableRow());
            var cells = new List<WordTableCell>(columns);
            for (var c = 0; c < columns; c++)
            {
                var paragraph = new Paragraph();
                row.AppendChild(new TableCell(
                    new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = columnWidth }),
                    paragraph));
                cells.Add(new WordTableCell([new WordParagraph(document, paragraph)]));
            }
            tableRows.Add(new WordTableRow(cells));
        }
        Rows = tableRows;
    }

    public IReadOnlyList<WordTableRow> Rows { get; }
}

public sealed class WordTableRow
{
    internal WordTableRow(IReadOnlyList<WordTableCell> cells) => Cells = cells;

    public IReadOnlyList<WordTableCell> Cells { get; }
}

public sealed class WordTableCell
{
    internal WordTableCell(IReadOnlyList<WordParagraph> paragraphs) => Paragraphs = paragraphs;

    public IReadOnlyList<WordParagraph> Paragraphs { get; }
}
