// Stand-in for the TWAIN data source manager and the scanners behind it. The devices are the
// subfolders of the folder in the environment variable TWAIN_SOURCES_DIR, in name order; the
// first is the default. A device's image files, in name order, are the sheets in its feeder
// (files ending in "_back" are back sides, fed only in duplex mode). An optional device.json gives
// "manufacturer", "product_family", "dpi" (of the images, default 300) and "has_ui".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Twain
{
    public class TwainException : Exception
    {
        public TwainException(string message) : base(message)
        {
        }
    }

    public class SourceManager
    {
        public const string SourcesVariable = "TWAIN_SOURCES_DIR";

        public List<DataSource> Sources { get; } = new List<DataSource>();

        public SourceManager()
        {
            var root = Environment.GetEnvironmentVariable(SourcesVariable);
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                throw new TwainException("The source manager found no sources folder");
            }

            foreach (var folder in Directory.GetDirectories(root).OrderBy(f => f, StringComparer.Ordinal))
            {
                Sources.Add(new DataSource(folder, Sources.Count + 1));
            }
        }

        public DataSource DefaultSource => Sources.FirstOrDefault();
    }

    public class DataSource
    {
        static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };
        readonly string folder;
        readonly int dpi = 300;

        public int Id { get; }
        public string Name { get; }
        public string Manufacturer { get; }
        public string ProductFamily { get; }
        public bool HasUi { get; }

        public int Resolution { get; set; } = 300;
        public bool Duplex { get; set; }
        public bool ShowUi { get; set; }

        internal DataSource(string folder, int id)
        {
            this.folder = folder;
            Id = id;
            Name = Path.GetFileName(folder);
            var info = Path.Combine(folder, "device.json");
            if (File.Exists(info))
            {
                var json = JObject.Parse(File.ReadAllText(info));
                Manufacturer = (string)json["manufacturer"];
                ProductFamily = (string)json["product_family"];
                dpi = (int?)json["dpi"] ?? dpi;
                HasUi = (bool?)json["has_ui"] ?? false;
            }
        }

        /// <summary>
        /// Feeds every sheet and returns one image per captured page, scaled from the images'
        /// resolution to the one asked for. An empty feeder gives an empty list.
        /// </summary>
        public List<Image> Acquire()
        {
            if (Resolution <= 0)
            {
                throw new TwainException("Unsupported resolution " + Resolution);
            }

            var pages = new List<Image>();
            var files = Directory.GetFiles(folder)
                .Where(f => imageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Where(f => Duplex || !Path.GetFileNameWithoutExtension(f).EndsWith("_back"))
                .OrderBy(f => f, StringComparer.Ordinal);
            foreach (var file in files)
            {
                var image = Image.Load(file);
                if (Resolution != dpi)
                {
                    image.Mutate(x => x.Resize(Math.Max(1, image.Width * Resolution / dpi), Math.Max(1, image.Height * Resolution / dpi)));
                }

                image.Metadata.HorizontalResolution = Resolution;
                image.Metadata.VerticalResolution = Resolution;
                pages.Add(image);
            }

            return pages;
        }
    }
}
