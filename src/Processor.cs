using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ZXing;
using ZXing.PDF417;
using ZXing.PDF417.Internal;

namespace PrintNdPdf417
{
    /// <summary>
    /// The prepared data file: where it came from, the title to show and how many pages carry it.
    /// </summary>
    public class Document
    {
        public String FilePath { get; internal set; } = String.Empty;

        public String Title { get; internal set; } = String.Empty;

        public UInt32 Pages { get; internal set; }
    }

    /// <summary>
    /// Splits an XML data file into parts that fit one PDF417 symbol each and draws every part as
    /// a white A4 page image in the working directory, which it removes on Cleanup.
    /// </summary>
    public class Processor : IDisposable
    {
        // Byte compaction packs 6 bytes into 5 codewords, so 1000 bytes stay well within the 925
        // data codewords that one symbol holds.
        public const Int32 BytesPerPage = 1000;

        // A4 at 200 dpi, with a 2 cm margin around the symbol.
        public const Int32 PageWidth = 1654;
        public const Int32 PageHeight = 2339;
        private const Int32 PageMargin = 157;

        // Up to 20 columns keep a full symbol narrow enough to be drawn at 3 pixels a module.
        private const Int32 MaxColumns = 20;

        // Bytes become characters one to one and back, which byte compaction keeps.
        private static readonly Encoding SymbolEncoding = Encoding.Latin1;

        private static readonly Dictionary<EncodeHintType, Object> SymbolHints = new Dictionary<EncodeHintType, Object>
        {
            [EncodeHintType.PDF417_COMPACTION] = Compaction.BYTE,
            [EncodeHintType.CHARACTER_SET] = "ISO-8859-1",
            [EncodeHintType.DISABLE_ECI] = true,
            [EncodeHintType.MARGIN] = 0,
            [EncodeHintType.PDF417_DIMENSIONS] = new Dimensions(1, MaxColumns, 3, 90),
        };

        private readonly String _workingDirectory;
        private readonly List<Byte[]> _parts = new List<Byte[]>();

        /// <summary>
        /// The page images are always drawn by the processor itself, so
        /// useDirectPdfPageGeneration selects no other mode.
        /// </summary>
        public Processor(String workingDirectory, Boolean useDirectPdfPageGeneration)
        {
            _workingDirectory = workingDirectory;
        }

        public IProgress<String>? Progress { get; set; }

        public Document Document { get; } = new Document();

        /// <summary>
        /// Checks that the file is well-formed XML, then splits its bytes in order, one part a page.
        /// </summary>
        public void Prepare(String dataFilePath, String title)
        {
            Progress?.Report($"Чтение {Path.GetFileName(dataFilePath)}");

            var data = File.ReadAllBytes(dataFilePath);
            new XmlDocument().Load(new MemoryStream(data));

            _parts.Clear();
            _parts.AddRange(data.Chunk(BytesPerPage));

            Document.FilePath = dataFilePath;
            Document.Title = title;
            Document.Pages = (UInt32)_parts.Count;
        }

        public void GenerateImages()
        {
            for (UInt32 i = 1; i <= Document.Pages; i++)
            {
                Progress?.Report($"Страница {i} из {Document.Pages}");
                SaveImage(i);
            }
        }

        /// <summary>
        /// Zero-padded numbers make the shell's sorted "*.png" follow the page order.
        /// </summary>
        public String ImagePath(UInt32 pageNumber) =>
            Path.Combine(_workingDirectory, $"page{pageNumber:D5}.png");

        public String SaveImage(UInt32 pageNumber)
        {
            var contents = SymbolEncoding.GetString(_parts[(Int32)pageNumber - 1]);
            var matrix = new PDF417Writer().encode(
                contents, BarcodeFormat.PDF_417, PageWidth - 2 * PageMargin, PageHeight / 2, SymbolHints);

            using var image = new Image<L8>(PageWidth, PageHeight, new L8(255));
            var left = (PageWidth - matrix.Width) / 2;

            for (var y = 0; y < matrix.Height; y++)
            {
                for (var x = 0; x < matrix.Width; x++)
                {
                    if (matrix[x, y])
                    {
                        image[left + x, PageMargin + y] = new L8(0);
                    }
                }
            }

            var path = ImagePath(pageNumber);
            image.SaveAsPng(path);
            return path;
        }

        /// <summary>
        /// Removes the working directory. It runs on every exit path, even while a worker still
        /// writes there, so a failure to remove leaves the files and is not an error.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                if (Directory.Exists(_workingDirectory))
                {
                    Directory.Delete(_workingDirectory, true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public void Dispose() => Cleanup();
    }
}
