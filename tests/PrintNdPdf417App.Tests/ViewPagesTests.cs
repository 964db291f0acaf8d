/*
 * Tests the page viewer's view model on a processor prepared from a 3-KB data file. It covers
 * moving between pages and clamping at both ends, releasing every ImageSharp buffer on disposal,
 * and shown size following the scale. It also checks that SavePdf writes one A4 page per page, and
 * that cancelling a save leaves no file. All tests run in one collection without parallel runs.
 */
using Avalonia.Headless.XUnit;
using PdfSharp.Pdf.IO;
using SixLabors.ImageSharp.Diagnostics;
using System;
using System.IO;
using Xunit;

namespace PrintNdPdf417App.Tests
{
    /// <summary>
    /// Runs alone, since MemoryDiagnostics counts the undisposed ImageSharp buffers of the whole
    /// process.
    /// </summary>
    [CollectionDefinition(nameof(ViewPagesTests), DisableParallelization = true)]
    public class ViewPagesTestsCollection
    {
    }

    /// <summary>
    /// Joins the non-parallel collection by name, matching the CollectionDefinition above.
    /// </summary>
    [Collection(nameof(ViewPagesTests))]
    public class ViewPagesTests
    {
        /// <summary>
        /// Each call prepares a fresh processor with its own working directory and images.
        /// </summary>
        private static ViewPagesViewModel OpenViewer() =>
            new ViewPagesViewModel(TestData.PrepareProcessor(TestData.WriteXmlFile(3)), "Просмотр");

        /// <summary>
        /// Encodes the current page image so two pages can be compared by content.
        /// </summary>
        private static Byte[] EncodedPageImage(ViewPagesViewModel viewModel)
        {
            using var stream = new MemoryStream();
            viewModel.CurrentPageImage!.Save(stream);
            return stream.ToArray();
        }

        [AvaloniaFact]
        public void MovingBetweenPagesStopsAtTheFirstAndTheLast()
        {
            using var viewModel = OpenViewer();
            var lastPageNumber = viewModel.LastPageNumber;
            var firstPage = EncodedPageImage(viewModel);

            // At least three pages are needed so that page 2 is neither the first nor the last.
            Assert.True(lastPageNumber >= 3);
            Assert.Equal(1u, viewModel.CurrentPageNumber);

            viewModel.MoveToNextPage();
            Assert.Equal(2u, viewModel.CurrentPageNumber);
            Assert.NotEqual(firstPage, EncodedPageImage(viewModel));

            // Asking for more moves than there are pages shows that the number stops at the last
            // page instead of passing it.
            for (var i = 0; i < lastPageNumber; i++)
            {
                viewModel.MoveToNextPage();
            }

            Assert.Equal(lastPageNumber, viewModel.CurrentPageNumber);

            for (var i = 0; i < lastPageNumber; i++)
            {
                viewModel.MoveToPreviousPage();
            }

            Assert.Equal(1u, viewModel.CurrentPageNumber);
            // Returning to page 1 shows the same image as before, so the first page is drawn again
            // the same way.
            Assert.Equal(firstPage, EncodedPageImage(viewModel));
        }

        [AvaloniaFact]
        public void ShowingPagesLeavesNoImageUndisposed()
        {
            // Counted before opening the viewer, so only buffers left by this viewer change the
            // total.
            var undisposed = MemoryDiagnostics.TotalUndisposedAllocationCount;

            using (var viewModel = OpenViewer())
            {
                // Moving on creates a second page image, which must also be released.
                viewModel.MoveToNextPage();
            }

            Assert.Equal(undisposed, MemoryDiagnostics.TotalUndisposedAllocationCount);
        }

        [AvaloniaFact]
        public void ShownSizeFollowsTheScale()
        {
            using var viewModel = OpenViewer();

            // At the starting scale the shown width is half the original.
            Assert.Equal((Int32)(viewModel.OriginalPageWidth / 2), viewModel.ShowPageWidth);

            // 200 percent doubles both dimensions.
            viewModel.ShowPageScale = 200;

            Assert.Equal((Int32)(viewModel.OriginalPageWidth * 2), viewModel.ShowPageWidth);
            Assert.Equal((Int32)(viewModel.OriginalPageHeight * 2), viewModel.ShowPageHeight);
        }

        [AvaloniaFact]
        public void SavePdfWritesOneA4PagePerPage()
        {
            using var viewModel = OpenViewer();
            var filePath = Path.Combine(Path.GetTempPath(), $"printndpdf417-{Guid.NewGuid():N}.pdf");

            viewModel.SavePdf(filePath, new ProgressViewModel());

            using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
            File.Delete(filePath);
            Assert.Equal((Int32)viewModel.LastPageNumber, document.PageCount);
            // 595 × 842 points is A4 (210 × 297 mm at 72 points an inch), compared after rounding
            // to whole points.
            Assert.Equal(595, document.Pages[0].Width.Point, 0);
            Assert.Equal(842, document.Pages[0].Height.Point, 0);
        }

        [AvaloniaFact]
        public void CancellingSavePdfLeavesNoFile()
        {
            using var viewModel = OpenViewer();
            var filePath = Path.Combine(Path.GetTempPath(), $"printndpdf417-{Guid.NewGuid():N}.pdf");
            // A file already exists, so the check shows that cancelling removes a file the save
            // replaced, not just one it created.
            File.WriteAllText(filePath, "старый файл");
            var progress = new ProgressViewModel();
            progress.PropertyChanged += (_, e) =>
            {
                // The trailing space keeps "Страница 20" and similar from matching, so
                // cancellation happens after the first page is done.
                if (progress.DisplayText.StartsWith("Страница 2 "))
                {
                    // Runs the cancel action that SavePdf has set on the progress object, as the
                    // dialog's button would.
                    progress.CancelOperation!();
                }
            };

            // Cancellation surfaces synchronously from SavePdf as OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => viewModel.SavePdf(filePath, progress));
            Assert.False(File.Exists(filePath));
        }
    }
}
