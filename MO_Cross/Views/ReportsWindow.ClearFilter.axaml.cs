/*
 * Clicking the clear button puts every report filter back into its caption-showing state, with
 * gray text.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace MO_Cross.Views
{
    public partial class ReportsWindow : Window
    {
        //кнопка очистки фильтров информагента
        private void btnClearFilter_Click(object? sender, RoutedEventArgs e)
        {
            // With no filter collection, the click does nothing.
            if (ViewModel.ReportFilters != null)
            {
                // The brush's Color is changed on the existing object, so anything else sharing
                // that brush also turns gray.
                foreach (var filter in ViewModel.ReportFilters)
                {
                    ((SolidColorBrush)filter.Foreground).Color = Avalonia.Media.Color.Parse("#ff696969");
                    // Restoring the caption as the text marks the filter as holding no user value.
                    filter.Text = filter.Caption;
                }
            }
        }
    }
}
