using Avalonia;
using Avalonia.ReactiveUI;
using System;

namespace PrintNdPdf417App
{
    internal sealed class Program
    {
        // App reads the command line itself, so the arguments are only handed to the lifetime.
        [STAThread]
        public static void Main(String[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .UseReactiveUI();
    }
}
