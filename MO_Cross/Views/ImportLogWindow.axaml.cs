/*
 * Shows a journal of file imports in one of two grids, each bound to a collection on the shared
 * MainView.mvm view model. Changes to the period, the view, the status filter or the path template
 * call loadData. loadData re-queries PgSQLWorker for the chosen date range and replaces the active
 * collection, and the status and template handlers then narrow that fresh list in place. Deletion
 * asks for confirmation, removes the selected loads through PgSQLWorker on long-running tasks and
 * reloads. Export queries the same range again as a DataTable and writes it through ExcelWorker on
 * a worker thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MO_Cross.Entity;
using MO_Cross.Services;
using DynamicData;
using MO_Cross.Workers;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MO_Cross.Views
{
    public partial class ImportLogWindow : Window
    {
        public ImportLogWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Holds the protocol window opened most recently; each click on the protocol button
        /// replaces it with a new instance, so earlier windows stay open independently.
        /// </summary>
        ProtocolWindow protocolWindow = new ProtocolWindow();
        /// <summary>
        /// Position in the active collection of the row being deleted, found with IndexOf; it stays
        /// -1 until a deletion runs and is overwritten for every row processed.
        /// </summary>
        int selRowIndex = -1;
        private void btnProtocolFLK_Click(object sender, RoutedEventArgs e)
        {
            // A new window is created and shown non-modally on every click, so several protocol
            // windows can be open at once.
            protocolWindow = new ProtocolWindow();
            protocolWindow.Show();
        }

        /// <summary>
        /// Runs once the window is in the visual tree; it wires the view model, sets the default
        /// period and view controls, and performs the first load.
        /// </summary>
        private void ImportLogWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The grids and both collections come from the static MainView.mvm, so rows loaded
            // here are the same objects any other view bound to that model sees.
            this.DataContext = MainView.mvm;
            // Both pickers default to the current day, so switching to the interval mode without
            // touching them queries a single-day range.
            this.dateStart.SelectedDate = DateTime.Now;
            this.dateEnd.SelectedDate = DateTime.Now;
            // If the server does not answer, the message box is shown without awaiting it and the
            // method returns, so the radio, filter and grid defaults below are not set and no data
            // is loaded.
            if (!PgSQLWorker.CheckConnection(Properties.ConnectionSettings.Default._cs_data))
            {
                MessageBoxManager.GetMessageBoxStandard("", "SQL сервер не отвечает! Попросите сетевого администратора проверить работу сервера.", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                return;
            }
            // Today's period, the first status entry and the first template mode are the starting
            // state that loadData and the filter handlers read.
            this.rbToday.IsChecked = true;
            this.cmbFileError.SelectedIndex = 0;
            this.cbFilterType.SelectedIndex = 0;
            // Preselecting the first row of each grid can throw while the grids are empty; the
            // exception is only logged so the initial load below still runs.
            try
            {
                this.rbToday.IsChecked = true;
                this.dgvImport.SelectedIndex = 0;
                this.dgvImportENP.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
            loadData();
        }

        /// <summary>
        /// Queries the log for the period chosen by the radios and refills the collection of the
        /// visible view, then syncs the protocol and delete buttons with the grid selection and
        /// writes the row count to the status label. Any exception is logged and leaves the
        /// collections as they were at that moment.
        /// </summary>
        private void loadData()
        {
            try
            {
                // Both bounds start as null; with rbAllTime or no period radio checked they are
                // passed to PgSQLWorker as null.
                DateTime? dateStart = null;
                DateTime? dateEnd = null;
                // Today and last month set only the start; the end stays null. For example, last
                // month takes the current moment and subtracts one calendar month with AddMonths.
                if (this.rbToday.IsChecked == true)
                {
                    dateStart = DateTime.Now;
                }
                if (this.rbMonth.IsChecked == true)
                {
                    dateStart = DateTime.Now.AddMonths(-1);
                }
                // The interval mode reads both pickers through .Value, so it relies on each picker
                // having a date, which the Loaded handler sets to the current day.
                if (this.rbInterval.IsChecked == true)
                {
                    dateStart = this.dateStart.SelectedDate.Value.DateTime;
                    dateEnd = this.dateEnd.SelectedDate.Value.DateTime;
                }
                // Only the branch for the checked view radio runs, so the hidden grid's collection
                // keeps its previous contents.
                if (this.rbShowFNS.IsChecked == true)
                {
                    // A null file type is passed on every call from this window; no control here
                    // chooses a type.
                    string fileType = null;
                    // Clearing and refilling the same collection instance keeps the grid's binding
                    // intact while replacing every row.
                    MainView.mvm.dgvImport_Data.Clear();

                    MainView.mvm.dgvImport_Data.AddRange(PgSQLWorker.GetDataLog(dateStart, dateEnd, fileType));


                    // The two checks cover zero and non-zero selections, so the protocol and
                    // delete buttons always end in a state that matches the current grid
                    // selection.
                    if (this.dgvImport.SelectedItems.Count == 0)
                    {
                        this.btnProtocolFLK.IsEnabled = false;
                        this.btnFLK_Delete.IsEnabled = false;
                    }
                    if (this.dgvImport.SelectedItems.Count != 0)
                    {
                        this.btnProtocolFLK.IsEnabled = true;
                        this.btnFLK_Delete.IsEnabled = true;
                    }
                    // The status label shows the number of rows now in the collection, for example
                    // "0" when the query returns nothing.
                    if (MainView.mvm.dgvImport_Data.Count != 0)
                    {
                        this.tSSLnRows.Content = MainView.mvm.dgvImport_Data.Count.ToString();
                    }
                    else
                        this.tSSLnRows.Content = "0";

                }
                // Same steps for the second view, using the SMEV log with SMEVType.ALL and the
                // second grid and collection.
                if (this.rbShowENP.IsChecked == true)
                {
                    MainView.mvm.dgvImport_ENPData.Clear();

                    MainView.mvm.dgvImport_ENPData.AddRange(PgSQLWorker.GetSMEVDataLog(dateStart, dateEnd, SMEVType.ALL));

                    if (this.dgvImportENP.SelectedItems.Count == 0)
                    {
                        this.btnProtocolFLK.IsEnabled = false;
                        this.btnFLK_Delete.IsEnabled = false;
                    }
                    if (this.dgvImportENP.SelectedItems.Count != 0)
                    {
                        this.btnProtocolFLK.IsEnabled = true;
                        this.btnFLK_Delete.IsEnabled = true;
                    }
                    if (MainView.mvm.dgvImport_ENPData.Count != 0)
                    {
                        this.tSSLnRows.Content = MainView.mvm.dgvImport_ENPData.Count.ToString();
                    }
                    else
                        this.tSSLnRows.Content = "0";
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Any selection change in this combo simply reloads; the combo's value is not read
        /// anywhere in loadData.
        /// </summary>
        private void cmbFileType_SelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            if (this.IsLoaded)
                loadData();
        }

        /// <summary>
        /// Applies the status filter: a fresh load first restores the unfiltered rows, then the
        /// active collection is narrowed by the import_status text. Because the reload discards
        /// earlier narrowing, a path template applied before is not kept.
        /// </summary>
        private void cmbFileError_SelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (this.IsLoaded)
                {
                    // Reloading first means that switching from one status filter to another
                    // starts from the full period, not from the previously filtered rows.
                    loadData();
                    if (this.rbShowFNS.IsChecked == true)
                    {
                        IEnumerable<ImportLog> tempData = new List<ImportLog>();
                        // Index 0 and any unknown index keep every row. Index 1 keeps rows whose
                        // status contains "Загружается", and index 2 keeps rows whose status
                        // contains "Загружен с ошибкой". Contains is an ordinal, case-sensitive
                        // match.
                        switch (this.cmbFileError.SelectedIndex)
                        {
                            case 0:
                                // The rows are copied into a new list before Clear, because the
                                // Where query reads from the collection that is about to be
                                // emptied.
                                tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data);
                                break;
                            case 1:
                                tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => i.import_status.Contains("Загружается")));
                                break;
                            case 2:
                                tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => i.import_status.Contains("Загружен с ошибкой")));
                                break;

                            default:
                                tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data);
                                break;
                        }
                        // Replacing the contents rather than assigning a new collection keeps the
                        // DataGrid bound to the same view-model object.
                        MainView.mvm.dgvImport_Data.Clear();
                        MainView.mvm.dgvImport_Data.AddRange(tempData);
                        this.tSSLnRows.Content = MainView.mvm.dgvImport_Data.Count.ToString();
                    }
                    // The second view is filtered the same way, by the same status texts and
                    // indexes.
                    if (this.rbShowENP.IsChecked == true)
                    {
                        IEnumerable<ImportENPLog> tempData = new List<ImportENPLog>();
                        switch (this.cmbFileError.SelectedIndex)
                        {
                            case 0:
                                tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData);
                                break;
                            case 1:
                                tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => i.import_status.Contains("Загружается")));
                                break;
                            case 2:
                                tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => i.import_status.Contains("Загружен с ошибкой")));
                                break;

                            default:
                                tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData);
                                break;
                        }
                        MainView.mvm.dgvImport_ENPData.Clear();
                        MainView.mvm.dgvImport_ENPData.AddRange(tempData);
                        this.tSSLnRows.Content = MainView.mvm.dgvImport_ENPData.Count.ToString();
                    }
                }
            }
            catch (Exception ex)
            {

                // A failure, such as a row with a null import_status reaching Contains, empties
                // both collections and sets the count to "0" rather than leaving partial data.
                Services.Logger.Error(ex);
                MainView.mvm.dgvImport_Data.Clear();
                MainView.mvm.dgvImport_ENPData.Clear();
                this.tbSablon.Text = this.tbSablon.Text;
                this.tSSLnRows.Content = "0";
            }
        }

        private void rbToday_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            // IsLoaded keeps XAML defaults such as IsChecked, SelectedIndex and Text from
            // starting a database query while the window is still being built.
            if (this.IsLoaded)
                loadData();

        }

        private void rbInterval_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            if (this.IsLoaded)
                loadData();
        }

        private void rbMonth_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            if (this.IsLoaded)
                loadData();
        }

        /// <summary>
        /// Each date change reloads at once, even when the interval radio is not checked; in that
        /// case the new date is not used by loadData.
        /// </summary>
        private void dateStart_SelectedDateChanged(object sender, DatePickerSelectedValueChangedEventArgs e)
        {
            if (this.IsLoaded)
                loadData();
        }

        /// <summary>
        /// All-time leaves both bounds null in loadData, so the query gets no date limits from this
        /// window.
        /// </summary>
        private void rbAllTime_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            if (this.IsLoaded)
                loadData();
        }

        private void dateEnd_SelectedDateChanged(object sender, DatePickerSelectedValueChangedEventArgs e)
        {
            if (this.IsLoaded)
                loadData();
        }

        /// <summary>
        /// Enables the template controls and applies the template to freshly loaded data when
        /// checked. When unchecked, it only disables the controls, and the grid keeps its filtered
        /// rows until something else reloads.
        /// </summary>
        private void rbShablon_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            if (this.rbShablon.IsChecked == true)
            {
                this.tbSablon.IsEnabled = true;
                this.cbFilterType.IsEnabled = true;
                this.btnFilterReset.IsEnabled = true;


                try
                {
                    if (this.IsLoaded)
                    {
                        // As in the status filter, the reload restores the full period before
                        // narrowing, so a status filter chosen earlier is not combined with the
                        // template.
                        loadData();
                        if (this.rbShowFNS.IsChecked == true)
                        {

                            IEnumerable<ImportLog> tempData = new List<ImportLog>();

                            // cbFilterType picks the match on file_path: 0 and unknown values mean
                            // Contains, 1 means does not contain, 2 means StartsWith and 3 means
                            // EndsWith. For example, with the pattern "txt", mode 3 keeps "a.txt"
                            // and drops "a.txt.zip".
                            switch (this.cbFilterType.SelectedIndex)
                            {
                                case 0:
                                    tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => i.file_path.Contains(this.tbSablon.Text)));
                                    break;
                                case 1:
                                    tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => !i.file_path.Contains(this.tbSablon.Text)));
                                    break;
                                case 2:
                                    tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => i.file_path.StartsWith(this.tbSablon.Text)));
                                    break;
                                case 3:
                                    tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => i.file_path.EndsWith(this.tbSablon.Text)));
                                    break;

                                default:
                                    tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => i.file_path.Contains(this.tbSablon.Text)));
                                    break;
                            }
                            // On this path the text is always painted blue and the row count label
                            // is not updated, unlike the text-changed handler.
                            this.tbSablon.Foreground = Brushes.Blue;
                            MainView.mvm.dgvImport_Data.Clear();
                            MainView.mvm.dgvImport_Data.AddRange(tempData);

                        }
                        // The second view gets the same four matching modes on its file_path
                        // values.
                        if (this.rbShowENP.IsChecked == true)
                        {

                            IEnumerable<ImportENPLog> tempData = new List<ImportENPLog>();

                            switch (this.cbFilterType.SelectedIndex)
                            {
                                case 0:
                                    tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => i.file_path.Contains(this.tbSablon.Text)));
                                    break;
                                case 1:
                                    tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => !i.file_path.Contains(this.tbSablon.Text)));
                                    break;
                                case 2:
                                    tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => i.file_path.StartsWith(this.tbSablon.Text)));
                                    break;
                                case 3:
                                    tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => i.file_path.EndsWith(this.tbSablon.Text)));
                                    break;

                                default:
                                    tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => i.file_path.Contains(this.tbSablon.Text)));
                                    break;
                            }
                            this.tbSablon.Foreground = Brushes.Blue;
                            MainView.mvm.dgvImport_ENPData.Clear();
                            MainView.mvm.dgvImport_ENPData.AddRange(tempData);

                        }
                    }
                }
                catch (Exception ex)
                {

                    Services.Logger.Error(ex);
                    MainView.mvm.dgvImport_Data.Clear();
                    MainView.mvm.dgvImport_ENPData.Clear();
                    this.tbSablon.Text = this.tbSablon.Text;
                    this.tbSablon.Foreground = Brushes.Red;
                }

            }
            else
            {
                // Disabling the controls stops further template edits, but the filter already
                // applied stays in the grid.
                this.tbSablon.IsEnabled = false;
                this.cbFilterType.IsEnabled = false;
                this.btnFilterReset.IsEnabled = false;
            }
        }

        /// <summary>
        /// Each text change reloads from the database and then applies the template with the mode
        /// from cbFilterType. Typing a word of n characters therefore runs n queries. The text
        /// colour shows the mode: green for contains, pink for does not contain, dark blue for
        /// starts with, and blue for ends with.
        /// </summary>
        private void tbSablon_TextChanged(object sender, TextChangedEventArgs e)
        {

            try
            {
                if (this.IsLoaded)
                {
                    // This handler does not check rbShablon; once the window is loaded, any text
                    // change filters the grid even while template mode is off.
                    loadData();
                    if (this.rbShowFNS.IsChecked == true)
                    {
                        IEnumerable<ImportLog> tempData = new List<ImportLog>();
                        // Contains is ordinal and case-sensitive, so "TXT" does not match a path
                        // ending in ".txt". StartsWith and EndsWith with a single string argument
                        // compare using the current culture.
                        switch (this.cbFilterType.SelectedIndex)
                        {
                            case 0:
                                tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => i.file_path.Contains(this.tbSablon.Text)));
                                this.tbSablon.Foreground = Brushes.Green;
                                break;
                            case 1:
                                tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => !i.file_path.Contains(this.tbSablon.Text)));
                                this.tbSablon.Foreground = Brushes.Pink;
                                break;
                            case 2:
                                tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => i.file_path.StartsWith(this.tbSablon.Text)));
                                this.tbSablon.Foreground = Brushes.DarkBlue;
                                break;
                            case 3:
                                tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => i.file_path.EndsWith(this.tbSablon.Text)));
                                this.tbSablon.Foreground = Brushes.Blue;
                                break;

                            default:
                                tempData = new List<ImportLog>(MainView.mvm.dgvImport_Data.Where(i => i.file_path.Contains(this.tbSablon.Text)));
                                this.tbSablon.Foreground = Brushes.Green;
                                break;
                        }

                        // The status label is refreshed with the filtered count, for example "3"
                        // when three of ten loaded rows match.
                        MainView.mvm.dgvImport_Data.Clear();
                        MainView.mvm.dgvImport_Data.AddRange(tempData);
                        this.tSSLnRows.Content = MainView.mvm.dgvImport_Data.Count.ToString();
                    }
                    if (this.rbShowENP.IsChecked == true)
                    {
                        IEnumerable<ImportENPLog> tempData = new List<ImportENPLog>();
                        switch (this.cbFilterType.SelectedIndex)
                        {
                            case 0:
                                tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => i.file_path.Contains(this.tbSablon.Text)));
                                this.tbSablon.Foreground = Brushes.Green;
                                break;
                            case 1:
                                tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => !i.file_path.Contains(this.tbSablon.Text)));
                                this.tbSablon.Foreground = Brushes.Pink;
                                break;
                            case 2:
                                tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => i.file_path.StartsWith(this.tbSablon.Text)));
                                this.tbSablon.Foreground = Brushes.DarkBlue;
                                break;
                            case 3:
                                tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => i.file_path.EndsWith(this.tbSablon.Text)));
                                this.tbSablon.Foreground = Brushes.Blue;
                                break;

                            default:
                                tempData = new List<ImportENPLog>(MainView.mvm.dgvImport_ENPData.Where(i => i.file_path.Contains(this.tbSablon.Text)));
                                this.tbSablon.Foreground = Brushes.Green;
                                break;
                        }

                        MainView.mvm.dgvImport_ENPData.Clear();
                        MainView.mvm.dgvImport_ENPData.AddRange(tempData);
                        this.tSSLnRows.Content = MainView.mvm.dgvImport_ENPData.Count.ToString();
                    }
                }
            }
            catch (Exception ex)
            {

                // A row with a null file_path makes Contains, StartsWith or EndsWith throw. Both
                // collections are then cleared, the count is set to "0" and the text turns red.
                Services.Logger.Error(ex);
                MainView.mvm.dgvImport_Data.Clear();
                MainView.mvm.dgvImport_ENPData.Clear();
                this.tbSablon.Text = this.tbSablon.Text;
                this.tbSablon.Foreground = Brushes.Red;
                this.tSSLnRows.Content = "0";
            }
        }

        /// <summary>
        /// Selects or clears every row of the visible grid. Clearing sets SelectedIndex to -1,
        /// which deselects all rows and raises that grid's selection-changed handler, which then
        /// disables the buttons.
        /// </summary>
        private void cB_SelectAll_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            if (this.rbShowFNS.IsChecked == true)
            {
                if (this.cB_SelectAll.IsChecked == true)
                {
                    this.dgvImport.SelectAll();
                }
                else
                    this.dgvImport.SelectedIndex = -1;
            }
            // The branch returns after selecting all, so the deselect line runs only when the
            // checkbox has been cleared.
            if (this.rbShowENP.IsChecked == true)
            {
                if (this.cB_SelectAll.IsChecked == true)
                {
                    this.dgvImportENP.SelectAll();
                    return;
                }
                this.dgvImportENP.SelectedIndex = -1;
            }


        }

        /// <summary>
        /// Keeps the protocol and delete buttons enabled exactly when at least one row is selected
        /// in the first grid.
        /// </summary>
        private void dgvImport_SelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            if (this.dgvImport.SelectedItems.Count == 0)
            {
                this.btnProtocolFLK.IsEnabled = false;
                this.btnFLK_Delete.IsEnabled = false;
            }
            if (this.dgvImport.SelectedItems.Count != 0)
            {
                this.btnProtocolFLK.IsEnabled = true;
                this.btnFLK_Delete.IsEnabled = true;
            }

        }

        /// <summary>
        /// Restores the template to mode 0, which is Contains in every filter switch, with the
        /// pattern "txt".
        /// </summary>
        private void btnFilterReset_Click(object sender, RoutedEventArgs e)
        {
            this.cbFilterType.SelectedIndex = 0;
            this.tbSablon.Text = "txt";
        }

        /// <summary>
        /// Deletes the selected loads of the visible view after a Yes/No prompt. One selected row
        /// is deleted on a background task, and the UI is restored and reloaded in its
        /// continuation. Several rows are deleted one after another with Wait, followed by a single
        /// reload at the end of the method.
        /// </summary>
        private async void btnFLK_Delete_Click(object sender, RoutedEventArgs e)
        {
            int idToDel;

            // The first-view block handles ImportLog rows and PgSQLWorker.DeleteBcKls; the second
            // block below handles ImportENPLog rows and DeleteEnp.
            if (this.rbShowFNS.IsChecked == true)
            {
                if (this.dgvImport.SelectedItems.Count == 0)
                    return;
                // The single-row path returns on its own and reloads inside its continuation. The
                // multi-row path falls through to the reload at the end of the method.
                if (this.dgvImport.SelectedItems.Count == 1)
                {
                    this.selRowIndex = MainView.mvm.dgvImport_Data.IndexOf((ImportLog)this.dgvImport.SelectedItem);
                    var selected_file_path = MainView.mvm.dgvImport_Data[this.selRowIndex].file_name;

                    // A null file_id becomes 0 through GetValueOrDefault, so the prompt and the
                    // delete call receive 0 in that case.
                    idToDel = MainView.mvm.dgvImport_Data[this.selRowIndex].file_id.GetValueOrDefault();

                    // The prompt is awaited, so nothing is deleted until the user answers; No
                    // leaves the data and controls untouched.
                    var result = await MessageBoxManager
                    .GetMessageBoxStandard("Внимание", $"Удалить из базы файл с ID = '{idToDel}'? \n ", ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Setting, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                    if (result == ButtonResult.Yes)
                    {
                        //отключить кнопки
                        this.btnProtocolFLK.IsEnabled = false;
                        this.btnFLK_Delete.IsEnabled = false;
                        this.dgvImport.IsEnabled = false;
                        this.btnFLK_Delete_Label.Content = "Файл удаляется";

                        // OnCompleted is registered from the UI thread and captures its
                        // synchronization context, so the continuation that re-enables the
                        // controls and reloads runs on the UI thread after DeleteBcKls returns.
                        Task.Factory.StartNew(() => PgSQLWorker.DeleteBcKls(idToDel), TaskCreationOptions.LongRunning).GetAwaiter().OnCompleted(() =>
                        {
                            //включить назад
                            this.btnProtocolFLK.IsEnabled = true;
                            this.btnFLK_Delete.IsEnabled = true;
                            this.dgvImport.IsEnabled = true;
                            this.btnFLK_Delete_Label.Content = "Удалить загрузку";
                            MessageBoxManager
                            .GetMessageBoxStandard("Внимание", $"Удалён из базы файл с ID = '{idToDel}'! \n ", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Plus, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                            loadData();
                        });
                    }
                    return;
                }

                // Reached only with two or more rows selected, because zero and one were handled
                // above.
                var result2 = await MessageBoxManager
                .GetMessageBoxStandard("Внимание", $"Удалить из базы выбранные файлы? \n ", ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Setting, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();

                if (result2 == ButtonResult.Yes)
                {
                    this.btnProtocolFLK.IsEnabled = false;
                    this.btnFLK_Delete.IsEnabled = false;
                    this.dgvImport.IsEnabled = false;
                    this.btnFLK_Delete_Label.Content = "Файлы удаляются";

                    // SelectedItems is read while the collection is still intact, since the reload
                    // happens only after the loop.
                    foreach (var selected_data in this.dgvImport.SelectedItems)
                    {
                        try
                        {
                            var temp = (ImportLog)selected_data;
                            // IndexOf finds the row in the bound collection. A row that is missing
                            // gives -1, the indexer then throws, and the catch below logs it and
                            // moves on to the next row.
                            this.selRowIndex = MainView.mvm.dgvImport_Data.IndexOf(temp);
                            // Rows with a null file_name are skipped and are not deleted.
                            if (MainView.mvm.dgvImport_Data[this.selRowIndex].file_name != null)
                            {
                                var selected_file_path = MainView.mvm.dgvImport_Data[this.selRowIndex].file_name;

                                idToDel = MainView.mvm.dgvImport_Data[this.selRowIndex].file_id.GetValueOrDefault();

                                // Wait makes each deletion finish before the next starts. The UI
                                // thread is blocked for the whole loop, so the disabled state and
                                // label text set above may not be redrawn until it ends.
                                Task.Factory.StartNew(() => PgSQLWorker.DeleteBcKls(idToDel), TaskCreationOptions.LongRunning).Wait();

                            }

                        }
                        catch (Exception ex)
                        {
                            // A failure on one row is logged and the loop continues, so the final
                            // message reports success even if some rows were not deleted.
                            Services.Logger.Error(ex);

                        }

                    }
                    //включить назад
                    this.btnProtocolFLK.IsEnabled = true;
                    this.btnFLK_Delete.IsEnabled = true;
                    this.dgvImport.IsEnabled = true;
                    this.btnFLK_Delete_Label.Content = "Удалить загрузку";
                    MessageBoxManager
                    .GetMessageBoxStandard("Внимание", $"Файлы успешно удалены! \n ", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Plus, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                }
            }







            //ЕНП

            if (this.rbShowENP.IsChecked == true)
            {
                // Starts at 0 and an empty name, then is filled from the selected row before the
                // prompt uses them.
                int idToDelEnp = 0;
                string fileToDelEnp = "";
                if (this.dgvImportENP.SelectedItems.Count == 0)
                    return;
                // Same one-versus-many split as the first view; the prompt here names the file
                // instead of its ID.
                if (this.dgvImportENP.SelectedItems.Count == 1)
                {
                    this.selRowIndex = MainView.mvm.dgvImport_ENPData.IndexOf((ImportENPLog)this.dgvImportENP.SelectedItem);
                    fileToDelEnp = MainView.mvm.dgvImport_ENPData[this.selRowIndex].file_name;

                    idToDelEnp = MainView.mvm.dgvImport_ENPData[this.selRowIndex].file_id.GetValueOrDefault();

                    var result = await MessageBoxManager
                    .GetMessageBoxStandard("Внимание", $"Удалить из базы файл '{fileToDelEnp}'? \n ", ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Setting, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                    if (result == ButtonResult.Yes)
                    {
                        //отключить кнопки
                        this.btnProtocolFLK.IsEnabled = false;
                        this.btnFLK_Delete.IsEnabled = false;
                        this.dgvImportENP.IsEnabled = false;
                        this.btnFLK_Delete_Label.Content = "Файл удаляется";

                        // Same pattern as the single first-view deletion: DeleteEnp runs on a
                        // long-running task, and the UI-thread continuation restores the controls
                        // and reloads.
                        Task.Factory.StartNew(() => PgSQLWorker.DeleteEnp(idToDelEnp), TaskCreationOptions.LongRunning).GetAwaiter().OnCompleted(() =>
                        {
                            //включить назад
                            this.btnProtocolFLK.IsEnabled = true;
                            this.btnFLK_Delete.IsEnabled = true;
                            this.dgvImportENP.IsEnabled = true;
                            this.btnFLK_Delete_Label.Content = "Удалить загрузку";
                            MessageBoxManager
                            .GetMessageBoxStandard("Внимание", $"Удалён из базы файл '{fileToDelEnp}'! \n ", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Plus, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                            loadData();

                        });
                    }
                    // Returning here skips the reload at the end of the method, so loadData runs
                    // only once, from the continuation.
                    return;
                }

                var result2 = await MessageBoxManager
                .GetMessageBoxStandard("Внимание", $"Удалить из базы выбранные файлы? \n ", ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Setting, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();

                if (result2 == ButtonResult.Yes)
                {
                    this.btnProtocolFLK.IsEnabled = false;
                    this.btnFLK_Delete.IsEnabled = false;
                    this.dgvImportENP.IsEnabled = false;
                    this.btnFLK_Delete_Label.Content = "Файлы удаляются";

                    // Each selected ENP row is deleted in sequence with the same skip and log
                    // rules as the first view.
                    foreach (var selected_data_enp in this.dgvImportENP.SelectedItems)
                    {
                        try
                        {
                            var temp = (ImportENPLog)selected_data_enp;
                            this.selRowIndex = MainView.mvm.dgvImport_ENPData.IndexOf(temp);
                            if (MainView.mvm.dgvImport_ENPData[this.selRowIndex].file_name != null)
                            {
                                var selected_file_path = MainView.mvm.dgvImport_ENPData[this.selRowIndex].file_name;

                                idToDelEnp = MainView.mvm.dgvImport_ENPData[this.selRowIndex].file_id.GetValueOrDefault();

                                Task.Factory.StartNew(() => PgSQLWorker.DeleteEnp(idToDelEnp), TaskCreationOptions.LongRunning).Wait();

                            }

                        }
                        catch (Exception ex)
                        {
                            Services.Logger.Error(ex);

                        }

                    }
                    //включить назад

                    this.btnProtocolFLK.IsEnabled = true;
                    this.btnFLK_Delete.IsEnabled = true;
                    this.dgvImportENP.IsEnabled = true;
                    this.btnFLK_Delete_Label.Content = "Удалить загрузку";
                    MessageBoxManager
                    .GetMessageBoxStandard("Внимание", $"Файлы успешно удалены! \n ", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Plus, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                }
            }
            // Reached after a multi-row deletion, after a declined multi-row prompt, or when no
            // view radio is checked. In each case the active view is refreshed.
            loadData();
        }

        /// <summary>
        /// The two view radios share a parent, so one switch fires both handlers and loads twice.
        /// Neither handler checks IsLoaded.
        /// </summary>
        private void rbShowFNS_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            if (this.rbShowFNS.IsChecked == true)
            {
                this.dgvImport.IsVisible = true;
                this.dgvImportENP.IsVisible = false;
            }
            else
            {
                this.dgvImport.IsVisible = false;
                this.dgvImportENP.IsVisible = true;
            }
            loadData();
        }

        private void rbShowENP_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            if (this.rbShowENP.IsChecked == true)
            {
                this.dgvImport.IsVisible = false;
                this.dgvImportENP.IsVisible = true;
            }
            else
            {
                this.dgvImport.IsVisible = true;
                this.dgvImportENP.IsVisible = false;
            }

            loadData();
        }

        /// <summary>
        /// The delete button follows the ENP grid selection; the protocol button is set to disabled
        /// in both branches.
        /// </summary>
        private void dgvImportENP_SelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            if (this.dgvImportENP.SelectedItems.Count == 0)
            {
                this.btnProtocolFLK.IsEnabled = false;
                this.btnFLK_Delete.IsEnabled = false;
            }
            if (this.dgvImportENP.SelectedItems.Count != 0)
            {
                this.btnProtocolFLK.IsEnabled = false;
                this.btnFLK_Delete.IsEnabled = true;
            }
        }

        /// <summary>
        /// Picks a target .xlsx file, re-queries the log for the current period and view as a
        /// DataTable, and writes it on a long-running task. Afterwards it offers to open the file.
        /// The status and template filters shown in the grid are not applied to the export.
        /// </summary>
        private async void btn_ExcelExport_Click(object sender, RoutedEventArgs e)
        {
            // The default folder is "ПК МО/Dicts" under the user's documents folder; it is created
            // when missing so the save dialog can start there.
            var excelPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"ПК МО{Path.DirectorySeparatorChar}Dicts");

            if (!Directory.Exists(excelPath))
            {
                Directory.CreateDirectory(excelPath);
            }

            var dialog = new FilePickerSaveOptions();
            // TryGetFolderFromPathAsync can return null, in which case the picker falls back to
            // its own default location.
            dialog.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(excelPath);
            // Dots, dashes and slashes from the culture's short date are turned into underscores in the
            // suggested file name.
            dialog.SuggestedFileName = $"Выгрузка_журнала_ПК_МО_{DateTime.Now.ToShortDateString().Replace(".", "_").Replace("-", "_").Replace("/", "_")}.xlsx";


            dialog.FileTypeChoices = [new FilePickerFileType("Excel files (*.xlsx)") { Patterns = new List<string> { "*.xlsx" } }];

            // Cancelling the picker yields null, and the method returns before any query is made.
            var result = (await StorageProvider.SaveFilePickerAsync(dialog))?.Path.LocalPath;

            if (result is null)
                return;
            excelPath = result;


            // The same period rules as loadData: today or last month set only the start, the
            // interval mode reads both pickers, and all-time leaves both bounds null.
            DateTime? dateStart = null;
            DateTime? dateEnd = null;
            if (this.rbToday.IsChecked == true)
            {
                dateStart = DateTime.Now;
            }
            if (this.rbMonth.IsChecked == true)
            {
                dateStart = DateTime.Now.AddMonths(-1);
            }
            if (this.rbInterval.IsChecked == true)
            {
                dateStart = this.dateStart.SelectedDate.Value.DateTime;
                dateEnd = this.dateEnd.SelectedDate.Value.DateTime;
            }

            // The query runs synchronously on the UI thread; only the Excel writing is moved to
            // the background task.
            DataTable dt = new DataTable();



            // Any state other than the first view being checked exports the SMEV log with
            // SMEVType.ALL.
            if (this.rbShowFNS.IsChecked == true)
            {
                string fileType = null;
                dt = PgSQLWorker.GetDataLogDT(dateStart, dateEnd, fileType);
            }
            else
                dt = PgSQLWorker.GetSMEVDataLogDT(dateStart, dateEnd, SMEVType.ALL);

            try
            {
                //отключить кнопки
                this.btn_ExcelExport.IsEnabled = false;

                // excelPath and dt are captured by the task, so they must not be reassigned after
                // this point.
                Task.Factory.StartNew(() =>
                {
                    ExcelWorker.SaveDataSetAsExcel(dt, excelPath);
                    // The message box must be created on the UI thread, so the worker hands it to
                    // the dispatcher. Invoke returns at the lambda's first await, so the task can
                    // finish before the user answers.
                    Dispatcher.UIThread.Invoke(async () =>
                    {
                        var openResult = await MessageBoxManager
                        .GetMessageBoxStandard("Внимание", "Журнал успешно выгружен! \n Открыть файл?", ButtonEnum.OkCancel, MsBox.Avalonia.Enums.Icon.Plus, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
                        if (openResult == ButtonResult.Ok)
                        {
                            // UseShellExecute opens the saved workbook with the application the
                            // operating system associates with .xlsx files.
                            Process.Start(new ProcessStartInfo(excelPath) { UseShellExecute = true });
                        }
                    });
                }, TaskCreationOptions.LongRunning).GetAwaiter().OnCompleted(() =>
                {
                    //включить назад
                    this.btn_ExcelExport.IsEnabled = true;
                });
            }
            catch (Exception ex)
            {
                // The error box shows the exception message and is not awaited, so the handler
                // ends straight after showing it.
                Services.Logger.Error(ex);
                MessageBoxManager
                .GetMessageBoxStandard("Внимание", $"Ошибка при выгрузке журнала: \n {ex.Message}", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();
            }






        }

    }
}
