using Avalonia.Controls;

namespace MO_Cross.Views;

public partial class AutoFillOKTMOWindow : Window
{
    public AutoFillOKTMOWindow()
    {
        // Builds the layout from the XAML; named controls are usable only after this.
        InitializeComponent();
    }

    /// <summary>
    /// Copies the regional budget norms of the year chosen here into the year open in the
    /// dictionary window, replacing that year's rows.
    /// </summary>
    private void btn_copy_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Workers.PgSQLWorker.CopyRegBudget(Convert.ToInt32(((ComboBoxItem)cmbYear.SelectedItem).Content), MainView.mvm.selectedYear);
        MainView.mvm.dictEditWindow.FillDict();
    }
}
