/*
 * Starts the Avalonia desktop app: code-page encodings are registered first so they can be
 * requested by name or number, then App runs under the classic desktop lifetime.
 */
using Avalonia;
using System;
using System.Text;

namespace MO_Cross;

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
