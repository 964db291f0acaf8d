/*
 * Shows the pages of a ViewPagesViewModel, keeps its zoom percentage in step with the chosen scale
 * item and the size of the scroll area, and saves the document as PDF. The zoom is recalculated
 * when the data context arrives, when the view model's scale selection changes and when the
 * scroller is resized. The save runs on a worker thread while a progress dialog stays open over
 * the viewer. Closing the window disposes the view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace PrintNdPdf417App
{
    /// <summary>
    /// The page viewer. Zoom follows the selected scale item; a fit item is worked out again
    /// whenever the visible area changes size.
    /// </summary>
    public partial class ViewPagesWindow : Window
    {
        private readonly ScrollViewer _pageScroller;

        public ViewPagesWindow()
        {
            AvaloniaXamlLoader.Load(this);
            // The "!" assumes the XAML defines a control named "PageScroller".
            _pageScroller = this.FindControl<ScrollViewer>("PageScroller")!;
            // Reapplying on resize keeps the fit items matched to the visible area.
            _pageScroller.SizeChanged += (_, _) => ApplyScale();
        }

        private ViewPagesViewModel? ViewModel => DataContext as ViewPagesViewModel;

        protected override void OnDataContextChanged(EventArgs e)
        {
            if (ViewModel is not null)
            {
                // The view model's scale selection is only watched from this point, so the zoom is
                // also applied once at once.
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
                ApplyScale();
            }

            base.OnDataContextChanged(e);
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewPagesViewModel.ScaleListSelectedItem))
            {
                ApplyScale();
            }
        }

        private void ApplyScale()
        {
            var viewModel = ViewModel;

            switch (viewModel?.ScaleListSelectedItem)
            {
                // A numeric item of 0 matches neither case, and neither does a null selection, so
                // the current zoom stays.
                case NumericScale numeric when numeric.Value > 0:
                    viewModel.ShowPageScale = numeric.Value;
                    break;
                case FittingScale fitting when viewModel.OriginalPageWidth > 0 && viewModel.OriginalPageHeight > 0:
                    var size = _pageScroller.Bounds.Size;
                    // Percent of the original size that fills the viewport. For example, an
                    // 827-pixel-wide viewport over a page 1654 wide gives 50.
                    var byWidth = size.Width / viewModel.OriginalPageWidth * 100;
                    var byHeight = size.Height / viewModel.OriginalPageHeight * 100;
                    var scale = fitting.Value switch
                    {
                        Fitting.FitWidth => byWidth,
                        Fitting.FitHeight => byHeight,
                        _ => Math.Min(byWidth, byHeight),
                    };
                    // Before layout the bounds can be 0, which gives a scale of 0. Math.Max keeps
                    // at least 1%, and Floor keeps the page from overflowing the fit by a
                    // fraction.
                    viewModel.ShowPageScale = (uint)Math.Max(1, Math.Floor(scale));
                    break;
            }
        }

        /// <summary>
        /// Asks for the PDF file, then saves off the UI thread while a progress window can cancel.
        /// </summary>
        private async void OnSavePdfClick(object? sender, RoutedEventArgs e)
        {
            var viewModel = ViewModel;

            if (viewModel is null)
            {
                return;
            }

            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Сохранить PDF",
                SuggestedFileName = Path.GetFileNameWithoutExtension(viewModel.DocumentFilePath) + ".pdf",
                DefaultExtension = "pdf",
                FileTypeChoices = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }],
            });
            // Null when the picker is cancelled or when the chosen file has no local path. Either
            // way nothing is saved.
            var filePath = file?.TryGetLocalPath();

            if (filePath is null)
            {
                return;
            }

            var progress = new ProgressViewModel
            {
                TitleText = $"Сохранение {Path.GetFileName(filePath)}",
                DisplayText = "Сохранение PDF",
            };
            var progressWindow = new ProgressWindow { DataContext = progress };
            // The dialog's task is not awaited, so the save can start while the dialog blocks
            // input to the viewer.
            _ = progressWindow.ShowDialog(this);

            try
            {
                // Runs off the UI thread so the progress window keeps updating and its cancel
                // button still responds.
                await Task.Run(() => viewModel.SavePdf(filePath, progress));
                // A programmatic Close, which ProgressWindow lets through.
                progressWindow.Close();
            }
            catch (OperationCanceledException)
            {
                // Cancelling from the progress window ends SavePdf this way, and the window just
                // closes.
                progressWindow.Close();
            }
            catch (Exception ex)
            {
                // The error stays on the progress window until its button closes it.
                progress.Report(ex);
                // Posting defers the close until the current Closing or click handler has
                // returned.
                progress.CancelOperation = () => Dispatcher.UIThread.Post(progressWindow.Close);
            }
        }

        /// <summary>
        /// Disposing the view model removes the working files through the processor.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            ViewModel?.Dispose();
        }
    }
}
