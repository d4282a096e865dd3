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

        /// <summary>
        /// Copies the federal budget norms of the year chosen here into the year open in the
        /// dictionary window, replacing that year's rows.
        /// </summary>
        private void btn_copy_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Workers.PgSQLWorker.CopyFedBudget(Convert.ToInt32(((ComboBoxItem)cmbYear.SelectedItem).Content), MainView.mvm.selectedYear);
            MainView.mvm.dictEditWindow.FillDict();
        }
    }
}
