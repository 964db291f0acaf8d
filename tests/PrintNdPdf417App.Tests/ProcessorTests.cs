/*
 * Checks that the page symbols carry the data file exactly. Each page PNG is decoded with ZXing's
 * PDF417 reader, its text is turned back to bytes, and the joined bytes must equal the original
 * file. A second test checks that a non-XML file is rejected by Prepare.
 */
using PrintNdPdf417;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;
using ZXing;
using ZXing.Common;
using ZXing.PDF417;

namespace PrintNdPdf417App.Tests
{
    public class ProcessorTests
    {
        [Fact]
        public void PageSymbolsReadBackInOrderGiveTheDataFile()
        {
            // About 3500 characters with Cyrillic, which takes two bytes in UTF-8, so the file
            // exceeds 3500 bytes and spans at least four 1000-byte pages.
            var dataFilePath = TestData.WriteXmlFile(5);
            using var processor = TestData.PrepareProcessor(dataFilePath);

            Assert.True(processor.Document.Pages > 1);
            var joined = new List<Byte>();

            for (UInt32 i = 1; i <= processor.Document.Pages; i++)
            {
                using var image = Image.Load<L8>(processor.ImagePath(i));
                Assert.Equal((Processor.PageWidth, Processor.PageHeight), (image.Width, image.Height));
                var pixels = new Byte[image.Width * image.Height];
                image.CopyPixelDataTo(pixels);
                // Gray8 reads one byte per pixel, matching the L8 layout copied above.
                var source = new RGBLuminanceSource(pixels, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.Gray8);
                var result = new PDF417Reader().decode(new BinaryBitmap(new HybridBinarizer(source)));
                // Latin1 maps each character back to one byte, undoing the processor's own
                // byte-to-character step.
                joined.AddRange(Encoding.Latin1.GetBytes(result.Text));
            }

            Assert.Equal(File.ReadAllBytes(dataFilePath), joined.ToArray());
        }

        [Fact]
        public void PrepareFailsOnAFileThatIsNotXml()
        {
            var dataFilePath = Path.GetTempFileName();
            File.WriteAllText(dataFilePath, "не XML");
            // The working directory is never created, since Prepare throws before any image is
            // written.
            var processor = new Processor(Path.Combine(Path.GetTempPath(), "unused"), useDirectPdfPageGeneration: true);

            Assert.Throws<XmlException>(() => processor.Prepare(dataFilePath, "Просмотр"));
        }
    }
}
