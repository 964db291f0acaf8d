/*
 * Holds the page viewer state for a processed document and exports its pages. A Processor supplies
 * the page count, title and one image file per page, and LoadPageImage rebuilds a page file
 * through SaveImage when it is missing or unreadable. The current page is turned into an Avalonia
 * bitmap, and its display size comes from the percentage in ShowPageScale. The scale list keeps a
 * first "special" entry that shows a custom percentage and is visible only while it is selected.
 * Printing on Windows or Linux and PDF export all swap the progress dialog's cancel action for a
 * local flag, restore it afterwards and throw OperationCanceledException if cancellation was
 * requested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics;
using ReactiveUI;
using IO = System.IO;
using ImageSharp = SixLabors.ImageSharp;
using static SixLabors.ImageSharp.ImageExtensions;
using AvaloniaImaging = Avalonia.Media.Imaging;
using PdfSharp.Pdf;
using PdfSharp.Drawing;


namespace PrintNdPdf417App;

public class ViewPagesViewModel: ReactiveObject, IDisposable
{
    /// <summary>
    /// Built once per instance from CreateListAllItems; index 0 is always the SpecialScale that
    /// ShowPageScale and InitializeScalingProperties rely on.
    /// </summary>
    public ObservableCollection<Scale> ScaleListAllItems { get; } = new(CreateListAllItems());

    public ViewPagesViewModel() { InitializeScalingProperties(); }

    /// <summary>
    /// Error-state viewer: no processor is attached, so page navigation and ShowCurrentPageImage do
    /// nothing, and the view shows Diagnose instead.
    /// </summary>
    public ViewPagesViewModel(Exception ex, string title)
    {
        InitializeScalingProperties();
        DocumentFilePath = string.Empty;
        DocumentTitle = title;
        Trouble = true;
        Diagnose = ex.Message;
    }

    /// <summary>
    /// Exceptions raised while reading the processor's document are caught in Initialize and
    /// surface as Trouble and Diagnose rather than escaping the constructor.
    /// </summary>
    public ViewPagesViewModel(PrintNdPdf417.Processor processor, string title)
    {
        InitializeScalingProperties();
        DocumentFilePath = string.Empty;
        DocumentTitle = title;
        Initialize(processor, title);
    }
    
    public bool Trouble
    {
        get => _trouble; 
        private set => this.RaiseAndSetIfChanged(ref _trouble, value);
    }

    public string Diagnose { 
        get => _diagnose; 
        private set => this.RaiseAndSetIfChanged(ref _diagnose, value);
    }

    public string DocumentFilePath
    {
        get => _xmlDocumentFilePath;
        private set => this.RaiseAndSetIfChanged(ref _xmlDocumentFilePath, value);
    }
    
    public string DocumentTitle
    {
        get => _documentTitle; 
        private set => this.RaiseAndSetIfChanged(ref _documentTitle, value);
    }

    public AvaloniaImaging.Bitmap? CurrentPageImage { 
        get => _currentPageImage; 
        private set => this.RaiseAndSetIfChanged(ref _currentPageImage, value);
    }

    /// <summary>
    /// Percentage of the original bitmap size. Setting it also writes the value into the special
    /// list entry and recomputes the display size, e.g. 150 on an 800×1100 bitmap gives 1200×1650
    /// (truncated to int).
    /// </summary>
    public uint ShowPageScale
    {
        get => _scaleImage; 
        set {
            if (ScaleListAllItems[0] is SpecialScale specialItem) {
                specialItem.Value = value;
            }
            if (_currentPageImage != null) {
                ShowPageWidth  = (int)(_currentPageImage.Size.Width  * value / 100d);
                ShowPageHeight = (int)(_currentPageImage.Size.Height * value / 100d);
            }  
            this.RaiseAndSetIfChanged(ref _scaleImage, value);
        }
    }

    /// <summary>
    /// Only SpecialScale actually stores Hidden; the base Scale ignores it. Selecting another entry
    /// therefore hides the special entry, and selecting the special entry shows it.
    /// </summary>
    public Scale? ScaleListSelectedItem
    {
        get => _scaleListSelected; 
        set {
            if (_scaleListSelected != null) {
                _scaleListSelected.Hidden = true;
            }
            if (value != null) {
                value.Hidden = false;
            }
            this.RaiseAndSetIfChanged(ref _scaleListSelected, value);
        }
    }

    /// <summary>
    /// Both return 0 while no page bitmap is loaded.
    /// </summary>
    public double OriginalPageWidth  => CurrentPageImage?.Size.Width  ?? 0;
    public double OriginalPageHeight => CurrentPageImage?.Size.Height ?? 0;

    public int ShowPageWidth { 
        get => _imageWidth; 
        private set => this.RaiseAndSetIfChanged(ref _imageWidth, value);
    }

    public int ShowPageHeight
    {
        get => _imageHeight; 
        private set => this.RaiseAndSetIfChanged(ref _imageHeight, value);
    }

    /// <summary>
    /// Clamped to 1..LastPageNumber before comparison, e.g. with 5 pages, 7 becomes 5 and 0 becomes
    /// 1; with no pages it becomes 1. Decrementing 0 wraps to uint.MaxValue and is clamped to the
    /// last page. Equal values return early, so the page image is reloaded only on a real change.
    /// </summary>
    public uint CurrentPageNumber { 
        get => _currentPageNumber; 
        set {
            value = uint.Max(uint.Min(value, _lastPageNumber), 1);
            if (_currentPageNumber == value) {
                return;
            }
            this.RaiseAndSetIfChanged(ref _currentPageNumber, value);
            ShowCurrentPageImage();
        }
    }

    public uint LastPageNumber
    {
        get => _lastPageNumber; 
        private set => this.RaiseAndSetIfChanged(ref _lastPageNumber, value);
    }


    /// <summary>
    /// Nulls the fields after disposing, so a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        _currentPageImage?.Dispose();
        _currentPageImage = null;
        _processor?.Dispose();
        _processor = null;
    }

    
    /// <summary>
    /// The SpecialScale must stay first: other members reach it as ScaleListAllItems[0].
    /// </summary>
    private static IEnumerable<Scale> CreateListAllItems()
    {
        return [
            new SpecialScale(),
            new NumericScale(10), new NumericScale(25), new NumericScale(50), new NumericScale(75),
            new NumericScale(100), new NumericScale(150), new NumericScale(200), new NumericScale(250),
            new NumericScale(300), new NumericScale(400), new NumericScale(500), 
            new FittingScale(Fitting.FitHeight), new FittingScale(Fitting.FitWidth), new FittingScale(Fitting.FitWhole)
        ]; 
    }

    
    /// <summary>
    /// With the default _scaleImage of 50 the 50% entry is found, the special entry stays hidden
    /// and 50% is selected; a value with no matching entry selects the visible special entry
    /// instead.
    /// </summary>
    private void InitializeScalingProperties()
    {
        var listItem = ScaleListAllItems.FirstOrDefault(s => (s is NumericScale p) && p.Value == _scaleImage);
        var specialItem = ScaleListAllItems[0];
        specialItem.Hidden = listItem != null;
        ScaleListSelectedItem = listItem ?? specialItem;
    }

    /// <summary>
    /// The processor is stored before any page is shown because ShowCurrentPageImage and
    /// LoadPageImage return early while it is null.
    /// </summary>
    private void Initialize(PrintNdPdf417.Processor p, string title)
    {
        void Process()
        {       
            _processor = p;
            DocumentFilePath = _processor.Document.FilePath;
            LastPageNumber = _processor.Document.Pages;
            DocumentTitle = _processor.Document.Title;
            if (_processor.Document.Pages > 0) {
                CurrentPageNumber = 1;
                ShowCurrentPageImage();
            }
        }
        try {
            Process();
        }
        catch (Exception e) {
            DocumentTitle = title;
            Trouble = true;
            Diagnose = e.Message;
        }
    }
  
    /// <summary>
    /// The page is loaded through ImageSharp, converted to 24-bit RGB and re-encoded as PNG in
    /// memory, and the stream is rewound so the Avalonia Bitmap can read it from the start.
    /// </summary>
    private void ShowCurrentPageImage()
    {
        if (_currentPageNumber == 0 || _processor == null)
            return;
        using var imageSharp = LoadPageImage(_currentPageNumber, ImageSharp.Image.Load);
        
        using var stream = new IO.MemoryStream();
        using var rgbImage = imageSharp.CloneAs<ImageSharp.PixelFormats.Rgb24>();
        rgbImage.Save(stream, new ImageSharp.Formats.Png.PngEncoder());
        stream.Seek(0, IO.SeekOrigin.Begin);

        // The old bitmap is disposed only after the property points to the new one, so bound views
        // never hold a disposed image.
        var previousPageImage = _currentPageImage;
        CurrentPageImage = new AvaloniaImaging.Bitmap(stream);
        previousPageImage?.Dispose();
        // Reassigning the scale recomputes ShowPageWidth and ShowPageHeight for the new bitmap and
        // raises the scale to at least 10.
        ShowPageScale = uint.Max(10, ShowPageScale);
    }

    /// <summary>
    /// Generic over the loader so both ImageSharp and System.Drawing can reuse the same lookup. A
    /// page file that is missing, or present but failing to load, is regenerated with SaveImage and
    /// loaded again; an exception from that second load propagates.
    /// </summary>
    private T? LoadPageImage<T>(uint pageNumber, Func<string, T?> loader) where T: class
    { 
        if (_processor == null)
            return null;
        T? image = null;
        var filePath = _processor.ImagePath(pageNumber);
        if (IO.File.Exists(filePath)) {
            try {
                image = loader(filePath);
            }
            catch {
                image = null; // Сохранённый результат обнаружения мог быть найден, но повреждён и не читается.   
            }
        }
        if (image == null) { // Возможно отсутствует результат обнаружения страницы, созданный на диске. 
            filePath = _processor.SaveImage(pageNumber);
            image = loader(filePath);
        }
        return image;
    }

    public void MoveToPreviousPage()
    {
        CurrentPageNumber--;
        ShowCurrentPageImage();
    }

    public void MoveToNextPage()
    {
        CurrentPageNumber++;
        ShowCurrentPageImage();
    }

    /// <summary>
    /// Platforms other than Windows and Linux get NotSupportedException.
    /// </summary>
    public void Print(string printerName, ProgressViewModel progress)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
            PrintOnWindows(printerName, progress);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) {
            PrintOnLinux(printerName, progress);
        }
        else {
            throw new NotSupportedException();
        }
    }
    
    /// <summary>
    /// Cancellation is cooperative: the progress dialog's cancel action only sets the local flag,
    /// which the PrintPage handler checks. The previous action is restored whether creation fails,
    /// printing throws or printing finishes.
    /// </summary>
    private void PrintOnWindows(string printerName, ProgressViewModel progress)
    {
        bool cancelled = false;
        var cancel = progress.CancelOperation;
        progress.CancelOperation = () => cancelled = true;
        PrintDocument? printDocument = null;
        try {
            CreatePrintedDocument();
        }
        catch {
            DisposePrintDocument();
            ReturnCancellingOperation();
            throw;
        }
        try {
            printDocument?.Print();
        }
        finally {
            DisposePrintDocument();
            ReturnCancellingOperation();
        }
        // Runs only after a normal return from Print, turning a requested cancellation into
        // OperationCanceledException for the caller.
        NotifyCancelledTask();

        void CreatePrintedDocument() { 
            // Печатать на Windows можно только Bitmap-страницы, в которые превращаются любые исходные документы. 
            uint printPageNumber = 0;
            string documentName = IO.Path.GetFileName(_xmlDocumentFilePath);
            progress.TitleText = $"Печать {documentName}.";  
            progress.Report($"Документ {documentName}.");
            printDocument = new PrintDocument { DocumentName = documentName };
            printDocument.PrinterSettings = new PrinterSettings { PrinterName = printerName };
            printDocument.PrintPage += (_, e) => {
                if (cancelled) { 
                    CancelPrintOnWindows(e);
                    return;
                }
                try {
                    // The counter is incremented before use, so pages 1..last are printed; with 3
                    // pages the third event computes 3 < 3 and ends the job.
                    e.HasMorePages = ++printPageNumber < _lastPageNumber;
                    progress.Report($"Страница {printPageNumber} из {_lastPageNumber}.");
                    using var image = LoadPageImage(printPageNumber, Image.FromFile);
                    // The page image is stretched to the full page bounds, and its aspect ratio is
                    // not preserved.
                    e.Graphics!.DrawImage(image!, e.PageBounds);
                }
                catch {
                    CancelPrintOnWindows(e);
                    throw;
                }
            };
        }

        void DisposePrintDocument()
        {
            try { printDocument?.Dispose(); } catch {}
        }  

        void ReturnCancellingOperation()
        {
            try { progress.CancelOperation = cancel; } catch {}
        }

        void NotifyCancelledTask()
        {
            if (cancelled) {
                throw new OperationCanceledException();
            }
        }
    }

    /// <summary>
    /// Failures while flagging the event args are swallowed so they cannot replace the exception or
    /// cancellation already being handled.
    /// </summary>
    private static void CancelPrintOnWindows(PrintPageEventArgs e)
    {
        try {
            e.HasMorePages = false;
            e.Cancel = true;
        }
        catch {}
    }

    /// <summary>
    /// Same cancel-action swap and restore as PrintOnWindows, but the job runs as an external lp
    /// command.
    /// </summary>
    private void PrintOnLinux(string printerName, ProgressViewModel progress)
    {
        bool cancelled = false;
        var cancel = progress.CancelOperation;
        progress.CancelOperation = () => cancelled = true;
        try {
            PrintBash();
        }
        finally {
            ReturnCancellingOperation();
        }
        NotifyCancelledTask();

        void PrintBash()
        {
            string documentName = IO.Path.GetFileName(_xmlDocumentFilePath);
            progress.TitleText = $"Печать {documentName}.";
            progress.Report($"Документ {documentName}.");

            // Печатать на Linux можно только графические файлы.
            var imageFilePath = _processor!.ImagePath(1);
            var graphFilesDirectory = IO.Path.GetDirectoryName(imageFilePath)!;
            // The unquoted glob is expanded by bash in the working directory, so every file there
            // with the first page's extension is passed to lp.
            var graphFilesPattern = '*' + IO.Path.GetExtension(imageFilePath); // Будут печататься только страницы на диске.
            // Printer and document names are single-quoted so spaces or shell characters in them
            // cannot split or alter the command.
            var arguments = $"lp -d {EscapeBashArgument(printerName)} -t {EscapeBashArgument(documentName)} {graphFilesPattern}";
            try {
                // Запуск печати.
                var startInfo = new ProcessStartInfo {
                    WorkingDirectory = graphFilesDirectory,
                    FileName = "/bin/bash",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // The whole command line goes through bash -c, which performs the glob expansion
                // that a direct lp launch would not.
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add(arguments);
                using var process = new Process { StartInfo = startInfo };
                process.Start();
                // Ожидание завершения.
                var finish = DateTime.Now.AddSeconds(20.0);
                var interval = TimeSpan.FromSeconds(0.2);
                // Polls every 0.2 s for at most 20 s, so a cancellation is noticed within about
                // one interval.
                while (!process.HasExited && !cancelled && DateTime.Now < finish) {
                    process.WaitForExit(interval);
                }
                // Проверка.
                if (cancelled)
                    throw new OperationCanceledException();
                else if (!process.HasExited)
                    throw new TimeoutException("Превышено время, отведённое на выполнение операции.");
                else if (process.ExitCode != 0) { 
                    // The message holds the working directory, the command line and the process's
                    // standard error output, and carries lp's exit code.
                    throw new ExternalException($"{graphFilesDirectory}${process.StartInfo.FileName} {string.Join(' ', process.StartInfo.ArgumentList)}\n{process.StandardError.ReadToEnd()}", process.ExitCode);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (TimeoutException) { throw; }
            catch (ExternalException) { throw; }
            catch (Exception ex) {
                // The three exception types above pass through unchanged; anything else, e.g. a
                // failure to start bash, is wrapped with code -1.
                throw new ExternalException($"Ошибка печати файла. {ex.Message}", -1);
            }
        }

        void ReturnCancellingOperation()
        {
            try { progress.CancelOperation = cancel; } catch {}
        }

        void NotifyCancelledTask()
        {
            if (cancelled) {
                throw new OperationCanceledException();
            }
        }
    }


    /// <summary>
    /// Same cancel-action swap and restore as the print methods; returns without writing anything
    /// if no processor is attached.
    /// </summary>
    public void SavePdf(string filePath, ProgressViewModel progress)
    {
        bool cancelled = false;
        var cancel = progress.CancelOperation;
        progress.CancelOperation = () => cancelled = true;
        try {
            _SavePdf();
        }
        finally {
            ReturnCancellingOperation();
        }
        NotifyCancelledTask();


        void _SavePdf()
        {
            if (_processor == null)
                return;
            // The existing file is deleted before any page is rendered.
            DoFileAction(() => {
                if (IO.File.Exists(filePath)) {
                    IO.File.Delete(filePath);
                }
            });
            if (cancelled)
                throw new OperationCanceledException();
            
            using var document = new PdfDocument();
            // Cancellation is checked before each page and once more before saving, so a cancelled
            // export never writes the file.
            for (uint i = 1; i <= _lastPageNumber; i++) {
                if (cancelled)
                    throw new OperationCanceledException();
                progress.Report($"Страница {i} из {_lastPageNumber}.");
                using ImageSharp.Image image = ImageSharp.Image.Load(_processor.ImagePath(i)); 
                using IO.MemoryStream stream = new();
                image.SaveAsPng(stream);
                stream.Position = 0;
                using var ximage = XImage.FromStream(stream);
                var page = document.AddPage();
                page.Orientation = PdfSharp.PageOrientation.Portrait;
                page.Size = PdfSharp.PageSize.A4;
                // Each image is stretched over a full portrait A4 page.
                var gfx = XGraphics.FromPdfPage(page);
                gfx.DrawImage(ximage, 0, 0, (double)page.Width, (double)page.Height);
            }
            if (cancelled)
                throw new OperationCanceledException();
            
            DoFileAction(() => { document.Save(filePath); });
        }

        // Only IOException and UnauthorizedAccessException are replaced, by messages naming
        // filePath; other exceptions pass through.
        void DoFileAction(Action fileAction)
        {
            try {
                fileAction();
            }
            catch (IO.IOException) {
                throw new IO.IOException($"Файл {filePath} используется и не может быть перезаписан.");
            }
            catch (UnauthorizedAccessException) {
                throw new UnauthorizedAccessException($"Нет права перезаписи файла {filePath}.");
            }
        }

        void ReturnCancellingOperation()
        {
            try { progress.CancelOperation = cancel; } catch {}
        }

        void NotifyCancelledTask()
        {
            if (cancelled) {
                throw new OperationCanceledException();
            }
        }
    }

    // Windows и Linux экранируют управляющие символы в выполняемых командах принципиально по-разному.
    static internal string EscapeBashArgument(string v) => "'" + v?.Replace("'", "'\\''") + "'";


    #region Private data

    private AvaloniaImaging.Bitmap? _currentPageImage;
    private uint _currentPageNumber;
    private uint _lastPageNumber;
    private PrintNdPdf417.Processor? _processor;
    private Scale? _scaleListSelected;
    private bool _trouble;

    private string _diagnose = string.Empty;
    private string _documentTitle = string.Empty;
    /// <summary>
    /// -1 marks "no image shown yet" until ShowPageScale first computes a size.
    /// </summary>
    private int _imageHeight = -1;
    private int _imageWidth = -1;
    /// <summary>
    /// Default percentage; it selects the 50% list entry at construction.
    /// </summary>
    private uint _scaleImage = 50;
    private string _xmlDocumentFilePath = string.Empty;

    #endregion
}


/// <summary>
/// Base list entry; SetField raises PropertyChanged only when the value actually changes and
/// reports whether it did.
/// </summary>
public class Scale : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    public string Name { get; protected set; } = string.Empty;
    /// <summary>
    /// Always false and ignores writes; only SpecialScale overrides it with stored state.
    /// </summary>
    public virtual bool Hidden { 
        get => false; 
        set {}
    }
}

public class NumericScale : Scale
{
    public NumericScale(uint value) { Value = value; }
    public uint Value {
        get => _value;
        // Name is always rebuilt, e.g. 125 becomes "125%", and its change is raised explicitly
        // because the Name setter itself raises no notification.
        set { SetField(ref _value, value); Name = value.ToString("#\\%"); OnPropertyChanged("Name"); }
    }
    private uint _value;
}

public class SpecialScale: NumericScale
{
    /// <summary>
    /// Starts at 0 and later receives whatever percentage ShowPageScale is set to.
    /// </summary>
    public SpecialScale(): base(0) { }
    public override bool Hidden { 
        get => _hidden;
        set => SetField(ref _hidden, value); 
    }
    private bool _hidden;
}

/// <summary>
/// Value is fixed at construction, and Name is the Russian label for the chosen mode.
/// </summary>
public class FittingScale : Scale
{
    public FittingScale(Fitting value)
    {
        Value = value;
        switch (value) {
            case Fitting.FitWidth: Name = "По ширине"; break;
            case Fitting.FitHeight: Name = "По высоте"; break;
            case Fitting.FitWhole: Name = "Вписать"; break;
        }
    }
    public Fitting Value { get; private set; }
}

public enum Fitting
{
    FitWidth,
    FitHeight,
    FitWhole
}
