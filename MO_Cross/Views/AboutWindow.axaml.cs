using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System.Diagnostics;
using System.Reflection;

namespace MO_Cross.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // Must come first, since it creates appVersion.
            InitializeComponent();
            string? version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Without the attribute, only the prefix is shown.
            appVersion.Content = "Версия: " + version;
        }

        /// <summary>
        /// Реагирует на щелчок мыши (по ссылке в тестовом поле).
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Аргументы события.</param>
        private void TextBlock_PointerPressed(object sender, PointerPressedEventArgs e)
        {            
                // UseShellExecute must be true on .NET 7 so the default browser opens the URL;
                // otherwise Process.Start treats it as an executable and throws.
                Process.Start(new ProcessStartInfo("http://www.vendor.example") { UseShellExecute = true, Verb = "open" });
        }

        /// <summary>
        /// Закрывает панель "О программе".
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Аргументы события.</param>
        private void CloseAboutWindowButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
