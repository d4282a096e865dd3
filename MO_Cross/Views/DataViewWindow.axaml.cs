/*
 * Code-behind for a window that queries ENP records by year, month and optional text filters. It
 * shows the results in a grid through the shared MainView.mvm view model, and can export the same
 * query to an .xlsx file. Both buttons build an ENPSearchFilters object from the same controls and
 * pass it to PgSQLWorker.GetENPDataByFilters. The search converts the returned DataTable to
 * ENPFiltered objects, while the export hands the DataTable straight to ExcelWorker. The year and
 * month combo boxes must have loaded before either button is used, because the filters read their
 * selections.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using MO_Cross.Entity;
using MO_Cross.Services;
using MO_Cross.Workers;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MO_Cross.Views;

public partial class DataViewWindow : Window
{
    /// <summary>
    /// Year choices for cB_Year; CollectENPSearchFilters parses the selected string back into an
    /// int.
    /// </summary>
    string[] years = new string[] { "2014", "2015", "2016", "2017", "2018", "2019", "2020", "2021", "2022", "2023", "2024", "2025", "2026" };
    /// <summary>
    /// Month names in calendar order, so the zero-based index plus one is the month number; for
    /// example, index 2 gives month 3.
    /// </summary>
    string[] months = new string[] { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь",
                                     "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь" };

    /// <summary>
    /// Controls the running progress bar animation; it is replaced each time
    /// StartProgressBarAnimation is called.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    public DataViewWindow()
    {
        InitializeComponent();
        // The window shares the application's view model, so FindENPDG_Data and
        // btnFindENPProgressBar_IsVisible set here update the bindings in this window.
        DataContext = MainView.mvm;
    }

    private void cB_Year_Loaded(object? sender, RoutedEventArgs e)
    {
        cB_Year.ItemsSource = years;
        // Count - 1 selects the last entry, the newest year in the array.
        cB_Year.SelectedIndex = cB_Year.Items.Count - 1;
    }

    private void cB_Month_Loaded(object? sender, RoutedEventArgs e)
    {
        cB_Month.ItemsSource = months;
        cB_Month.SelectedIndex = 0;
    }
    private async void btnFindENP_Click(object sender, RoutedEventArgs e)
    {
        // The progress bar is shown and animated before the confirmation dialog appears.
        MainView.mvm.btnFindENPProgressBar_IsVisible = true;
        StartProgressBarAnimation();
        var filters = CollectENPSearchFilters();
        // The same control values are summarised as text so the user can check them before the
        // query runs.
        string str = PrintENPSearchFilters();
        var messageBoxStandardWindow = MessageBoxManager
        .GetMessageBoxStandard("Внимание", "Запрос будет собираться по параметрам:\n" + str + "\n Продолжить?",
            ButtonEnum.OkCancel, MsBox.Avalonia.Enums.Icon.Warning, windowStartupLocation: WindowStartupLocation.CenterScreen);
        var result = await messageBoxStandardWindow.ShowAsync();
        if (result == ButtonResult.Ok)
        {
            // Disabling the button stops a second query from starting while this one runs; the
            // completion callback enables it again.
            btnFindENP.IsEnabled = false;
            btnFindENP_Text.Content = "Идёт поиск...ПОДОЖДИТЕ, ПОЖАЛУЙСТА... ";
            DataTable dt = new DataTable();
            // The query runs on a separate long-running thread so the window stays responsive. The
            // lambda assigns its result to the captured dt, which the continuation then reads.
            Task TaskToRun = new Task(() => dt = PgSQLWorker.GetENPDataByFilters(filters), TaskCreationOptions.LongRunning);
            // The continuation is registered before Start. The awaiter captures the current
            // synchronization context, so the callback runs on the UI thread, where controls may
            // be changed.
            TaskToRun.GetAwaiter().OnCompleted(() =>
            {
                // A new collection is assigned on every search, so the grid holds only this
                // query's rows; an empty table gives an empty collection.
                MainView.mvm.FindENPDG_Data = new ObservableCollection<ENPFiltered>(DataTableToList(dt));
                if (dt.Rows.Count == 0)
                {
                    messageBoxStandardWindow = MessageBoxManager
                .GetMessageBoxStandard(
                    "Внимание", "Нет данных! \n Измените условия запроса",
                ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Warning, windowStartupLocation: WindowStartupLocation.CenterScreen);
                    // The dialog is not awaited, so the button and progress bar are reset at once,
                    // without waiting for the user to close it.
                    messageBoxStandardWindow.ShowAsync();
                }
                btnFindENP.IsEnabled = true;
                btnFindENP_Text.Content = "Выполнить запрос!";
                MainView.mvm.btnFindENPProgressBar_IsVisible = false;
            });

            TaskToRun.Start();
        }
    }
    /// <summary>
    /// Copies each row into an ENPFiltered by its Russian column captions. These must match the
    /// column names the query returns, or the DataRow indexer throws. Every value, including the
    /// sum and the date, is stored as the string from ToString, so DBNull becomes an empty string.
    /// </summary>
    private List<ENPFiltered> DataTableToList(DataTable dt)
    {
        List<ENPFiltered> result = new List<ENPFiltered>();
        foreach (DataRow dr in dt.Rows)
        {
            result.Add(new ENPFiltered
            {
                NaimKBK = dr["Наименование КБК"].ToString(),
                NaimOKTMO = dr["Наименование ОКТMО"].ToString(),
                NaimTaxpayer = dr["Наименование плательщика"].ToString(),
                INN = dr["ИНН"].ToString(),
                KPP = dr["КПП"].ToString(),
                Sum = dr["Сумма зачисления"].ToString(),
                Date = dr["Дата зачисления"].ToString(),
                OKTMO = dr["ОКТМО"].ToString(),
                INNAdb = dr["ИНН АДБ"].ToString(),
                KPPAdb = dr["КПП АДБ"].ToString(),
                KBK = dr["КБК"].ToString()
            });
        }
        return result;
    }
    /// <summary>
    /// Builds the query filter from the current controls: month is the selected index plus one, and
    /// text box values are passed as they are.
    /// </summary>
    private ENPSearchFilters CollectENPSearchFilters()
    {
        return new ENPSearchFilters
        {
            year = int.Parse(cB_Year.SelectedItem.ToString()),
            month = cB_Month.SelectedIndex + 1,
            Naim = tb_NaimFilter.Text,
            INN = tb_INNFilter.Text,
            KPP = tb_KPPFilter.Text,
            Oktmo = tb_OKTMOFilter.Text,
            INNAdb = tb_INNADBFilter.Text,
            KPPAdb = tb_KPPADBFilter.Text,
            KBK = tb_KBKFilter.Text
        };
    }

    /// <summary>
    /// Builds the summary for the confirmation dialog. Non-empty filter values are joined with
    /// commas, and Substring(1) removes the leading comma. For example, INN 7701 and KBK 182 give
    /// "7701,182". When every filter is empty, the filters line is left out.
    /// </summary>
    private string PrintENPSearchFilters()
    {
        string str = "";
        string filtes = "";
        filtes += (string.IsNullOrEmpty(tb_NaimFilter.Text)) ? "" : "," + tb_NaimFilter.Text;
        filtes += (string.IsNullOrEmpty(tb_INNFilter.Text)) ? "" : "," + tb_INNFilter.Text;
        filtes += (string.IsNullOrEmpty(tb_KPPFilter.Text)) ? "" : "," + tb_KPPFilter.Text;
        filtes += (string.IsNullOrEmpty(tb_OKTMOFilter.Text)) ? "" : "," + tb_OKTMOFilter.Text;
        filtes += (string.IsNullOrEmpty(tb_INNADBFilter.Text)) ? "" : "," + tb_INNADBFilter.Text;
        filtes += (string.IsNullOrEmpty(tb_KPPADBFilter.Text)) ? "" : "," + tb_KPPADBFilter.Text;
        filtes += (string.IsNullOrEmpty(tb_KBKFilter.Text)) ? "" : "," + tb_KBKFilter.Text;
        if(!string.IsNullOrEmpty(filtes))
        {
            filtes = filtes.Substring(1);
        }
        str += $"Год: {cB_Year.SelectedItem}\n";
        str += $"Месяц: {cB_Month.SelectedItem}\n";
        if(!string.IsNullOrEmpty(filtes))
        {
          str +=   "Фильтры: " + filtes + "\n";
        }
        return str;
    }
    private async void btnExport_Click(object sender, RoutedEventArgs e)
    {
        // Default folder under the user's documents, created if it is missing so the picker can
        // start there.
        string documentsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"ПК МО{Path.DirectorySeparatorChar}Dicts{Path.DirectorySeparatorChar}");
        if (!Directory.Exists(documentsPath))
        {
            Directory.CreateDirectory(documentsPath);
        }
        
        string excelPath = documentsPath;
        // The suggested name contains the current time, with spaces turned into underscores and
        // colons removed; its exact text depends on the current culture's date format.
        FilePickerSaveOptions fbd = new FilePickerSaveOptions()
        {
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(documentsPath),
            SuggestedFileName = $"enp_{DateTime.Now.ToString().Replace(" ", "_").Replace(":", "")}.xlsx"
        };
        fbd.FileTypeChoices = [new FilePickerFileType("Excel files (*.xlsx)")
        {
            Patterns = new List<string> { "*.xlsx"}
        }];

        // A null path means the user closed the picker, and then nothing is queried.
        var result = (await StorageProvider.SaveFilePickerAsync(fbd))?.Path.LocalPath;
        if (result is null)
            return;
        excelPath = result;

        var filters = CollectENPSearchFilters();
        DataTable dt = new DataTable();
        try
        {
            btnExport.IsEnabled = false;
            // Here the query runs on the calling UI thread, and only the Excel write moves to the
            // background task.
            dt = PgSQLWorker.GetENPDataByFilters(filters);
        
            Task TaskToRun2 = new Task(() =>
            {
                ExcelWorker.SaveDataSetAsExcel(dt, excelPath);
                // The completion dialog has to be shown on the UI thread, so it is dispatched from
                // the worker thread.
                Avalonia.Threading.Dispatcher.UIThread.Invoke(async () =>
                {
                    var messageBoxStandardWindow = MessageBoxManager
                    .GetMessageBoxStandard(
                        "Внимание", "Результат поиска успешно выгружен! \n Открыть файл?",
                    ButtonEnum.OkCancel, MsBox.Avalonia.Enums.Icon.Warning, windowStartupLocation: WindowStartupLocation.CenterScreen);
                    var resultOk = await messageBoxStandardWindow.ShowAsync();
                    var result = (resultOk == MsBox.Avalonia.Enums.ButtonResult.Ok ? true : false);
                    if (result == true)
                    {
                        // Запуск файла с помощью ассоциированной программы
                        Process.Start(new ProcessStartInfo(excelPath) { UseShellExecute = true });
                    }
                });
            }, TaskCreationOptions.LongRunning);
            // Enables the export button again when the task finishes, running on the captured UI
            // context.
            TaskToRun2.GetAwaiter().OnCompleted(() =>
            {
                btnExport.IsEnabled = true;
            });

            TaskToRun2.Start();
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
            var messageBoxStandardWindow = MessageBoxManager
            .GetMessageBoxStandard("Внимание", "Ошибка при выгрузке результата поиска: \n " + ex.Message,
                ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, windowStartupLocation: WindowStartupLocation.CenterScreen);
            messageBoxStandardWindow.ShowAsync();
        }
    }
    /// <summary>
    /// Repeats cycles of 101 waits of 50 ms, about five seconds each, and resets Value to 0 after
    /// every cycle until the token is cancelled.
    /// </summary>
    private async Task AnimateProgressBarAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            for (int i = 0; i <= 100; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    btnFindENPProgressBar.IsIndeterminate = false;
                    btnFindENPProgressBar.Value = 100; // Заполняем до 100% при отмене
                    break;
                }

                await Task.Delay(50, cancellationToken); // Задержка для плавной анимации
            }
            // Сброс прогресса перед следующей анимацией
            btnFindENPProgressBar.Value = 0;
        }
        // Убеждаемся, что прогресс бар заполнен и неопределенный режим выключен
        btnFindENPProgressBar.IsIndeterminate = false;
        btnFindENPProgressBar.Value = 100;
    }
    /// <summary>
    /// Cancelling the previous source first means that when searches start one after another, the
    /// earlier animation loop is told to stop before a new one begins.
    /// </summary>
    private void StartProgressBarAnimation()
    {
        _cancellationTokenSource?.Cancel(); // Отменяем предыдущую задачу, если она выполняется
        _cancellationTokenSource = new CancellationTokenSource();
        AnimateProgressBarAsync(_cancellationTokenSource.Token); // Вызываем без await, чтобы начать анимацию асинхронно
    }
}
