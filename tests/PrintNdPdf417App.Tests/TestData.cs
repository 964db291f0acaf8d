using Avalonia;
using Avalonia.Headless;
using PrintNdPdf417;
using System;
using System.IO;
using System.Text;

[assembly: AvaloniaTestApplication(typeof(PrintNdPdf417App.Tests.TestData))]

namespace PrintNdPdf417App.Tests
{
    /// <summary>
    /// Headless Avalonia with Skia for the view model's bitmaps, and prepared data files.
    /// </summary>
    public static class TestData
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<Application>()
                .UseSkia()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

        /// <summary>
        /// An XML data file of about the given size, with Cyrillic text so that its bytes are not
        /// all ASCII.
        /// </summary>
        public static String WriteXmlFile(Int32 kilobytes)
        {
            var random = new Random(kilobytes);
            var text = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Файл>\n");

            while (text.Length < kilobytes * 700)
            {
                text.Append($"  <Сведения Код=\"{random.Next()}\">Сумма {random.NextDouble()}</Сведения>\n");
            }

            var path = Path.Combine(Path.GetTempPath(), $"printndpdf417-{Guid.NewGuid():N}.xml");
            File.WriteAllText(path, text.Append("</Файл>\n").ToString());
            return path;
        }

        /// <summary>
        /// A processor as App makes it: a fresh working directory, then Prepare and GenerateImages.
        /// </summary>
        public static Processor PrepareProcessor(String dataFilePath)
        {
            var workingDirectory = Path.Combine(Path.GetTempPath(), $"printndpdf417-{Guid.NewGuid():N}");
            Directory.CreateDirectory(workingDirectory);
            var processor = new Processor(workingDirectory, useDirectPdfPageGeneration: true);
            processor.Prepare(dataFilePath, $"Просмотр {Path.GetFileName(dataFilePath)}");
            processor.GenerateImages();
            return processor;
        }
    }
}
