/*
 * Scans pages through a TWAIN source into JPEG images. Scan picks the named source or the default
 * one and applies the request's resolution, duplex and UI settings. Each acquired image is turned
 * grey if asked, saved as JPEG into its own MemoryStream and rewound to the start. BuildPdf
 * combines such a list into one PDF stream with one page per image, and DisposeAll releases a list
 * of them. The streams that Scan returns are not disposed here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using Twain;

namespace SybeZo.DeskLink
{
    /// <summary>
    /// Scans every page in a device's feeder into JPEG images, and combines pages into one PDF.
    /// </summary>
    class DocumentScanner
    {
        public List<MemoryStream> Scan(ScanDocumentRequestData request)
        {
            DataSource source;
            try
            {
                var manager = new SourceManager();
                // A null DeviceName means the default source; a name with no exact match gives
                // null and is reported below as not found.
                source = request.DeviceName == null
                    ? manager.DefaultSource
                    : manager.Sources.FirstOrDefault(s => s.Name == request.DeviceName);
            }
            catch (Exception e)
            {
                // Driver failures while finding the source are wrapped, so callers get a
                // ScanException.
                throw new ScanException("The scanner driver failed", e);
            }

            if (source == null)
            {
                throw new ScanDeviceNotFoundException("Scan device not found: " + (request.DeviceName ?? "default"));
            }

            var pages = new List<MemoryStream>();
            try
            {
                source.Resolution = request.Resolution;
                source.Duplex = request.Duplex;
                source.ShowUi = request.ShowUi;
                foreach (var image in source.Acquire())
                {
                    // Each image is disposed once its JPEG is in the stream.
                    using (image)
                    {
                        if (request.Grayscale)
                        {
                            image.Mutate(x => x.Grayscale());
                        }

                        var page = new MemoryStream();
                        image.SaveAsJpeg(page, new JpegEncoder { Quality = request.Quality });
                        // Rewound so the next reader starts at the first byte.
                        page.Position = 0;
                        pages.Add(page);
                    }
                }
            }
            catch (Exception e)
            {
                // Pages captured before the failure are disposed before the exception is wrapped.
                DisposeAll(pages);
                throw new ScanException("The scan failed", e);
            }

            // An acquisition that yields no images ends as ScanCanceledException, not as an empty
            // list.
            if (pages.Count == 0)
            {
                throw new ScanCanceledException("No page was captured");
            }

            return pages;
        }

        /// <summary>
        /// One PDF page per JPEG image, sized to the image at its resolution.
        /// </summary>
        public static MemoryStream BuildPdf(List<MemoryStream> pages)
        {
            var document = new PdfDocument();
            foreach (var page in pages)
            {
                // Rewinding lets a stream that was read before be read again.
                page.Position = 0;
                using (var image = XImage.FromStream(page))
                {
                    var pdfPage = document.AddPage();
                    pdfPage.Width = XUnit.FromPoint(image.PointWidth);
                    pdfPage.Height = XUnit.FromPoint(image.PointHeight);
                    using (var graphics = XGraphics.FromPdfPage(pdfPage))
                    {
                        graphics.DrawImage(image, 0, 0, image.PointWidth, image.PointHeight);
                    }
                }
            }

            var pdf = new MemoryStream();
            // false keeps the stream open after saving, so it can be rewound and returned.
            document.Save(pdf, false);
            pdf.Position = 0;
            return pdf;
        }

        public static void DisposeAll(List<MemoryStream> pages)
        {
            foreach (var page in pages)
            {
                page.Dispose();
            }
        }
    }
}
