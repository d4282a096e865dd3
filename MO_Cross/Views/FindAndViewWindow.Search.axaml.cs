/*
 * Runs the search and the Excel export for the find-and-view window. The search collects filters,
 * asks the user to confirm them, and needs at least one field checkbox ticked. It then fills the
 * shared result collection on MainView.mvm and sets column visibility from the checkboxes. The
 * export asks for a target file, builds a DataTable from the same filters and writes it on a
 * background task. Both handlers start a cold task, register a completion callback that restores
 * the buttons, and only then start it.
 */
namespace MO_Cross.Views;

using System.Data;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MO_Cross.Entity;
using MO_Cross.Services;
using MO_Cross.Workers;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

/// <summary>
/// Окно Поиск и просмотр результатов
/// </summary>
public partial class FindAndViewWindow : Window
{
    /// <summary>
    /// Кнопка 'Выполнить запрос'.
    /// </summary>
    private async void BtnFind_Click(object? sender, RoutedEventArgs e)
    {
        MainView.mvm.btnFindProgressBar_IsVisible = true;
        StartProgressBarAnimation();

        // The filters are gathered once, before the dialog, so the text shown for confirmation
        // matches what the query will use.
        var filters = CollectSearchFiltersAsync();
        var filtersText = PrintSearchFilters();

        var result = await MessageBoxManager.GetMessageBoxStandard(
            "Внимание",
            $"Запрос будет собираться по параметрам:\n{filtersText}\n Продолжить?",
            ButtonEnum.OkCancel,
            icon: MsBox.Avalonia.Enums.Icon.Info,
            windowStartupLocation: WindowStartupLocation.CenterOwner).ShowAsync();

        // Результаты вывода Окна MessageBoxManager
        if (result != ButtonResult.Ok)
            return;

        int checkedCount = 0;
        foreach (var item in ListFieldsLB.Items)
        {
            // Each item is expected to be a ListBoxItem holding a CheckBox; an indeterminate
            // (null) state counts as unchecked, and the loop stops at the first ticked box because
            // only "any ticked" matters.
            if (((CheckBox)((ListBoxItem)item!).Content!).IsChecked.GetValueOrDefault())
            {
                checkedCount++;
                break;
            }
        }

        if (checkedCount == 0)
        {
            _ = MessageBoxManager.GetMessageBoxStandard(
                "Внимание",
                "Выберите поля для отображения!",
                ButtonEnum.Ok,
                icon: MsBox.Avalonia.Enums.Icon.Info,
                windowStartupLocation: WindowStartupLocation.CenterOwner).ShowAsync();
            return;
        }

        // Блокировка кнопки Поиска
        btnFind.IsEnabled = false;
        btnFind_Label.Content = "Идёт поиск...ПОДОЖДИТЕ, ПОЖАЛУЙСТА... ";

        // The task is created cold so the completion callback can be attached before it runs,
        // which happens at task.Start below.
        Task task = new Task(() =>
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                MainView.mvm.dgvFindResult_Data.Clear();
                // The collection is replaced by a new one rather than refilled, so the grid
                // rebinds to the property's new value; the empty check in the callback reads this
                // new instance.
                MainView.mvm.dgvFindResult_Data = new System.Collections.ObjectModel.ObservableCollection<FindResult>(GetDataByFilters(filters));

                // Отображение данных в DataGrid
                for (int i = 0; i < ListFieldsLB.Items.Count; i++)
                {
                    // Checkbox i sets visibility flag i, so the order of ListFieldsLB items must
                    // match the order of the grid's columns.
                    var t = (CheckBox)((ListBoxItem)ListFieldsLB.Items[i]!).Content!;
                    MainView.mvm.dgvFindResult_Data_IsVisible[i] = t.IsChecked!.Value;
                }
            });
        }, System.Threading.Tasks.TaskCreationOptions.LongRunning);

        // TaskAwaiter.OnCompleted resumes on the captured UI context, so the controls below are
        // touched on the UI thread.
        task.GetAwaiter().OnCompleted(new Action(() =>
        {
            if (MainView.mvm.dgvFindResult_Data.Count == 0)
            {
                _ = MessageBoxManager.GetMessageBoxStandard(
                        "Внимание",
                        "Нет данных! \n Измените условия запроса",
                        ButtonEnum.Ok,
                        icon: MsBox.Avalonia.Enums.Icon.Info,
                        windowStartupLocation: WindowStartupLocation.CenterOwner).ShowAsync();
            }
            else
            {
                this.tabPage3.IsSelected = true;
            }

            btnFind.IsEnabled = true;
            this.btnFind_Label.Content = "Выполнить запрос!";
            MainView.mvm.btnFindProgressBar_IsVisible = false;
        }));
        task.Start();
    }

    /// <summary>
    /// Кнопка 'Выгрузить результат в EXCEL'.
    /// </summary>
    private async void BtnExport_Click(object? sender, RoutedEventArgs e)
    {
        // The folder is created before the picker so TryGetFolderFromPathAsync can resolve it as
        // the suggested start location.
        var excelPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), @$"ПК МО{Path.DirectorySeparatorChar}Dicts");

        if (!Directory.Exists(excelPath))
            Directory.CreateDirectory(excelPath);

        string? res = (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions()
        {
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(excelPath),
            SuggestedFileName = "ufns_" + System.DateTime.Now.ToString().Replace(" ", "_").Replace(":", "") + ".xlsx",
            FileTypeChoices = new List<FilePickerFileType>()
            {
                new FilePickerFileType("Excel files (*.xlsx)")
                {
                    Patterns = new List<string> { "*.xlsx" }
                }
            }
        }))?.Path.LocalPath;

        // A null path means the picker was cancelled, and nothing is exported.
        if (res is null)
            return;
        excelPath = res;

        var filters = CollectSearchFiltersAsync();
        var dt = new DataTable();

        try
        {
            btnExport.IsEnabled = false;
            // The table is built on the UI thread inside the try, so a query failure is also
            // reported by the catch.
            dt = GetDataByFiltersDT(filters);

            Task task = new Task(() =>
            {
                ExcelWorker.SaveDataSetAsExcel(dt, excelPath);
                bool open = false;

                // Invoke returns once the async lambda reaches its first await, so the task ends
                // without waiting for the user's answer.
                Dispatcher.UIThread.Invoke(async () =>
                {
                    var result = await MessageBoxManager.GetMessageBoxStandard(
                                                            "Внимание",
                                                            "Результат поиска успешно выгружен! \n Открыть файл?",
                                                            ButtonEnum.OkCancel,
                                                            icon: MsBox.Avalonia.Enums.Icon.Info,
                                                            windowStartupLocation: WindowStartupLocation.CenterOwner).ShowAsync();
                    open = result == ButtonResult.Ok;
                    if (open)
                    {
                        // UseShellExecute lets the OS open the .xlsx file with its associated
                        // application.
                        Process.Start(new ProcessStartInfo(excelPath) { UseShellExecute = true });
                    }
                });
            }, TaskCreationOptions.LongRunning);

            task.GetAwaiter().OnCompleted(new Action(() =>
            {
                // The callback also runs when the task faults, so the button is re-enabled after a
                // failed export as well.
                btnExport.IsEnabled = true;
            }));
            task.Start();
            // Awaited here, so an exception in the task, such as a file that cannot be written,
            // reaches the catch below.
            await task;
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
            _ = MessageBoxManager.GetMessageBoxStandard(
                "Внимание", $"Ошибка при выгрузке результата поиска: \n {ex.Message}",
                ButtonEnum.Ok,
                icon: MsBox.Avalonia.Enums.Icon.Error,
                windowStartupLocation: WindowStartupLocation.CenterOwner).ShowAsync();
        }
    }
}
