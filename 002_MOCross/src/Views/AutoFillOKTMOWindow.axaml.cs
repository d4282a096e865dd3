using Avalonia.Controls;

namespace MO_Cross.Views;

public partial class AutoFillOKTMOWindow : Window
{
    public AutoFillOKTMOWindow()
    {
        // Builds the layout from the XAML; named controls are usable only after this.
        InitializeComponent();
    }
}
