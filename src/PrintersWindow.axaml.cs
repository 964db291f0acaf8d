using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace PrintNdPdf417App
{
    /// <summary>
    /// Only "Печать" keeps the selected printer. Any other way of closing clears it, which the
    /// caller takes as cancellation.
    /// </summary>
    public partial class PrintersWindow : Window
    {
        private bool _print = false;

        public PrintersWindow() => AvaloniaXamlLoader.Load(this);

        private void OnPrintClick(object? sender, RoutedEventArgs e)
        {
            _print = true;
            Close();
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (!_print && DataContext is PrintersViewModel printersViewModel)
            {
                printersViewModel.SelectedPrinter = null;
            }

            base.OnClosing(e);
        }
    }
}
