using System.Collections;
using QRCoder;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TalteRex.Tests.Courses;

/// <summary>The PDFs the course tests send and read: a course deck to import, and a certificate's text and QR code.</summary>
internal static class CourseFiles
{
    /// <summary>A one-page PDF with a text layer, one line a row.</summary>
    public static byte[] TextPdf(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(595, 842);
        for (int i = 0; i < lines.Length; i++)
        {
            page.AddText(lines[i], 10, new PdfPoint(40, 800 - 14 * i), font);
        }
        return builder.Build();
    }

    public static string Text(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return string.Join(" ", document.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text));
    }

    /// <summary>
    /// True when the PDF holds a QR code image whose modules are those of <paramref name="text"/>
    /// encoded at level M: the image is read module by module, one sample at each module's centre.
    /// </summary>
    public static bool HasQrCodeOf(byte[] pdf, string text)
    {
        using var generator = new QRCodeGenerator();
        List<BitArray> matrix = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
        const int quiet = 4;
        int modules = matrix.Count - 2 * quiet;

        using var document = PdfDocument.Open(pdf);
        foreach (IPdfImage image in document.GetPages().SelectMany(page => page.GetImages()))
        {
            int width = image.WidthInSamples, height = image.HeightInSamples;
            if (width != height || width % modules != 0 || !image.TryGetBytesAsMemory(out Memory<byte> memory))
            {
                continue;
            }
            byte[] pixels = memory.ToArray();
            // One bit a sample (a two-colour palette) or whole bytes a channel; the top-left
            // module is dark in every QR code, so its sample names the dark colour.
            int bits = image.BitsPerComponent;
            int stride = bits == 1 ? (width + 7) / 8 : pixels.Length / height;
            int channels = bits == 1 ? 1 : stride / width;
            int size = width / modules;
            int Sample(int row, int column)
            {
                int y = row * size + size / 2, x = column * size + size / 2;
                return bits == 1 ? (pixels[y * stride + x / 8] >> (7 - x % 8)) & 1 : pixels[y * stride + x * channels];
            }
            int dark = Sample(0, 0);
            bool Dark(int row, int column) => Sample(row, column) == dark;
            bool same = true;
            for (int row = 0; row < modules && same; row++)
            {
                for (int column = 0; column < modules && same; column++)
                {
                    same = Dark(row, column) == matrix[row + quiet][column + quiet];
                }
            }
            if (same)
            {
                return true;
            }
        }
        return false;
    }
}
