/*
 * Uses the CUPS raw test queue to check three things. The printer list includes the queue,
 * printing delivers the exact page image bytes in page order, and an unknown printer name raises
 * an ExternalException.
 */
using Avalonia.Headless.XUnit;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace PrintNdPdf417App.Tests
{
    /// <summary>
    /// Runs against the CUPS test queue that tests/run.sh adds: a raw queue writing to a file.
    /// </summary>
    public class PrintTests
    {
        private const String Queue = "PrintNdPdf417Test";
        private const String QueueFile = "/var/tmp/PrintNdPdf417Test.prn";

        [Fact]
        public void PrinterListHoldsTheTestQueue()
        {
            Assert.Contains(new PrintersViewModel().PrintersList, printer => printer.Name == Queue);
        }

        [AvaloniaFact]
        public void PrintSendsEveryPageImageInPageOrder()
        {
            var processor = TestData.PrepareProcessor(TestData.WriteXmlFile(2));
            using var viewModel = new ViewPagesViewModel(processor, "Печать");
            // The raw queue passes bytes unchanged, so its file should equal every page PNG
            // concatenated from page 1 upward.
            var expected = Enumerable.Range(1, (Int32)processor.Document.Pages)
                .SelectMany(i => File.ReadAllBytes(processor.ImagePath((UInt32)i)))
                .ToArray();
            // Truncated so output from an earlier run cannot satisfy the check.
            File.WriteAllBytes(QueueFile, []);

            // Two or more pages are needed for page order to be tested at all.
            Assert.True(processor.Document.Pages >= 2);
            viewModel.Print(Queue, new ProgressViewModel());

            // Printing completes in the spooler after Print returns, so this polls up to 300 × 100
            // ms = 30 s for the file to reach the expected length.
            for (var i = 0; i < 300 && new FileInfo(QueueFile).Length < expected.Length; i++)
            {
                Thread.Sleep(100);
            }

            Assert.Equal(expected, File.ReadAllBytes(QueueFile));
        }

        [AvaloniaFact]
        public void UnknownPrinterFailsWithLpMessage()
        {
            using var viewModel = new ViewPagesViewModel(TestData.PrepareProcessor(TestData.WriteXmlFile(1)), "Печать");

            var ex = Assert.Throws<ExternalException>(() => viewModel.Print("NoSuchPrinter", new ProgressViewModel()));

            // The message must contain "lp:".
            Assert.Contains("lp:", ex.Message);
        }
    }
}
