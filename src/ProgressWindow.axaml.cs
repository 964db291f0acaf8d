using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace PrintNdPdf417App
{
    public partial class ProgressWindow : Window
    {
        public ProgressWindow() => AvaloniaXamlLoader.Load(this);

        private void OnCancelClick(object? sender, RoutedEventArgs e) => Cancel();

        /// <summary>
        /// The title-bar button does what "Отмена" does, and the window stays until the cancel
        /// action closes it. Close() and Hide() from the code pass through.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (!e.IsProgrammatic)
            {
                e.Cancel = true;
                Cancel();
            }

            base.OnClosing(e);
        }

        private void Cancel() => (DataContext as ProgressViewModel)?.CancelOperation?.Invoke();
    }
}
