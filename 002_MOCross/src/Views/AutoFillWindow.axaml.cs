using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MO_Cross.Views
{
    public partial class AutoFillWindow : Window
    {
        public AutoFillWindow()
        {
            // Loads the XAML; named controls such as dgv_kbk are unset before this.
            InitializeComponent(true);
        }
    }
}
