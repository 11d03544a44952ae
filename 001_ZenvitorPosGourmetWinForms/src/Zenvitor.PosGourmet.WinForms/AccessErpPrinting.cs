/*
 * Builds plain-text POS tickets, archives them as dated text files and prints them through
 * System.Drawing with logos, QR codes and enlarged lines. PosTextTemplates produces the ticket
 * strings with FixedWidthTicket, and Print takes such a string. Print normalizes the line endings
 * once, writes the archive form from TicketPrintMarkup.ExportText, then parses the same text into
 * typed lines for PrintFormattedText. TicketGraphicRenderer measures each line to decide page
 * breaks and then draws it. A line index shared by the PrintPage handler carries the position from
 * one page event to the next.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using QRCoder;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal static class PosTextFilePrinter
{
    /// <summary>
    /// Writes the archive file before printing, so the text survives a printer failure. Its path is
    /// then put in the wrapped error message. Returns the file path only when KeepTextFiles is set;
    /// otherwise the file is deleted after a successful print and an empty string is returned.
    /// </summary>
    public static string Print(
        string documentName,
        string text,
        string printerName,
        int copies,
        PosPrintSettings settings)
    {
        // Each call files into a folder for the current day under the configured or default root.
        var outputDirectory = ResolveOutputDirectory(settings.TextOutputDirectory);
        Directory.CreateDirectory(outputDirectory);
        // The millisecond timestamp keeps two tickets with the same document name in the same
        // second from overwriting each other, e.g. name_yyyyMMdd_HHmmssfff.txt.
        var path = Path.Combine(outputDirectory,
            $"{SafeFileName(documentName)}_{DateTime.Now:yyyyMMdd_HHmmssfff}.txt");
        // Normalizing once means the archive and the printed page come from identical line breaks.
        var normalized = NormalizeLines(text);
        // UTF8Encoding(false) writes the file without a byte order mark.
        File.WriteAllText(path, TicketPrintMarkup.ExportText(normalized),
            new UTF8Encoding(false));

        try
        {
            PrintFormattedText(
                documentName,
                TicketPrintMarkup.Parse(normalized),
                printerName,
                copies,
                settings);

            // The file is removed only after Print returned without throwing.
            if (!settings.KeepTextFiles)
            {
                File.Delete(path);
            }

            return settings.KeepTextFiles ? path : string.Empty;
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"O TXT foi gerado em «{path}», mas não foi possível enviá-lo à impressora. {exception.Message}",
                exception);
        }
    }

    /// <summary>
    /// Sets up one PrintDocument sized for roll paper, then draws as many parsed lines as fit on
    /// each page until all are printed.
    /// </summary>
    private static void PrintFormattedText(
        string documentName,
        IReadOnlyList<TicketPrintLine> lines,
        string printerName,
        int copies,
        PosPrintSettings settings)
    {
        // Captured by the PrintPage handler; it survives between page events, so each new page
        // resumes at the first line the previous page could not fit.
        var index = 0;
        // Snaps the setting to a supported roll width; any other value, including 0, prints as 80
        // mm.
        var paperWidthMillimeters = settings.TextPaperWidthMillimeters switch
        {
            52 => 52,
            72 => 72,
            78 => 78,
            _ => 80,
        };
        // The column count is used here only to pick the font size.
        var columns = AccessErpPosSettingsManager.ColumnsForPaperWidth(paperWidthMillimeters);
        // StandardPrintController prints without the progress dialog.
        using var document = new PrintDocument
        {
            DocumentName = documentName,
            PrintController = new StandardPrintController(),
        };

        var unknownPrinter = false;
        // A blank name leaves the system default printer selected.
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            // Mono throws for a printer CUPS does not know, where .NET leaves the settings invalid.
            try { document.PrinterSettings.PrinterName = printerName.Trim(); }
            catch (NullReferenceException) { unknownPrinter = true; }
        }

        // Both the Mono exception path and invalid settings end in the same "printer not
        // available" error before anything is sent.
        if (unknownPrinter || !document.PrinterSettings.IsValid)
        {
            throw new InvalidOperationException(
                $"A impressora «{printerName ?? "predefinida"}» não está disponível.");
        }

        // Copies is a short; e.g. 0 becomes 1 and 100000 becomes 32767.
        document.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, short.MaxValue);
        // PaperSize takes hundredths of an inch: 80 mm gives 80 / 25.4 * 100 = 314.96, rounded to
        // 315; 52 mm gives 205.
        var paperWidthHundredths = (int)Math.Round(paperWidthMillimeters / 25.4 * 100);
        // Estimates a single continuous page from the line mix. For example, 40 text lines and one
        // QR code give 80 + 520 + 135 = 735 hundredths. The result is clamped to between 300 and
        // 32000.
        var paperHeightHundredths = Math.Clamp(
            80 + lines.Sum(static line => line.Kind switch
            {
                TicketPrintLineKind.Logo or TicketPrintLineKind.QrCode => 135,
                TicketPrintLineKind.EmphasizedText => 20,
                TicketPrintLineKind.LargeRightText => 30,
                _ => 13,
            }),
            300,
            32_000);
        // Narrow 52 mm paper gets smaller side margins, 0.06 inch instead of 0.10.
        var horizontalMargin = paperWidthMillimeters == 52 ? 6 : 10;
        document.DefaultPageSettings.PaperSize = new PaperSize(
            $"POS {paperWidthMillimeters} mm",
            paperWidthHundredths,
            paperHeightHundredths);
        document.DefaultPageSettings.Margins = new Margins(
            horizontalMargin,
            horizontalMargin,
            10,
            10);
        document.PrintPage += (_, eventArgs) =>
        {
            var graphics = eventArgs.Graphics
                ?? throw new InvalidOperationException("Não foi possível iniciar a impressão do TXT.");
            // Narrow layouts of 34 columns or fewer use the slightly larger 8.5 pt font.
            using var font = new Font("Courier New", columns <= 34 ? 8.5f : 8f, FontStyle.Regular, GraphicsUnit.Point);
            // One pixel of leading is added to the font height, with a floor of 12 units so small
            // fonts still get readable spacing.
            var lineHeight = Math.Max(12f, font.GetHeight(graphics) + 1f);
            var y = (float)eventArgs.MarginBounds.Top;
            while (index < lines.Count)
            {
                var line = lines[index];
                var requiredHeight = TicketGraphicRenderer.RequiredPrintHeight(
                    line,
                    paperWidthMillimeters,
                    lineHeight);
                // A line that would cross the bottom margin stops this page and is retried at the
                // top of the next one.
                if (y + requiredHeight > eventArgs.MarginBounds.Bottom)
                {
                    break;
                }

                // DrawPrintLine returns how far to move down, which can differ from the height
                // checked above.
                y += TicketGraphicRenderer.DrawPrintLine(
                    graphics,
                    line,
                    font,
                    eventArgs.MarginBounds,
                    y,
                    paperWidthMillimeters,
                    lineHeight);
                index++;
            }

            // Asking for another page re-raises this handler, which continues from the shared
            // index.
            eventArgs.HasMorePages = index < lines.Count;
        };
        document.Print();
    }

    /// <summary>
    /// With no configured directory the files go under LocalApplicationData\Zenvitor\POS Gourmet
    /// CSharp\Impressao. A configured path has %VARIABLES% expanded, and a relative path resolves
    /// against the current directory. Either root gets a yyyyMMdd subfolder.
    /// </summary>
    private static string ResolveOutputDirectory(string configured)
    {
        var root = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "Zenvitor",
                "POS Gourmet CSharp",
                "Impressao")
            : Environment.ExpandEnvironmentVariables(configured.Trim());
        return Path.Combine(
            Path.GetFullPath(root),
            DateTime.Today.ToString("yyyyMMdd"));
    }

    /// <summary>
    /// Replaces every character the file system rejects with an underscore, e.g. "Conta 1/2"
    /// becomes "Conta 1_2". A name that ends up blank falls back to "Impressao_POS".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(character =>
            invalid.Contains(character) ? '_' : character).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "Impressao_POS" : safe;
    }

    /// <summary>
    /// Replaces CRLF first so a Windows break does not turn into two lines, then lone CR, and then
    /// converts every LF to the platform newline. Trailing whitespace is trimmed and exactly one
    /// newline is appended.
    /// </summary>
    private static string NormalizeLines(string value) =>
        value.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", Environment.NewLine)
            .TrimEnd() + Environment.NewLine;
}

internal enum TicketPrintLineKind
{
    Text,
    EmphasizedText,
    LargeRightText,
    Logo,
    QrCode,
}

/// <summary>
/// Value holds the visible text for text kinds, a file path for Logo and the encoded payload for
/// QrCode.
/// </summary>
internal sealed record TicketPrintLine(
    TicketPrintLineKind Kind,
    string Value);

/// <summary>
/// Encodes logo, QR code, emphasized and large right-aligned lines as marker
/// lines inside the monospaced ticket text, and parses them back.
/// </summary>
internal static class TicketPrintMarkup
{
    /// <summary>
    /// Each marker starts with a control character, so ordinary ticket text is not mistaken for a
    /// marker.
    /// </summary>
    private const string LogoPrefix = "\u001DZENVITOR-LOGO:";
    private const string QrPrefix = "\u001DZENVITOR-QRCODE:";
    private const string EmphasisPrefix = "\u001DZENVITOR-EMPHASIS:";
    private const string LargeRightPrefix = "\u001DZENVITOR-LARGE-RIGHT:";

    /// <summary>
    /// Clean strips CR/LF and trims, so a path or payload cannot split the marker across two lines.
    /// </summary>
    public static string Logo(string filePath) => LogoPrefix + Clean(filePath);

    public static string QrCode(string payload) => QrPrefix + Clean(payload);

    /// <summary>
    /// Unlike Clean, the emphasis and large-right forms keep leading and trailing spaces, so text
    /// padded for alignment stays padded.
    /// </summary>
    public static string Emphasis(string text) => EmphasisPrefix + CleanMarkupText(text);

    public static string LargeRight(string text) =>
        LargeRightPrefix + CleanMarkupText(text);

    /// <summary>
    /// Splits on any line-ending style, then checks the prefixes in a fixed order; a line matching
    /// none is plain Text. Text ending in a newline, as NormalizeLines always produces, yields a
    /// final empty Text line.
    /// </summary>
    public static IReadOnlyList<TicketPrintLine> Parse(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(line =>
            {
                if (line.StartsWith(LogoPrefix, StringComparison.Ordinal))
                {
                    return new TicketPrintLine(
                        TicketPrintLineKind.Logo,
                        line[LogoPrefix.Length..]);
                }

                if (line.StartsWith(QrPrefix, StringComparison.Ordinal))
                {
                    return new TicketPrintLine(
                        TicketPrintLineKind.QrCode,
                        line[QrPrefix.Length..]);
                }

                if (line.StartsWith(EmphasisPrefix, StringComparison.Ordinal))
                {
                    return new TicketPrintLine(
                        TicketPrintLineKind.EmphasizedText,
                        line[EmphasisPrefix.Length..]);
                }

                if (line.StartsWith(LargeRightPrefix, StringComparison.Ordinal))
                {
                    return new TicketPrintLine(
                        TicketPrintLineKind.LargeRightText,
                        line[LargeRightPrefix.Length..]);
                }

                return new TicketPrintLine(TicketPrintLineKind.Text, line);
            })
            .ToList();

    /// <summary>
    /// Converts a formatted ticket into a plain archive file.  Graphic commands stay
    /// useful for auditing/re-printing without sending control text to a text printer.
    /// </summary>
    public static string ExportText(string text)
    {
        // The archive keeps the printable content. A logo becomes a placeholder line and a QR code
        // keeps its payload after "QR: ". Emphasized and large-right lines lose their markers but
        // keep their text.
        var builder = new StringBuilder();
        foreach (var line in Parse(text))
        {
            if (line.Kind == TicketPrintLineKind.Logo)
            {
                builder.AppendLine("[LOGÓTIPO]");
            }
            else if (line.Kind == TicketPrintLineKind.QrCode)
            {
                builder.Append("QR: ").AppendLine(line.Value);
            }
            else
            {
                builder.AppendLine(line.Value);
            }
        }

        // Trailing blank lines are dropped and a single newline is appended, matching
        // NormalizeLines.
        return builder.ToString().TrimEnd() + Environment.NewLine;
    }

    private static string Clean(string value) =>
        (value ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();

    private static string CleanMarkupText(string value) =>
        (value ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
}

/// <summary>
/// Draws ticket text lines, logos and QR codes onto a print graphics surface.
/// </summary>
internal static class TicketGraphicRenderer
{
    /// <summary>
    /// Base multiplier for large right-aligned lines before they are shrunk to fit the width.
    /// </summary>
    internal const float LargeRightFontScale = 2f;

    /// <summary>
    /// Gives the vertical space a line needs before drawing, used for page breaks. A logo whose
    /// file is missing and a blank QR payload need 0, so they never force a page break. Image
    /// heights are smaller on 52 mm paper.
    /// </summary>
    public static float RequiredPrintHeight(
        TicketPrintLine line,
        int paperWidthMillimeters,
        float textLineHeight) => line.Kind switch
    {
        TicketPrintLineKind.Logo =>
            string.IsNullOrWhiteSpace(line.Value) || !File.Exists(ExpandedPath(line.Value))
                ? 0f
                : paperWidthMillimeters == 52 ? 72f : 86f,
        TicketPrintLineKind.QrCode =>
            string.IsNullOrWhiteSpace(line.Value)
                ? 0f
                : paperWidthMillimeters == 52 ? 102f : 118f,
        TicketPrintLineKind.EmphasizedText => textLineHeight * 1.55f,
        TicketPrintLineKind.LargeRightText => textLineHeight * 2.25f,
        _ => textLineHeight,
    };

    /// <summary>
    /// Draws one parsed line at vertical position y and returns the distance to advance. A return
    /// of 0 means nothing was drawn.
    /// </summary>
    public static float DrawPrintLine(
        Graphics graphics,
        TicketPrintLine line,
        Font font,
        Rectangle bounds,
        float y,
        int paperWidthMillimeters,
        float textLineHeight)
    {
        if (line.Kind is TicketPrintLineKind.Text or TicketPrintLineKind.EmphasizedText
            or TicketPrintLineKind.LargeRightText)
        {
            // Plain lines use the base font at the left margin with typographic formatting, so
            // monospaced columns line up.
            if (line.Kind == TicketPrintLineKind.Text)
            {
                graphics.DrawString(
                    line.Value,
                    font,
                    Brushes.Black,
                    bounds.Left,
                    y,
                    StringFormat.GenericTypographic);
                return textLineHeight;
            }

            if (line.Kind == TicketPrintLineKind.EmphasizedText)
            {
                // Emphasized lines use a bold font 1.32 times the base size.
                using var strong = new Font(
                    font.FontFamily,
                    font.Size * 1.32f,
                    FontStyle.Bold,
                    GraphicsUnit.Point);
                graphics.DrawString(
                    line.Value,
                    strong,
                    Brushes.Black,
                    bounds.Left,
                    y,
                    StringFormat.GenericTypographic);
                return textLineHeight * 1.55f;
            }

            const float BaseLargeRightFontScale = LargeRightFontScale;
            // For example, an 8 pt base gives a 16 pt large font.
            var largeFontSize = font.Size * BaseLargeRightFontScale;
            using var larger = new Font(
                font.FontFamily,
                largeFontSize,
                FontStyle.Bold,
                GraphicsUnit.Point);
            // Measured with unlimited width so the natural single-line width can be compared with
            // the printable width.
            var unfitSize = graphics.MeasureString(
                line.Value,
                larger,
                int.MaxValue,
                StringFormat.GenericTypographic);
            // A line too wide is shrunk in proportion, but never below 1.6 times the base size.
            // With an 8 pt base, a width of 280 and a measured 350, the size is 16 * 280 / 350 =
            // 12.8 pt. A measured 500 would give 8.96 pt, which is then raised to 12.8 pt.
            var fittedFontSize = unfitSize.Width > bounds.Width
                ? Math.Max(
                    font.Size * 1.6f,
                    largeFontSize * bounds.Width / unfitSize.Width)
                : largeFontSize;
            using var fitted = new Font(
                font.FontFamily,
                fittedFontSize,
                FontStyle.Bold,
                GraphicsUnit.Point);
            // Far alignment places the text against the right margin, and NoWrap keeps it on one
            // line.
            using var format = new StringFormat(StringFormat.GenericTypographic)
            {
                Alignment = StringAlignment.Far,
                LineAlignment = StringAlignment.Near,
                FormatFlags = StringFormatFlags.NoWrap,
            };
            graphics.DrawString(
                line.Value,
                fitted,
                Brushes.Black,
                new RectangleF(bounds.Left, y, bounds.Width, textLineHeight * 3.25f),
                format);
            return textLineHeight * 3.25f;
        }

        // Only Logo and QrCode reach this point. The same height rule used for page breaks decides
        // whether there is anything to draw.
        var requiredHeight = RequiredPrintHeight(line, paperWidthMillimeters, textLineHeight);
        if (requiredHeight <= 0)
        {
            return 0;
        }

        // The image is disposed once drawn; each call loads or generates it again.
        using var image = line.Kind == TicketPrintLineKind.Logo
            ? LoadLogo(line.Value)
            : CreateQrCode(line.Value);
        // A logo file that exists but cannot be decoded yields null and takes no space.
        if (image is null)
        {
            return 0;
        }

        // A logo may use 78% of the printable width; a QR code is fitted into a square as wide as
        // it is tall.
        var availableWidth = line.Kind == TicketPrintLineKind.Logo
            ? bounds.Width * 0.78f
            : requiredHeight;
        var availableHeight = requiredHeight;
        // The smaller ratio keeps the aspect ratio, e.g. a 185-pixel square QR image in a 118 box
        // scales to 118 x 118.
        var scale = Math.Min(availableWidth / image.Width, availableHeight / image.Height);
        var drawWidth = Math.Max(1f, image.Width * scale);
        var drawHeight = Math.Max(1f, image.Height * scale);
        // Centers the image horizontally, never starting left of the margin.
        var x = bounds.Left + Math.Max(0f, (bounds.Width - drawWidth) / 2f);
        // Saving and restoring the graphics state keeps the interpolation settings from affecting
        // later lines.
        var graphicsState = graphics.Save();
        if (line.Kind == TicketPrintLineKind.QrCode)
        {
            // Nearest-neighbour scaling without smoothing keeps QR module edges hard so scanners
            // can read them.
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        }
        else
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        }

        graphics.DrawImage(image, x, y, drawWidth, drawHeight);
        graphics.Restore(graphicsState);
        return requiredHeight;
    }

    /// <summary>
    /// Reads the whole file into memory so the image file is not held open. The image is copied
    /// into a new Bitmap because an image from FromStream depends on its stream, which is disposed
    /// here. Any read or decode failure returns null.
    /// </summary>
    public static Image? LoadLogo(string filePath)
    {
        var expanded = ExpandedPath(filePath);
        if (!File.Exists(expanded))
        {
            return null;
        }

        try
        {
            using var file = new MemoryStream(File.ReadAllBytes(expanded));
            using var source = Image.FromStream(file);
            return new Bitmap(source);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries QR version 3 first for a consistent size. If the payload does not fit and generation
    /// throws, it retries with version -1 so the library picks the size.
    /// </summary>
    public static Image CreateQrCode(string payload)
    {
        using var generator = new QRCodeGenerator();
        QRCodeData data;
        try
        {
            data = generator.CreateQrCode(
                payload,
                QRCodeGenerator.ECCLevel.M,
                forceUtf8: false,
                utf8BOM: false,
                eciMode: QRCodeGenerator.EciMode.Iso8859_1,
                requestedVersion: 3);
        }
        catch
        {
            data = generator.CreateQrCode(
                payload,
                QRCodeGenerator.ECCLevel.M,
                forceUtf8: false,
                utf8BOM: false,
                eciMode: QRCodeGenerator.EciMode.Iso8859_1,
                requestedVersion: -1);
        }

        using (data)
        {
            // Renders a PNG at 5 pixels per module with the quiet zone border, which scanners
            // need.
            var bytes = new PngByteQRCode(data).GetGraphic(
                pixelsPerModule: 5,
                drawQuietZones: true);
            using var stream = new MemoryStream(bytes);
            using var source = Image.FromStream(stream);
            // Copied into a new Bitmap before the stream is disposed, as in LoadLogo.
            return new Bitmap(source);
        }
    }

    /// <summary>
    /// Expands environment variables and makes the path absolute. A blank or malformed path returns
    /// an empty string, so File.Exists reports it missing instead of throwing.
    /// </summary>
    private static string ExpandedPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(value.Trim()));
        }
        catch
        {
            return string.Empty;
        }
    }
}

/// <summary>
/// Fixed-width text templates for POS ticket printers.
/// </summary>
internal static class PosTextTemplates
{
    /// <summary>
    /// Bill preview for a table: removed lines are skipped, only modifiers marked for the document
    /// are listed, and the total is printed large and right-aligned.
    /// </summary>
    public static string Consultation(
        Account account,
        DiningTable table,
        ErpPosSettings settings)
    {
        var ticket = new FixedWidthTicket(settings.Printing.TextColumns);
        ticket.Center("ZENVITOR").Center(settings.CompanyName).Blank()
            .Center("CONSULTA DE MESA").Rule()
            .LeftRight("Mesa: " + table.LocationName, $"Conta: #{account.Number:0000}")
            .LeftRight("Data", DateTime.Now.ToString("dd/MM/yyyy HH:mm"))
            .Text("Cliente: " + account.CustomerName).Rule().ItemHeader();
        foreach (var line in account.Lines.Where(line => !line.IsRemoved))
        {
            ticket.Item(
                line.Quantity,
                line.Description,
                line.Total,
                line.Modifiers.Where(modifier => modifier.ShowOnDocument).Select(modifier => modifier.Description));
        }

        ticket.Rule().Text("VALOR A PAGAR").LargeRight($"{account.Total:N2} Kz").Rule()
            .Center("NAO SERVE COMO FACTURA");
        return ticket.ToString();
    }

    /// <summary>
    /// Kitchen order ticket for the given lines, with the sending operator and the send time.
    /// </summary>
    public static string Command(
        Account account,
        DiningTable table,
        int slot,
        IReadOnlyList<OrderLine> lines,
        ErpPosSettings settings,
        string sendingOperator)
    {
        var ticket = new FixedWidthTicket(settings.Printing.TextColumns);
        ticket.Center("ZENVITOR").Center($"COMANDA {slot}").Rule()
            .LeftRight($"MESA {table.LocationName}", $"CONTA #{account.Number:0000}")
            .Text("Operador: " + sendingOperator.Trim());
        // "Aberto por" is added only when someone other than the sender opened the account,
        // compared trimmed and case-insensitively.
        if (!string.IsNullOrWhiteSpace(account.OpenedByOperatorName) &&
            !string.Equals(
                account.OpenedByOperatorName.Trim(),
                sendingOperator.Trim(),
                StringComparison.CurrentCultureIgnoreCase))
        {
            ticket.Text("Aberto por: " + account.OpenedByOperatorName.Trim());
        }
        ticket.LeftRight("Hora", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")).Rule();
        foreach (var line in lines)
        {
            // Reversals and negative quantities are both labelled for removal, so the kitchen sees
            // cancellations.
            var label = line.IsReversal || line.Quantity < 0
                ? "REMOVER - " + line.Description
                : line.Description;
            ticket.QuantityItem(line.Quantity, label);
            foreach (var modifier in line.Modifiers) ticket.Indented("+ " + modifier.Description);
            if (!string.IsNullOrWhiteSpace(line.Notes)) ticket.Indented("OBS: " + line.Notes);
            // Every ordered line, with its modifiers and notes, is closed by a dotted rule.
            ticket.DottedRule();
        }

        ticket.Center($"PEDIDO {DateTime.Now:HH:mm:ss}");
        return ticket.ToString();
    }

    public static string Sale(Account account, DiningTable table, ErpPosSettings settings) =>
        TextTicketLayout.RenderSale(account, table, settings, null);

    /// <summary>
    /// Reprint of an ERP document. The logo is added only when enabled, and removed lines stay
    /// visible with a [REMOVIDO] prefix.
    /// </summary>
    public static string ErpDocument(
        ErpDocumentDetails details,
        ErpPosSettings settings)
    {
        var header = details.Header;
        var ticket = new FixedWidthTicket(settings.Printing.TextColumns);
        if (settings.Printing.LogoEnabled)
        {
            ticket.Logo(settings.Printing.LogoFilePath);
        }

        ticket.Center("ZENVITOR").Center(settings.CompanyName).Blank()
            .Center(header.Type).Text(header.Number).Rule()
            .LeftRight("Data", header.Date.ToString("dd/MM/yyyy"))
            .Text("Cliente: " + header.Customer)
            .Text("Operador: " + header.Operator).Rule().ItemHeader();
        foreach (var line in details.Lines)
        {
            ticket.Item(
                line.Quantity,
                (line.Removed ? "[REMOVIDO] " : string.Empty) + line.Description,
                line.Total,
                Array.Empty<string>());
        }

        ticket.Rule().Money("TOTAL", header.Total);
        if (header.Cancelled)
        {
            ticket.Rule().Center("DOCUMENTO ANULADO");
        }

        // A header without a positive fiscal unit id falls back to the unit in the settings.
        var fiscalUnitId = header.FiscalUnitId > 0
            ? header.FiscalUnitId
            : settings.FiscalUnitId;
        var fiscalQrPayload = FiscalDocumentQrCode.BuildPayload(
            settings.CompanyTaxId,
            fiscalUnitId,
            header.Number);
        // The QR block is added only when BuildPayload produced a non-empty payload.
        if (fiscalQrPayload.Length > 0)
        {
            ticket.Rule().QrCode(fiscalQrPayload);
        }

        ticket.Center(ZenvitorLegalPrintText.Build(
            header.SaftSourceDocument,
            header.FiscalHash,
            settings.ErpVersion));
        return ticket.ToString();
    }

    /// <summary>
    /// Customer statement: each movement shows its date, document and running balance, and debit or
    /// credit amounts appear only when nonzero.
    /// </summary>
    public static string CurrentAccount(ErpCustomerStatement statement, ErpPosSettings settings)
    {
        var customer = statement.Customer;
        var ticket = new FixedWidthTicket(settings.Printing.TextColumns);
        ticket.Center("ZENVITOR").Center(settings.CompanyName).Blank()
            .Center("CONTA CORRENTE").Rule().Text(customer.DisplayName)
            .Text("NIF: " + customer.TaxId)
            .LeftRight("Emitido", statement.PrintedAt.ToString("dd/MM/yyyy HH:mm"))
            .Money("SALDO ACTUAL", customer.Balance).Rule();
        foreach (var line in statement.Lines)
        {
            ticket.LeftRight(
                    $"{line.Date:dd/MM/yyyy} {line.Document}".Trim(),
                    $"{line.RunningBalance:N2}")
                .Text(line.Description);
            if (line.Debit != 0) ticket.Money("  Debito", line.Debit);
            if (line.Credit != 0) ticket.Money("  Credito", line.Credit);
            ticket.DottedRule();
        }

        ticket.Money("SALDO", customer.Balance);
        return ticket.ToString();
    }

    /// <summary>
    /// Audit slip for an account change: the left account line is always printed, the right account
    /// line only when a second account number is present.
    /// </summary>
    public static string OperationLog(
        AccountOperationLog log,
        ErpPosSettings settings)
    {
        var ticket = new FixedWidthTicket(settings.Printing.TextColumns);
        ticket.Center("ZENVITOR POS")
            .Center("LOG DE ALTERACAO DE CONTA")
            .Rule()
            .Text(log.Operation.ToUpperInvariant())
            .LeftRight("Data", log.CreatedAt.ToString("dd/MM/yyyy HH:mm:ss"))
            .Text("Operador: " + log.OperatorName)
            .Text($"Conta E: #{log.LeftAccountNumber:0000}  Mesa: {log.LeftTableBefore} > {log.LeftTableAfter}");
        if (log.RightAccountNumber is not null)
        {
            ticket.Text($"Conta D: #{log.RightAccountNumber:0000}  Mesa: {log.RightTableBefore} > {log.RightTableAfter}");
        }

        ticket.Rule();
        foreach (var line in log.Lines)
        {
            ticket.Text(line.Direction)
                .LeftRight($"{line.Quantity:0.###} x {line.Code}", $"{line.Total:N2}")
                .Text(line.Description)
                .DottedRule();
        }

        // The log id closes the slip so the printout can be matched to its stored record.
        ticket.Text($"ID: {log.Id:N}");
        return ticket.ToString();
    }
}
