/*
 * Opens a PDF from bytes with PdfPig in lenient mode, reads at most maxPages pages in content
 * order and joins them with a form feed. The result carries the document's full page count and
 * whether pages were left unread.
 */
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace TalteRex.App.Courses.Helpers;

/// <summary>The text read out of one course-document PDF.</summary>
public class PdfTextResult
{
    public int PageCount { get; set; }
    public bool Truncated { get; set; }
    public string Text { get; set; } = string.Empty;
}

/// <summary>Reads text out of one PDF, pages in order, separated by a form feed.</summary>
public static class PdfTextExtractor
{
    public const char PageSeparator = '\f';

    public static PdfTextResult Extract(byte[] bytes, int maxPages)
    {
        using var document = PdfDocument.Open(bytes, new ParsingOptions { UseLenientParsing = true });
        var text = new StringBuilder();
        var pageCount = document.NumberOfPages;
        var pagesToRead = Math.Min(pageCount, maxPages);
        for (var pageNumber = 1; pageNumber <= pagesToRead; pageNumber++)
        {
            var page = document.GetPage(pageNumber);
            var extracted = ContentOrderTextExtractor.GetText(page, false);
            // The separator goes only between pages, so the text neither starts nor ends with one.
            if (pageNumber > 1) text.Append(PageSeparator);
            text.Append(extracted);
        }
        // A maxPages of zero or less reads nothing and marks any document with pages as truncated.
        return new PdfTextResult { Text = text.ToString(), PageCount = pageCount, Truncated = pageCount > pagesToRead };
    }
}
