/*
 * Builds the controls for the reports window in code: filter rows, report-queue rows and their
 * parts. Each filter row is a ListBoxItem holding a two-column grid, with a name label on the left
 * and a label, text box or combo box on the right. The SetFilters_* methods append a fixed
 * sequence of combo-box rows to MainView.mvm.ReportFilters, some fed from dictionary collections
 * kept on that view model. A queue row is a three-column grid with the report name, a looping
 * progress bar and an "open" button. Every animated bar shares the one _cancellationTokenSource
 * field, so starting a new animation stops the previous one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using MO_Cross.Entity;
using MO_Cross.Services;
using MO_Cross.ViewModels;
using MO_Cross.Views;
using MsBox.Avalonia.Enums;
using NPOI.Util;
using Npgsql;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace MO_Cross.Views
{
    public partial class ReportsWindow : Window
    {
        /// <summary>
        /// Appends the full filter set in the order the rows appear in the list. Nothing here
        /// clears ReportFilters, so a second call without clearing it elsewhere appends a second
        /// copy of every row.
        /// </summary>
        private void SetFilters_dynamic()
        {
            // Index 2 preselects "2025", the third of the four years listed.
            MainView.mvm.ReportFilters.Add(AddFilterCB("Год",
                new ObservableCollection<string>() { "2023", "2024", "2025", "2026" }, 2));
            // With no index given, AddFilterCB selects index 0, so the first month is preselected.
            // The thirteenth entry is the whole-year option.
            MainView.mvm.ReportFilters.Add(AddFilterCB("Месяц",
                new ObservableCollection<string>() { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль",
                "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" }));
            // The view model's collection is passed as the ItemsSource itself, not copied into a
            // new list. Items added to or removed from it later therefore show up in this combo
            // box.
            MainView.mvm.ReportFilters.Add(AddFilterCB("КБК", MainView.mvm.KBK_dict_string_Data));
            // Starts with a single empty entry, so the row shows a blank selection at index 0.
            // This collection is created inline, so it is reachable only through the combo box.
            MainView.mvm.ReportFilters.Add(AddFilterCB("Список налогов", new() { "" }));
            // The leading empty string makes the default selection blank, which leaves this filter
            // unset unless the user picks a code.
            MainView.mvm.ReportFilters.Add(AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)",
                new ObservableCollection<string>() { "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет",
                "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("ОКТМО", MainView.mvm.OKTMO_dict_string_Data));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Код Н/П", new ObservableCollection<string>() { "", "16-организация находится в процедуре банкротства",
                "17-организация признана банкротом", "18-организация ликвидирована",
                "19-умерший плательщик-ФЛ", "0-отсутствует" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Статус Н/П", new ObservableCollection<string>() { "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат",
            "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует"}));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Вид платежа",
                new ObservableCollection<string> { "01-Все виды платежа", "02-Налог", "03-Пени и штрафы",
                "04-Пени", "05-Штрафы", "06-Проценты" }));
            // Defaults to index 0, "Тыс. рублей".
            MainView.mvm.ReportFilters.Add(AddFilterCB("Ед. измерения", new() { "Тыс. рублей", "Рублей" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("ОКВЭД", MainView.mvm.OKVED_dict_string_Data));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Список ОКВЭД", MainView.mvm.OKVEDList_dict_string_Data));

            // These three yes/no rows are read by position, so "Да" is index 0 and "Нет" is index
            // 1.
            MainView.mvm.ReportFilters.Add(AddFilterCB("Разделитель чисел", new() { "Да", "Нет" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Целое число", new() { "Да", "Нет" }));
            // Index 1 preselects "Нет", unlike the two yes/no rows above, which default to "Да".
            MainView.mvm.ReportFilters.Add(AddFilterCB("Нулевые строки", new() { "Да", "Нет" }, 1));
            // The budget row defaults to the first entry, the 40101 account option, not to one of
            // the numbered budgets.
            MainView.mvm.ReportFilters.Add(AddFilterCB("Бюджеты", new ObservableCollection<string>() { "По зачислению на ЕКС УФК (40101)", "01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды" }));
        }

        /// <summary>
        /// Same rows and defaults as SetFilters_dynamic, minus the two ОКВЭД rows.
        /// </summary>
        private void SetFilters_okved()
        {
            MainView.mvm.ReportFilters.Add(AddFilterCB("Год",
                new ObservableCollection<string>() { "2023", "2024", "2025", "2026" }, 2));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Месяц",
                new ObservableCollection<string>() { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль",
                "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("КБК", MainView.mvm.KBK_dict_string_Data));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Список налогов", new() { "" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)",
                new ObservableCollection<string>() { "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет",
                "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("ОКТМО", MainView.mvm.OKTMO_dict_string_Data));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Код Н/П", new ObservableCollection<string>() { "", "16-организация находится в процедуре банкротства",
                "17-организация признана банкротом", "18-организация ликвидирована",
                "19-умерший плательщик-ФЛ", "0-отсутствует" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Статус Н/П", new ObservableCollection<string>() { "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат",
            "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует"}));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Вид платежа",
                new ObservableCollection<string> { "01-Все виды платежа", "02-Налог", "03-Пени и штрафы",
                "04-Пени", "05-Штрафы", "06-Проценты" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Ед. измерения", new() { "Тыс. рублей", "Рублей" }));

            MainView.mvm.ReportFilters.Add(AddFilterCB("Разделитель чисел", new() { "Да", "Нет" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Целое число", new() { "Да", "Нет" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Нулевые строки", new() { "Да", "Нет" }, 1));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Бюджеты", new ObservableCollection<string>() { "По зачислению на ЕКС УФК (40101)", "01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды" }));
        }

        /// <summary>
        /// Same rows as SetFilters_dynamic, except that the payment-type choices depend on the
        /// current report name in _reportName.
        /// </summary>
        private void SetFilters_system()
        {
            MainView.mvm.ReportFilters.Add(AddFilterCB("Год",
                new ObservableCollection<string>() { "2023", "2024", "2025", "2026" }, 2));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Месяц",
                new ObservableCollection<string>() { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль",
                "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("КБК", MainView.mvm.KBK_dict_string_Data));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Список налогов", new() { "" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)",
                new ObservableCollection<string>() { "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет",
                "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("ОКТМО", MainView.mvm.OKTMO_dict_string_Data));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Код Н/П", new ObservableCollection<string>() { "", "16-организация находится в процедуре банкротства",
                "17-организация признана банкротом", "18-организация ликвидирована",
                "19-умерший плательщик-ФЛ", "0-отсутствует" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Статус Н/П", new ObservableCollection<string>() { "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат",
            "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует"}));
            // string.Contains is an ordinal, case-sensitive substring test, so any report name
            // containing "rmo_anom4" takes this branch.
            if (_reportName.Contains("rmo_anom4"))
            {
                // Only two payment types are offered here, and index 0 preselects "02-Налог"
                // rather than the all-types option.
                MainView.mvm.ReportFilters.Add(AddFilterCB("Вид платежа",
                new ObservableCollection<string> { "02-Налог", "03-Пени и штрафы" }));
            }
            else
            {
                MainView.mvm.ReportFilters.Add(AddFilterCB("Вид платежа",
                new ObservableCollection<string> { "01-Все виды платежа", "02-Налог", "03-Пени и штрафы",
                "04-Пени", "05-Штрафы", "06-Проценты" }));
            }
            MainView.mvm.ReportFilters.Add(AddFilterCB("Ед. измерения", new() { "Тыс. рублей", "Рублей" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("ОКВЭД", MainView.mvm.OKVED_dict_string_Data));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Список ОКВЭД", MainView.mvm.OKVEDList_dict_string_Data));

            MainView.mvm.ReportFilters.Add(AddFilterCB("Разделитель чисел", new() { "Да", "Нет" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Целое число", new() { "Да", "Нет" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Нулевые строки", new() { "Да", "Нет" }, 1));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Бюджеты", new ObservableCollection<string>() { "По зачислению на ЕКС УФК (40101)", "01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды" }));
        }

        /// <summary>
        /// Same rows as SetFilters_dynamic, plus a "Вид форма" row inserted after the unit row to
        /// choose the grouping.
        /// </summary>
        private void SetFilters_budget()
        {
            MainView.mvm.ReportFilters.Add(AddFilterCB("Год",
                new ObservableCollection<string>() { "2023", "2024", "2025", "2026" }, 2));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Месяц",
                new ObservableCollection<string>() { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль",
                "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь", "За весь год" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("КБК", MainView.mvm.KBK_dict_string_Data));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Список налогов", new() { "" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Код элемента доходов КБК(12-13зн.КБК)",
                new ObservableCollection<string>() { "", "01-Фед. бюджет", "02-Регион. бюджет", "03,04,05-Мест. бюджет",
                "06-ПФР", "07-ФСС", "08-Фед. ФОМС", "09-Тер. ФОМС", "10-Сельские поселения" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("ОКТМО", MainView.mvm.OKTMO_dict_string_Data));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Код Н/П", new ObservableCollection<string>() { "", "16-организация находится в процедуре банкротства",
                "17-организация признана банкротом", "18-организация ликвидирована",
                "19-умерший плательщик-ФЛ", "0-отсутствует" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Статус Н/П", new ObservableCollection<string>() { "", "01-ЮЛ", "02-нал. агент", "09-ИП", "01-ЮЛ + 09-ИП + 13-ФЛ", "10-частный нотариус", "11-адвокат",
            "13-иное ФЛ", "14-налогоплательщик, производящий выплаты ФЛ", "21-ответсвтвенный участник консолидированной группы налогоплательщиков", "0-отсутствует"}));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Вид платежа",
                new ObservableCollection<string> { "01-Все виды платежа", "02-Налог", "03-Пени и штрафы",
                "04-Пени", "05-Штрафы", "06-Проценты" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Ед. измерения", new() { "Тыс. рублей", "Рублей" }));
            // Index 1 preselects "КБК", the second of the nine grouping options.
            MainView.mvm.ReportFilters.Add(AddFilterCB("Вид форма", new() {"ОКТМО", "КБК", "ОКВЭД", "КБК+ОКТМО", "ОКТМО+КБК", "КБК+ОКВЭД", "ОКВЭД+КБК",
            "ОКТМО+ОКВЭД", "ОКВЭД+ОКТМО"}, 1));
            MainView.mvm.ReportFilters.Add(AddFilterCB("ОКВЭД", MainView.mvm.OKVED_dict_string_Data));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Список ОКВЭД", MainView.mvm.OKVEDList_dict_string_Data));

            MainView.mvm.ReportFilters.Add(AddFilterCB("Разделитель чисел", new() { "Да", "Нет" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Целое число", new() { "Да", "Нет" }));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Нулевые строки", new() { "Да", "Нет" }, 1));
            MainView.mvm.ReportFilters.Add(AddFilterCB("Бюджеты", new ObservableCollection<string>() { "По зачислению на ЕКС УФК (40101)", "01-Федеральный", "02-Субьекта РФ", "03-Местный бюджет", "04-Фонды" }));
        }

        /// <summary>
        /// Builds a filter row whose value is a read-only label. The value defaults to an empty
        /// string, so the right-hand cell is blank.
        /// </summary>
        private ListBoxItem AddFilterLB(string name, string value = "")
        {
            var nameLabel = CreateLabel(name);
            Label valueLabel = CreateLabel(value);
            var grid = CreateGrid(nameLabel, valueLabel);
            var item = CreateListBoxItem(grid);
            return item;
        }

        /// <summary>
        /// Builds a filter row whose value the user can edit in a text box that starts with the
        /// given text.
        /// </summary>
        private ListBoxItem AddFilterTB(string name, string value = "")
        {
            var nameLabel = CreateLabel(name);
            var textBox = CreateTextBox(value);
            var grid = CreateGrid(nameLabel, textBox);
            var item = CreateListBoxItem(grid);
            return item;
        }

        /// <summary>
        /// Builds a filter row with a drop-down. selectedIndex defaults to 0 here, so the first
        /// item is chosen, even though CreateComboBox on its own defaults to -1, which means no
        /// selection.
        /// </summary>
        private ListBoxItem AddFilterCB(string name, ObservableCollection<string> values, int selectedIndex = 0)
        {
            var nameLabel = CreateLabel(name);
            var combobox = CreateComboBox(values, selectedIndex);
            var grid = CreateGrid(nameLabel, combobox);
            var item = CreateListBoxItem(grid);
            return item;
        }
        
        /// <summary>
        /// Every label gets the same gray one-pixel border and centred content, so the cells of
        /// adjacent rows line up as a table.
        /// </summary>
        private Label CreateLabel(string text = "")
        {
            var label = new Label
            {
                Content = text,
                FontSize = 14,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0),
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            return label;
        }

        /// <summary>
        /// Content is left-aligned, unlike labels, which are centred.
        /// </summary>
        private TextBox CreateTextBox(string text = "")
        {
            var textBox = new TextBox { Text = text };
            textBox.BorderBrush = Brushes.Gray;
            textBox.BorderThickness = new Thickness(1);
            textBox.Margin = new Thickness(0);
            textBox.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            textBox.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center;
            return textBox;
        }
        
        /// <summary>
        /// The items collection is bound, not copied. An index of -1 leaves nothing selected. The
        /// box stretches across its grid cell.
        /// </summary>
        private ComboBox CreateComboBox(ObservableCollection<string> items, int selectedIndex = -1)
        {
            var comboBox = new ComboBox
            {
                ItemsSource = items,
                SelectedIndex = selectedIndex,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            return comboBox;
        }

        /// <summary>
        /// Star widths of 40 and 60 split the row's width 40 % to 60 %. For example, a 500-pixel
        /// row gives the label 200 pixels and the value 300 pixels.
        /// </summary>
        private Grid CreateGrid(Control control1, Control control2)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(40, GridUnitType.Star)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(60, GridUnitType.Star)));
            grid.Margin = new Thickness(0);

            // control1 keeps the default column 0, so only the second control needs its column
            // set.
            grid.Children.Add(control1);
            grid.Children.Add(control2);
            Grid.SetColumn(control2, 1);

            return grid;
        }

        /// <summary>
        /// The white background and zero padding and margin keep rows flush, so their borders meet
        /// without gaps.
        /// </summary>
        private ListBoxItem CreateListBoxItem(object content)
        {
            var item = new ListBoxItem
            {
                Content = content,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                Background = Brushes.White
            };
            return item;
        }

        /// <summary>
        /// Three-column layout for queue rows. Widths 70/15/15 give, on a 600-pixel row, 420 pixels
        /// to the name and 90 pixels each to the progress bar and the button.
        /// </summary>
        private Grid CreateGrid(Control control1, Control control2, Control control3)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(70, GridUnitType.Star)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(15, GridUnitType.Star)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(15, GridUnitType.Star)));
            grid.Margin = new Thickness(0);

            grid.Children.Add(control1);
            grid.Children.Add(control2);
            grid.Children.Add(control3);
            Grid.SetColumn(control2, 1);
            Grid.SetColumn(control3, 2);

            return grid;
        }

        /// <summary>
        /// The output path is captured by the click handler when the button is created, so later
        /// changes to the report's path do not affect this button.
        /// </summary>
        private Button CreateButton(string reportOutputPath = "")
        {
            var button = new Button { Content = "Открыть", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            button.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center;
            button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            button.Background = Brushes.WhiteSmoke;
            button.BorderBrush = Brushes.Gray;
            button.BorderThickness = new Thickness(1);
            button.Margin = new Thickness(0);
            button.Click += (sender, e) =>
            {
                // Any failure to start, such as an empty path or a missing file, is caught and
                // logged and not rethrown, so a bad path does not break the window.
                try
                {
                    // UseShellExecute = true hands the path to the operating system shell, which
                    // opens it with the application associated with its type instead of running it
                    // as an executable.
                    Process.Start(new ProcessStartInfo(reportOutputPath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            };
            return button;
        }

        /// <summary>
        /// Range 0 to 100 matches the values written by AnimateProgressBarAsync.
        /// </summary>
        private ProgressBar CreateProgressBar()
        {
            var progressBar = new ProgressBar
            {
                Minimum = 0,
                Value = 0,
                Maximum = 100,
                Foreground = Brushes.LightGreen,
                Background = Brushes.WhiteSmoke,
                ShowProgressText = true,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
                MinWidth = 10,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0)
            };
            // Overrides the true set in the initializer, so the bar ends up with no percentage
            // text.
            progressBar.ShowProgressText = false;
            return progressBar;
        }

        /// <summary>
        /// Sweeps the bar from 0 to 100 in 101 steps of 50 ms, about 5 seconds a sweep, then
        /// restarts from 0 until the token is cancelled. On cancellation the bar always ends at
        /// 100, which marks the report as finished.
        /// </summary>
        private async Task AnimateProgressBarAsync(ProgressBar progressBar, CancellationToken cancellationToken)
        {
            // The outer loop only repeats the sweep. It is the test here that ends the animation
            // after a cancelled sweep.
            while (!cancellationToken.IsCancellationRequested)
            {
                for (int i = 0; i <= 100; i++)
                {
                    // Checked before each step, so a cancellation that arrives between delays
                    // stops the sweep at once.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        progressBar.Value = 100; break;
                    }
                    progressBar.Value = i;
                    try
                    {
                        // Passing the token makes the delay end early with TaskCanceledException
                        // when cancelled, instead of waiting out the full 50 ms.
                        await Task.Delay(50, cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        // Leaves the sweep only. Control then falls to the reset below and the
                        // outer loop test, which ends the method.
                        break;
                    }
                }
                // Trace of a cancelled sweep: the value is set to 0 here, the while test then
                // fails, and the final line sets it to 100.
                progressBar.Value = 0;
            }
            progressBar.Value = 100;
        }

        /// <summary>
        /// Cancels whatever animation the shared token source was driving, so its bar jumps to 100,
        /// then starts a new animation with a fresh source. Only the most recently started bar
        /// keeps moving.
        /// </summary>
        private void StartProgressBarAnimation(ProgressBar progressBar)
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            // The returned task is not awaited. The call returns at the first delay, and each
            // later step resumes on the captured context, which is the UI thread when this is
            // called from there.
            AnimateProgressBarAsync(progressBar, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Builds a queue row for a report. Starting the new bar's animation also stops the bar of
        /// the previously added report, since both use the same token source.
        /// </summary>
        private ListBoxItem AddReportToQueue(Report report)
        {
            var nameLabel = CreateLabel(report.reportFullname);
            ProgressBar progressBar = CreateProgressBar();
            Button button = CreateButton(report.outputPath);
            var grid = CreateGrid(nameLabel, progressBar, button);
            StartProgressBarAnimation(progressBar);
            var item = CreateListBoxItem(grid);
            return item;
        }

        /// <summary>
        /// Builds a text-only queue row. The empty third label fills the button column, so the row
        /// keeps the three-column layout of the report rows.
        /// </summary>
        private ListBoxItem AddReportToQueueLB(string text1, string text2)
        {
            var nameLabel = CreateLabel(text1);
            Label valueLabel = CreateLabel(text2);
            var valueLabel2 = CreateLabel("");
            var grid = CreateGrid(nameLabel, valueLabel, valueLabel2);
            var item = CreateListBoxItem(grid);
            return item;
        }

        /// <summary>
        /// Task.Run puts the wait on a pool thread, which blocks in Invoke until LoadDict finishes
        /// on the UI thread. The awaiting caller resumes only after the dictionaries are loaded.
        /// </summary>
        private async Task LoadDictAsync()
        {
            // The lists are bound to the filter combo boxes, so LoadDict runs on the UI thread
            // through Invoke, as FillFilterKBKList does.
            await Task.Run(() => Avalonia.Threading.Dispatcher.UIThread.Invoke(LoadDict));
        }
    }
}
