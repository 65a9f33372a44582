/*
 * Builds a one-page landscape Letter completion certificate as PDF bytes with QuestPDF, from a
 * course certificate model, an optional signature image and an optional verification URL. Generate
 * loads the embedded stamp, makes a QR code only when a URL is given, and fills a bordered sheet
 * by calling the Compose helpers in a fixed top-to-bottom order: header, recipient, signatories,
 * verification. Revocation changes the layout in three places: the outer border turns red, a
 * banner is placed above the inner frame, and the stamp overlay is left out. Sizes pass through
 * Px, and text comes from the Format helpers.
 */
using System.Text;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using TalteRex.App.Courses.Models;

namespace TalteRex.App.Courses.Helpers;

internal static class CertificateDocument
{
    /// <summary>
    /// Palette and brand text shared by every Compose method, so a change here restyles the whole
    /// certificate.
    /// </summary>
    private const string Navy = "#161439";
    private const string Primary = "#5751E1";
    private const string RevokedRed = "#b3261e";
    private const string Muted = "#777777";
    private const string Faint = "#888888";
    private const string Hairline = "#aaaaaa";
    private const string Brand = "Weldedor";

    /// <summary>
    /// Multiplies by 10.7/1000 and then by 72 to get QuestPDF points, so Px(16) gives about 12.33
    /// and Px(40) about 30.82; every padding, font size and width in this class goes through it.
    /// </summary>
    private static float Px(double value)
    {
        return (float)(value * 10.7 / 1000d * 72d);
    }

    internal static byte[] Generate(CourseCertificateModel certificate, byte[]? signature, string? verificationUrl)
    {
        // The stamp is read even for revoked certificates, which never draw it, so a missing asset
        // makes every call throw.
        var stamp = ReadAsset("certificate-stamp.png");
        // A null or blank URL gives no QR code, and ComposeVerification then leaves out both the
        // image and its scan hint.
        var qrCode = string.IsNullOrWhiteSpace(verificationUrl) ? null : GenerateQrCode(verificationUrl);
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.Letter.Landscape());
                page.Margin(0.15f, Unit.Inch);
                page.DefaultTextStyle(text => text.FontColor(Navy));
                page.Content()
                    .Border(2)
                    .BorderColor(certificate.IsRevoked ? RevokedRed : Primary)
                    .Padding(Px(16))
                    .Column(sheet =>
                    {
                        if (certificate.IsRevoked)
                        {
                            ComposeRevokedBanner(sheet, certificate);
                        }
                        // Extend lets the inner frame fill the height left after any revoked
                        // banner, and AlignMiddle centres the content within it vertically.
                        sheet.Item().Extend().Border(1).BorderColor("#4a4869").Padding(Px(40))
                            .Layers(layers =>
                            {
                                layers.PrimaryLayer().AlignMiddle().Column(content =>
                                {
                                    ComposeHeader(content);
                                    ComposeRecipient(content, certificate);
                                    ComposeSignatories(content, certificate, signature);
                                    ComposeVerification(content, certificate, qrCode);
                                });

                                // The stamp is drawn as a second layer over the right edge of the
                                // content, so it takes no space from the centred text.
                                if (!certificate.IsRevoked)
                                {
                                    layers.Layer()
                                        .AlignRight()
                                        .AlignMiddle()
                                        .PaddingRight(Px(20))
                                        .Width(Px(215))
                                        .Image(stamp)
                                        .FitWidth();
                                }
                            });
                    });
            });
        }).GeneratePdf();
    }

    private static void ComposeRevokedBanner(ColumnDescriptor sheet, CourseCertificateModel certificate)
    {
        sheet.Item().Background(RevokedRed).Padding(Px(12)).Column(banner =>
        {
            banner.Item().AlignCenter().Text(text =>
            {
                text.DefaultTextStyle(style => style.FontSize(Px(13)).FontColor(Colors.White).Bold());
                text.Span("REVOKED").LetterSpacing(0.10f);
                // The date span is added only when a revocation date exists, which keeps
                // FormatDate's dash placeholder out of the banner.
                if (certificate.RevokedOn.HasValue)
                {
                    text.Span($" · {FormatDate(certificate.RevokedOn)}");
                }
            });

            if (!string.IsNullOrWhiteSpace(certificate.RevokedReason))
            {
                banner.Item()
                    .PaddingTop(Px(4))
                    .AlignCenter()
                    .Text(certificate.RevokedReason)
                    .FontSize(Px(12))
                    .FontColor(Colors.White);
            }
        });

        // Empty fixed-height item that spaces the banner away from the inner frame.
        sheet.Item().Height(Px(12));
    }

    private static void ComposeHeader(ColumnDescriptor content)
    {
        content.Item().AlignCenter().Text(Brand.ToUpperInvariant())
            .FontSize(Px(13)).FontColor(Primary).Bold().LetterSpacing(0.23f);
        content.Item().PaddingTop(Px(10)).AlignCenter().Text("Certificate of Completion")
            .FontSize(Px(34)).Bold().LetterSpacing(0.03f);
        // Short filled bar that acts as a rule under the title.
        content.Item().PaddingTop(Px(10)).AlignCenter().Width(Px(72)).Height(Px(3)).Background(Primary);
    }

    private static void ComposeRecipient(ColumnDescriptor content, CourseCertificateModel certificate)
    {
        content.Item().PaddingTop(Px(32)).AlignCenter().Text("This is to certify that")
            .FontSize(Px(14)).FontColor(Muted);
        content.Item().PaddingTop(Px(10)).AlignCenter()
            .Text(string.IsNullOrWhiteSpace(certificate.RecipientName) ? "—" : certificate.RecipientName!)
            .FontSize(Px(40)).SemiBold();
        content.Item().PaddingTop(Px(10)).AlignCenter().Width(Px(340)).Height(1).Background("#e2e2e2");
        content.Item().PaddingTop(Px(22)).AlignCenter().Text("has successfully completed")
            .FontSize(Px(14)).FontColor(Muted);
        content.Item().PaddingTop(Px(10)).AlignCenter().Text(certificate.CourseTitle)
            .FontSize(Px(24)).SemiBold().FontColor("#2d2d3f");
        content.Item().PaddingTop(Px(14)).AlignCenter().Text(FormatEffort(certificate))
            .FontSize(Px(13)).FontColor(Faint);
    }

    private static void ComposeSignatories(ColumnDescriptor content, CourseCertificateModel certificate, byte[]? signature)
    {
        content.Item().PaddingTop(Px(40)).Row(row =>
        {
            row.RelativeItem().Column(column =>
            {
                // The date cell has the same fixed height and bottom alignment as the signature
                // cell, so the two captions sit on one line whether or not a signature is drawn.
                column.Item().Height(Px(56)).AlignBottom().AlignCenter()
                    .Text(FormatDate(certificate.IssuedOn))
                    .FontSize(Px(17));
                ComposeCaption(column, "Date Issued");
            });

            // Fixed gap between the two columns, which share the rest of the width equally.
            row.ConstantItem(Px(32));

            row.RelativeItem().Column(column =>
            {
                var signatureArea = column.Item().Height(Px(56)).AlignBottom().AlignCenter();
                // With no signature the fixed-height area stays empty and only the caption shows.
                if (signature != null)
                {
                    if (IsSvg(signature))
                    {
                        // SVG bytes are decoded as UTF-8 text for Svg; any other bytes are passed
                        // to Image as a raster, scaled to the area's height.
                        signatureArea.Height(Px(56)).Svg(Encoding.UTF8.GetString(signature));
                    }
                    else
                    {
                        signatureArea.MaxHeight(Px(56)).Image(signature).FitHeight();
                    }
                }

                // Falls back to the brand name when no instructor name is set.
                ComposeCaption(column, string.IsNullOrWhiteSpace(certificate.InstructorName) ? Brand : certificate.InstructorName!);
            });
        });
    }

    private static void ComposeCaption(ColumnDescriptor column, string caption)
    {
        // Padding before and after the top border puts the rule between the item above and the
        // caption text.
        column.Item()
            .PaddingTop(Px(8))
            .BorderTop(1)
            .BorderColor("#8a89a0")
            .PaddingTop(Px(8))
            .AlignCenter()
            .Text(caption.ToUpperInvariant())
            .FontSize(Px(12)).FontColor(Faint).LetterSpacing(0.08f);
    }

    private static void ComposeVerification(ColumnDescriptor content, CourseCertificateModel certificate, byte[]? qrCode)
    {
        content.Item().PaddingTop(Px(24)).BorderTop(1).BorderColor("#eeeeee").PaddingTop(Px(16)).Row(row =>
        {
            // Relative items on both sides take the spare width equally and so centre the QR code
            // and ID block.
            row.RelativeItem();

            if (qrCode != null)
            {
                row.AutoItem().Height(Px(64)).Width(Px(64)).Image(qrCode).FitArea();
                row.AutoItem().Width(Px(16));
            }

            row.AutoItem().AlignMiddle().Column(column =>
            {
                column.Item().Text(text =>
                {
                    text.DefaultTextStyle(style => style.FontSize(Px(11)).FontColor(Hairline));
                    text.Span("Certificate ID: ");
                    text.Span(certificate.Id.ToString()).FontColor(Muted).LetterSpacing(0.02f);
                });
                if (qrCode != null)
                {
                    column.Item().Text("Scan the QR code to verify")
                        .FontSize(Px(11)).FontColor(Hairline);
                }
            });

            row.RelativeItem();
        });
    }

    private static string FormatEffort(CourseCertificateModel certificate)
    {
        // Trim drops the trailing space when the unit is empty or null, so a value of 6 with no
        // unit gives "6".
        var duration = $"{certificate.DurationValue} {certificate.DurationUnit}".Trim();
        // Credits are appended only when above zero; a value of 6, unit "hours" and 3 credits
        // gives "6 hours · 3 CPD Credits".
        return certificate.Credits > 0 ? $"{duration} · {certificate.Credits} CPD Credits" : duration;
    }

    private static string FormatDate(DateTime? value)
    {
        // Full month name, day without leading zero and four-digit year in the invariant culture,
        // so the output does not depend on server locale; null gives an em dash.
        return value?.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
    }

    private static bool IsSvg(byte[] content)
    {
        // Only the first 256 bytes are decoded, so an XML declaration followed by a long prologue
        // that pushes "<svg" past that point is treated as a raster image.
        var text = Encoding.UTF8.GetString(content, 0, Math.Min(content.Length, 256)).TrimStart();
        return text.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) ||
               (text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && text.Contains("<svg", StringComparison.OrdinalIgnoreCase));
    }

    private static byte[] GenerateQrCode(string value)
    {
        using var qr = new QRCoder.QRCodeGenerator();
        // Error correction level M is passed to QRCoder.
        using var data = qr.CreateQrCode(value, QRCoder.QRCodeGenerator.ECCLevel.M);
        var qrCode = new QRCoder.PngByteQRCode(data);
        // Twenty pixels per module gives a large PNG that FitArea shrinks to the 64-unit box; the
        // dark colour 22, 20, 57 is the Navy constant in RGB, and the quiet zone is not drawn.
        return qrCode.GetGraphic(
            pixelsPerModule: 20,
            darkColorRgba: [22, 20, 57],
            lightColorRgba: [255, 255, 255],
            drawQuietZones: false);
    }

    private static byte[] ReadAsset(string name)
    {
        var assembly = typeof(CertificateDocument).Assembly;
        // The manifest resource name is the assembly name followed by ".Assets." and the file
        // name, so an embedded file under another folder or namespace is not found.
        var resource = $"{assembly.GetName().Name}.Assets.{name}";
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"Certificate asset '{name}' is missing from the app.");
        using var memory = new MemoryStream();
        // Copies the resource stream into memory so the bytes stay usable after both streams are
        // disposed.
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
