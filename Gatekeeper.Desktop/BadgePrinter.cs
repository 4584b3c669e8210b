/*
 * Prints badge PDFs and test pages on a Windows printer that is checked by name against the
 * installed list. PrintPdfAsync renders every PDF page to an encoded image with the WinRT renderer
 * in RenderPagesAsync. It then hands the images to Print on a worker thread, where a PrintDocument
 * draws one image per sheet. PrintTestPageAsync skips the PDF path and draws text directly. Both
 * paths use StandardPrintController, which prints without showing a progress dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace Gatekeeper.Desktop;

/// <summary>
/// Sends a badge PDF to a Windows printer: each page is rendered with the WinRT PDF renderer and
/// handed to the .NET print API.
/// </summary>
public static class BadgePrinter
{
    /// <summary>
    /// Render resolution. PDF page sizes arrive in 96-per-inch units, so they are scaled by Dpi/96.
    /// </summary>
    private const double Dpi = 300;

    public static IReadOnlyList<string> InstalledPrinters()
    {
        // Any failure while listing printers gives an empty list, so IsInstalled returns false
        // instead of throwing.
        try { return PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Names are matched case-insensitively, independent of the culture-aware ordering used for
    /// display.
    /// </summary>
    public static bool IsInstalled(string printerName) =>
        InstalledPrinters().Contains(printerName, StringComparer.OrdinalIgnoreCase);

    /// <param name="outputFile">When set, the job is printed to this file instead of the spooler.</param>
    public static async Task PrintPdfAsync(byte[] pdf, string printerName, string jobName, string? outputFile = null)
    {
        // Checked before rendering so an unknown printer fails without any PDF work.
        if (!IsInstalled(printerName))
            throw new InvalidOperationException(
                $"The printer “{printerName}” isn't installed on this computer. Install it in Windows (Settings → Printers & scanners) or choose another printer.");

        var pages = await RenderPagesAsync(pdf);
        // An empty list is rejected here because Print reads images[0] when the first page is
        // queried.
        if (pages.Count == 0) throw new InvalidOperationException("The badge PDF has no pages.");

        // The PrintDocument API is synchronous and slow — keep it off the UI thread.
        await Task.Run(() => Print(pages, printerName, jobName, outputFile));
    }

    /// <summary>
    /// Sends a throwaway test sheet to <paramref name="printerName"/>.
    /// </summary>
    public static Task PrintTestPageAsync(string printerName, string label)
    {
        if (!IsInstalled(printerName))
            throw new InvalidOperationException(
                $"The printer “{printerName}” isn't installed on this computer.");

        return Task.Run(() =>
        {
            // The whole test job is built and printed on the worker thread, and each value it
            // shows is captured from the arguments.
            using var doc = new PrintDocument { DocumentName = "Gatekeeper test page", PrintController = new StandardPrintController() };
            doc.PrinterSettings.PrinterName = printerName;
            doc.PrintPage += (_, e) =>
            {
                var g = e.Graphics!;
                var m = e.MarginBounds;
                using var title = new System.Drawing.Font("Segoe UI", 20, System.Drawing.FontStyle.Bold);
                using var body = new System.Drawing.Font("Segoe UI", 11);
                g.DrawString("Gatekeeper test page", title, System.Drawing.Brushes.Black, m.Left, m.Top);
                // The body text starts 50 units below the title's top edge, beneath the 20pt
                // heading.
                g.DrawString($"{label}\nWindows printer: {printerName}\nPrinted {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\nIf you can read this, badges will print here.", body, System.Drawing.Brushes.Black, m.Left, m.Top + 50);
                e.HasMorePages = false;
            };
            doc.Print();
        });
    }

    /// <summary>Each PDF page, rendered to an image at <see cref="Dpi"/>.</summary>
    private static async Task<List<byte[]>> RenderPagesAsync(byte[] pdf)
    {
        using var input = new InMemoryRandomAccessStream();
        await input.WriteAsync(pdf.AsBuffer());
        input.Seek(0);
        var document = await PdfDocument.LoadFromStreamAsync(input);

        var pages = new List<byte[]>();
        // Pages are rendered one after another, so the list keeps PDF page order, and Print relies
        // on that order.
        for (uint i = 0; i < document.PageCount; i++)
        {
            using var page = document.GetPage(i);
            // Example: a page 288 units wide (3 inches) gives 288 / 96 × 300 = 900 pixels.
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Round(page.Size.Width / 96.0 * Dpi),
                DestinationHeight = (uint)Math.Round(page.Size.Height / 96.0 * Dpi),
            };
            using var output = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(output, options);
            // The buffer is sized to the finished encoded image, and the stream is rewound so the
            // read starts at its first byte.
            var bytes = new byte[output.Size];
            output.Seek(0);
            await output.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
            pages.Add(bytes);
        }
        return pages;
    }

    private static void Print(List<byte[]> pages, string printerName, string jobName, string? outputFile)
    {
        // All pages are decoded up front, and the finally block disposes them even if printing
        // throws.
        var images = pages.Select(p => Image.FromStream(new MemoryStream(p))).ToList();
        try
        {
            using var doc = new PrintDocument { DocumentName = jobName, PrintController = new StandardPrintController() };
            doc.PrinterSettings.PrinterName = printerName;
            if (outputFile is not null) { doc.PrinterSettings.PrintToFile = true; doc.PrinterSettings.PrintFileName = outputFile; }
            // Shared by both handlers. QueryPageSettings fires before each PrintPage and reads the
            // page about to print, and PrintPage advances index after drawing.
            var index = 0;

            // Each sheet's orientation follows its image: wider than tall means landscape.
            doc.QueryPageSettings += (_, e) =>
                e.PageSettings.Landscape = images[index].Width > images[index].Height;

            doc.PrintPage += (_, e) =>
            {
                var image = images[index];
                // PageBounds rather than MarginBounds, so the badge can use the whole sheet.
                var bounds = e.PageBounds;
                // Taking the smaller ratio keeps the aspect ratio. Example: a 2000×1000 image on
                // 1000×800 bounds gives ratio 0.5, so it is drawn 1000×500 and offset 150 from the
                // top.
                var ratio = Math.Min(bounds.Width / (double)image.Width, bounds.Height / (double)image.Height);
                var w = (int)(image.Width * ratio);
                var h = (int)(image.Height * ratio);
                e.Graphics!.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(image, bounds.Left + (bounds.Width - w) / 2, bounds.Top + (bounds.Height - h) / 2, w, h);
                index++;
                // The job ends after the last rendered page.
                e.HasMorePages = index < images.Count;
            };
            doc.Print();
        }
        finally
        {
            foreach (var image in images) image.Dispose();
        }
    }
}
