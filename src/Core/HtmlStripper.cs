using System.Text.RegularExpressions;

namespace AlroMex.Core;

/// <summary>
/// Converts simple HTML-formatted text to plain text.
/// Handles the limited subset of HTML produced by OfficeIMO's SetHtml():
/// - Paragraphs (<p>), line breaks (<br>), bold (<b>/<strong>),
///   italic (<i>/<em>), underline (<u>), hyperlinks (<a>), and images (<img>).
/// Not a general-purpose HTML stripper.
/// </summary>
internal static class HtmlStripper
{
    /// <summary>
    /// br and closing p become newlines before the general tag removal would erase them.
    /// </summary>
    private static readonly Regex BrRegex = new(@"<br\s*/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ClosePRegex = new(@"</p>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// This pattern removes any tag, including unlisted ones, and keeps their inner text.
    /// </summary>
    private static readonly Regex TagRegex = new(@"<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex MultipleNewlines = new(@"(\r?\n){3,}", RegexOptions.Compiled);

    /// <summary>
    /// Strips HTML tags from a string, preserving whitespace and line breaks.
    /// </summary>
    /// <param name="input">Text that may contain limited HTML formatting tags.</param>
    /// <returns>Plain text with tags removed and line breaks normalized.</returns>
    public static string Strip(string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        // Block boundaries become newlines before tag removal
        var result = BrRegex.Replace(input, "\n");
        // Opening p tags are not turned into newlines; only the closing tag marks the break.
        result = ClosePRegex.Replace(result, "\n");

        // Remove remaining tags
        result = TagRegex.Replace(result, string.Empty);

        // Decode HTML entities (SetHtml may return both forms)
        result = result
            .Replace("&nbsp;", " ")
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("&quot;", "\"")
            .Replace("&#39;", "'")
            .Replace("&apos;", "'")
            .Replace("&amp;", "&");

        // Collapse rare >2 consecutive newlines to max 2
        result = MultipleNewlines.Replace(result, "\n\n");

        // Trim drops the trailing newline left by a final closing p.
        return result.Trim();
    }
}
