/*
 * Turns the data file named by the first command-line argument into pages, then either shows them
 * in a viewer window or prints them on a chosen printer. The process ends with exit code 0 on
 * success, 1 on user cancellation and 2 on error. Framework start-up opens a progress window and
 * hands the rest to a thread-pool task, which reads the switches, sets the console encoding and
 * prepares a Processor in a fresh temporary directory. Page images are generated on the thread
 * pool, and each next step is posted back to the UI thread. One progress view model is shared by
 * every stage for status, errors and cancellation.
 */
using System.Diagnostics.CodeAnalysis;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using PrintNdPdf417;
using ReactiveUI;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PrintNdPdf417App
{
    public class App : Application
    {
        /// <summary>
        /// Set by /hide-errors: an error then ends the process at once instead of waiting in the
        /// progress window.
        /// </summary>
        private Boolean _hideErrors = false;
        /// <summary>
        /// Chosen by /view or /print, the last one read winning; null means the viewer is opened.
        /// </summary>
        private Action _action = null;
        /// <summary>
        /// Set by /output-encoding:; when left null it falls back to the current console output
        /// encoding.
        /// </summary>
        private Encoding _encoding = null;

        private IClassicDesktopStyleApplicationLifetime _desktop = null;

        private Processor _processor = null;
        private ProgressViewModel _progress = null;
        private ProgressWindow _progressWindow = null;

        private String _inputXmlFileName = null;

        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            // Makes code-page encodings available to Encoding.GetEncoding, so /output-encoding:
            // can name them as well as the built-in ones.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            _desktop = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

            // Without a classic desktop lifetime no window opens and no work is started.
            if (_desktop is not null)
            {
                OpenProgressWindow();
                // Preparation runs off the UI thread so the progress window stays responsive while
                // the file is read.
                Task.Run(PreparePageImagesGeneration);
            }

            base.OnFrameworkInitializationCompleted();
        }

        #region Errors

        /// <summary>
        /// Writes the message and then the full exception text to standard error, flushed so the
        /// text is out before the process is ended.
        /// </summary>
        private void OutputError(Exception ex)
        {
            var stderr = Console.Error;
            stderr.Write(stderr.NewLine + ex.Message + stderr.NewLine + ex.ToString() + stderr.NewLine);
            stderr.Flush();
        }

        /// <summary>
        /// Ends the process with exit code 1; this is the progress window's cancel action until an
        /// error replaces it.
        /// </summary>
        private void ReportUserCancellation()
        {
            var ex = new OperationCanceledException("Операция прекращена пользователем.");
            OutputError(ex);
            CancelByUser();
        }

        private void ReportDataFilePathNotPassed()
        {
            var ex = new Exception("Не передан путь к файлу данных!");
            ReportRuntimeError(ex);
        }

        private void ReportUnsupportedEncoding()
        {
            var ex = new Exception($"Unsupported output text encoding: {_encoding?.WebName}!");
            ReportRuntimeError(ex);
        }

        /// <summary>
        /// With errors hidden the process exits with code 2 at once; otherwise the error is shown
        /// in the progress window, and its cancel action is switched so that dismissing it also
        /// exits with code 2.
        /// </summary>
        private void ReportRuntimeError(Exception ex)
        {
            OutputError(ex);

            if (_hideErrors)
            {
                CancelDueError();
            }
            else
            {
                _progress.CancelOperation = CancelDueError;
                _progress.Report(ex);
            }
        }

        #endregion

        private void PreparePageImagesGeneration()
        {
            var arguments = Environment.GetCommandLineArgs();

            // Index 0 is the executable path. Switches are recognised in any position, and
            // anything unrecognised is ignored. A switch that fails, such as an unknown encoding
            // name, is reported once all of them, /hide-errors among them, are read.
            Exception parameterError = null;

            for (int i = 1; i < arguments?.Length; i++)
            {
                try
                {
                    AnalyzeCommandLineParameter(arguments[i]);
                }
                catch (Exception ex)
                {
                    // Only the first failing switch is kept; the switches after it are still
                    // applied.
                    parameterError ??= ex;
                }
            }

            if (parameterError is not null)
            {
                ReportRuntimeError(parameterError);
                return;
            }

            _encoding ??= Console.OutputEncoding;

            if (_encoding is not null)
            {
                try
                {
                    // Set through the UI thread; an encoding the console refuses lands in the
                    // catch, which reports the chosen encoding's web name.
                    Dispatcher.UIThread.Invoke(() => Console.OutputEncoding = _encoding);
                }
                catch
                {
                    ReportUnsupportedEncoding();
                    return;
                }
            }

            // The data path must come first: in "app data.xml /print", arguments[1] is data.xml,
            // and /print was already read as a switch above.
            var inputFilePath = arguments?.Length > 1 ? arguments[1] : null;

            if (String.IsNullOrEmpty(inputFilePath))
            {
                ReportDataFilePathNotPassed();
                return;
            }

            // GetTempFileName creates an empty file with a unique name; deleting it and creating a
            // directory at the same path gives the Processor a unique working directory.
            var tempDirectory = Path.GetTempFileName();

            if (File.Exists(tempDirectory))
            {
                File.Delete(tempDirectory);
            }

            Directory.CreateDirectory(tempDirectory);

            _inputXmlFileName = Path.GetFileName(inputFilePath);
            _progress.TitleText = $"Подготовка {_inputXmlFileName}";

            try
            {
                // The Processor reports to the shared progress view model; after Prepare succeeds,
                // the chosen action, the viewer by default, is started from this same thread-pool
                // thread.
                _processor = new Processor(tempDirectory, useDirectPdfPageGeneration: true) { Progress = _progress };
                _processor.Prepare(inputFilePath, $"Просмотр {_inputXmlFileName}");

                (_action ?? OpenViewWindow)();
            }
            catch (Exception ex)
            {
                ReportRuntimeError(ex);
            }
        }

        /// <summary>
        /// Generates the images on the thread pool and posts after to the UI thread only on
        /// success; a failure goes to ReportRuntimeError and after never runs.
        /// </summary>
        private void PageImagesGeneration(Action after)
        {
            Task.Run(() => 
            {
                try
                {
                    _processor.GenerateImages();
                    Dispatcher.UIThread.Post(after);
                }
                catch (Exception ex)
                {
                    ReportRuntimeError(ex);
                }
            });
        }

        private void AnalyzeCommandLineParameter(String parameter)
        {
            if (parameter is null)
            {
                return;
            }

            if (parameter.Equals("/hide-errors", StringComparison.InvariantCultureIgnoreCase))
            {
                _hideErrors = true;
                return;
            }

            if (parameter.Equals("/view", StringComparison.InvariantCultureIgnoreCase))
            {
                _action = OpenViewWindow;
                return;
            }

            if (parameter.Equals("/print", StringComparison.InvariantCultureIgnoreCase))
            {
                _action = SelectPrinter;
                return;
            }

            if (parameter.StartsWith("/output-encoding:", StringComparison.InvariantCultureIgnoreCase))
            {
                // 17 is the length of "/output-encoding:", so "/output-encoding:utf-8" yields
                // "utf-8"; an unknown name throws here and is reported once parsing ends.
                _encoding = Encoding.GetEncoding(parameter.Substring(17));
                return;
            }
        }

        private void OpenProgressWindow()
        {
            // Created before any work starts and shared by all stages; its first cancel action
            // ends the run as a user cancellation.
            _progress = new ProgressViewModel()
            {
                TitleText = "Печать НД с PDF417",
                DisplayText = "Запуск",
                CancelOperation = ReportUserCancellation
            };

            _progressWindow = new ProgressWindow() { DataContext = _progress };
            _desktop.MainWindow = _progressWindow;
            _progressWindow.Show();
        }

        private void OpenViewWindow()
        {
            PageImagesGeneration(() =>
            {
                // Runs on the UI thread; the viewer is shown and made the main window before the
                // progress window is closed, so an open main window remains throughout.
                var viewModel = new ViewPagesViewModel(_processor, _processor.Document.Title);
                var viewWindow = new ViewPagesWindow() { DataContext = viewModel };
                viewWindow.Show();
                _desktop.MainWindow = viewWindow;
                _progressWindow.Close();
            });
        }

        /// <summary>
        /// Called on a thread-pool thread: the printer list is built here, which on Linux may wait
        /// for an external command, and only the window work is posted to the UI thread.
        /// </summary>
        private void SelectPrinter()
        {
            _progress.TitleText = $"Печать {_inputXmlFileName}";
            _progress.DisplayText = "Выбор принтера";

            PrintersViewModel printersViewModel;

            try
            {
                printersViewModel = new PrintersViewModel();
            }
            catch (Exception ex)
            {
                ReportRuntimeError(ex);
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                var printersWindow =
                    new PrintersWindow() { DataContext = printersViewModel };

                printersWindow.Closed += (_, _) =>
                {
                    // Closing the chooser with no printer selected counts as user cancellation,
                    // exit code 1.
                    var printerName = printersViewModel.SelectedPrinter?.Name;

                    if (printerName is null)
                    {
                        ReportUserCancellation();
                        return;
                    }

                    _desktop.MainWindow = _progressWindow;
                    _progressWindow.Show();
                    _progress.DisplayText = "Печать файла";

                    Task.Run(() => PrintFile(printerName));
                };

                _desktop.MainWindow = printersWindow;
                printersWindow.Show();
                // The progress window is only hidden, not closed, so it can be shown again for
                // printing.
                _progressWindow.Hide();
            });
        }

        private void PrintFile(String printerName)
        {
            if (printerName is null)
            {
                ReportUserCancellation();
                return;
            }

            // The callback is posted to the UI thread, so printing goes back to the thread pool
            // and the progress window's cancel button answers while it runs.
            PageImagesGeneration(() => Task.Run(() =>
            {
                try
                {
                    // Print reports to the shared progress view model; an
                    // OperationCanceledException from it is treated as user cancellation, and
                    // success exits with code 0.
                    var viewModel = new ViewPagesViewModel(_processor, _processor.Document.Title);
                    viewModel.Print(printerName, _progress);
                    NormalExit();
                }
                catch (OperationCanceledException)
                {
                    ReportUserCancellation();
                }
                catch (Exception ex)
                {
                    ReportRuntimeError(ex);
                }
            }));
        }

        /// <summary>
        /// Each exit path calls Processor.Cleanup if a Processor was created, then calls
        /// Environment.Exit through the UI thread, blocking the caller meanwhile.
        /// </summary>
        private void NormalExit()
        {
            _processor?.Cleanup();
            Dispatcher.UIThread.Invoke(() => Environment.Exit(0));
        }

        private void CancelByUser()
        {
            _processor?.Cleanup();
            Dispatcher.UIThread.Invoke(() => Environment.Exit(1));
        }

        private void CancelDueError()
        {
            _processor?.Cleanup();
            Dispatcher.UIThread.Invoke(() => Environment.Exit(2));
        }
    }
}
