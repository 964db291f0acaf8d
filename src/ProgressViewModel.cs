using ReactiveUI;
using System;

namespace PrintNdPdf417App
{
    /// <summary>
    /// What the progress window shows: a title, one line of text and the action of its cancel
    /// button. Workers report through it as IProgress&lt;string&gt;, from any thread.
    /// </summary>
    public class ProgressViewModel : ReactiveObject, IProgress<String>
    {
        private String _titleText = String.Empty;
        private String _displayText = String.Empty;

        public String TitleText
        {
            get => _titleText;
            set => this.RaiseAndSetIfChanged(ref _titleText, value);
        }

        public String DisplayText
        {
            get => _displayText;
            set => this.RaiseAndSetIfChanged(ref _displayText, value);
        }

        /// <summary>
        /// Run by the "Отмена" button and by closing the window with its title-bar button.
        /// </summary>
        public Action? CancelOperation { get; set; }

        public void Report(String value) => DisplayText = value;

        public void Report(Exception ex) => DisplayText = ex.Message;
    }
}
