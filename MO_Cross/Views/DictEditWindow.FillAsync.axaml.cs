/*
 * Loads one dictionary table for the editing window and shows it in the dgvDict grid.
 * FillDictAsync first reads the chosen filter column, filter mode and filter text on the UI
 * thread. It then adds a year filter for every dictionary whose name contains neither "okved" nor
 * "oktmo". The rows come from PgSQLWorker: either the filtered query or, in the kbkFill and
 * oktmoFill modes, its undefined-data query for the year. The remaining column names become the
 * filter fields in comboBox1, and one branch per dictionary name builds typed grid columns,
 * converts the rows into entity objects and publishes them as an ObservableCollection on
 * MainView.mvm, which the grid is bound to.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MO_Cross.Entity;
using MO_Cross.Workers;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Avalonia.Threading;

namespace MO_Cross.Views
{
    public partial class DictEditWindow : Window
    {
        /// <summary>
        /// Reads the dict field, cmbYearNow and MainView.mvm.DictEditWindowTag: the tag picks the
        /// data source, and dict picks the grid layout and which collection on MainView.mvm is
        /// replaced. Every call rebuilds the columns and creates a new collection rather than
        /// updating the old one, so code holding a reference to the previous collection keeps the
        /// previous rows.
        /// </summary>
        public async Task FillDictAsync()
        {

            // Очистка DataGridView в UI-треде
            Dispatcher.UIThread.Invoke(() => { dgvDict.Columns.Clear(); });

            // Starts as an empty table. When the tag is neither empty nor one of the two fill
            // modes, the rest of the method still runs on it and yields at most column headers
            // with no rows.
            DataTable dtDict = new DataTable();
            // Filled inside the UI-thread lambda below. The await on InvokeAsync guarantees the
            // user filter is in the list before the year filter is appended and before the query
            // runs.
            List<DictFilterItem> filters = new List<DictFilterItem>();
            // Default mode. It stays in effect whenever comboBoxFilter is missing or its index is
            // anything other than 0 or 1, including -1 for no selection.
            DictFilterType filterType = DictFilterType.Contains;

            // Читаем элементы управления в UI-треде
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Stays null when comboBox1 has no selection, and a null column means no user
                // filter is built at all.
                string filterColumn = null;
                
                    if (comboBox1.SelectedIndex >= 0)
                    {
                        // comboBox1 holds the column names of the previously loaded table (the
                        // list built later in this method), so the item text is used directly as
                        // the field name.
                        filterColumn = comboBox1.SelectedItem?.ToString();
                    }
               
                    // Index 0 maps to Contains and index 1 to StartsWith. Because of the
                    // null-conditional, a missing comboBoxFilter compares as not equal in both
                    // tests and the default is kept.
                    if (comboBoxFilter?.SelectedIndex == 0)
                    {
                        filterType = DictFilterType.Contains;
                    }
                    else if (comboBoxFilter?.SelectedIndex == 1)
                    {
                        filterType = DictFilterType.StartsWith;
                    }

                // Both a column and a value are required. For example, column "naim" with text
                // "abc" and the second mode selected gives one filter {Field="naim", Value="abc",
                // Type=StartsWith}, while empty text gives none.
                if (!string.IsNullOrEmpty(textBoxFilterValue.Text) && !string.IsNullOrEmpty(filterColumn))
                {
                    filters.Add(new DictFilterItem()
                    {
                        Field = filterColumn,
                        Value = textBoxFilterValue.Text, 
                        Type = filterType
                    });
                }

            });

            // Если это НЕ словари ОКВЭД или ОКТМО, то отбираем для выбранного года
            if (!dict.Contains("okved") && !dict.Contains("oktmo"))
            {
                // The name test uses Contains, so "okved_list" is also exempt from the year
                // filter, while "kbk", "fed_budget" and "reg_budget" get it. This filter is
                // appended after the user filter, and Convert.ToInt32 throws on a year value it
                // cannot convert, before any query is made.
                filters.Add(new DictFilterItem()
                {
                    Field = "year",
                    Value = Convert.ToInt32(cmbYearNow),
                    Type = DictFilterType.Equals
                });
            }

            // Читаем данные словаря

            if (string.IsNullOrEmpty(MainView.mvm.DictEditWindowTag.ToString())) //значит нажали кнопку “Редактирование”, а не кнопку “Заполнить”
            {
                // Экземпляр класса PgSQLWorker еще не создавался, поэтому
                //  здесь допускается вызов статического метода этого класса
                dtDict = await PgSQLWorker.GetDictDataWithFiltersAsync(dict, filters, 10000);
            }

            // An empty tag has already run the filtered query, and "kbkFill" or "oktmoFill"
            // replace its result with the undefined-data query. The | operator evaluates both
            // comparisons. Any other tag leaves dtDict as the empty table created at the start.
            if (MainView.mvm.DictEditWindowTag.ToString() == "kbkFill" |
                MainView.mvm.DictEditWindowTag.ToString() == "oktmoFill")
            {
                // This path ignores the user filter built on the UI thread, uses only the
                // dictionary name and the year, and runs synchronously.
                dtDict = PgSQLWorker.GetUndefinedDictData(dict, Convert.ToInt32(cmbYearNow));
            }
            // dt - данные словаря, полученные для выбранного года

            // Удаляем столбец "year"
            try { dtDict.Columns.Remove("year"); } catch (Exception e) { } //столбца может не быть, если была прчитана таблица KBK_dict

            // По какому полю фильтровать - это все имена всех столбцов
            List<string> list = new List<string>();
            // Collected after "year" has been removed, so the year column is never offered as a
            // filter field. For a table holding kod, naim and year, the list becomes ["kod",
            // "naim"].
            foreach (DataColumn column in dtDict.Columns)
            {
                list.Add(column.ColumnName);
            }

            // Запоминаем индекс ячейки фильтра, выбранный пользователем. Комбобоксы должны работать независимо!
            if (Dispatcher.UIThread.Invoke(() => comboBox1.SelectedIndex) >= 0) // теоретически может быть -1 (при инициализации)
            {
                string filterColumnName = Dispatcher.UIThread.Invoke(() => comboBox1.SelectedItem).ToString();
            }

            // comboBox1 - выбор таблицы, filterColumn - по какому полю фильтровать, должны работать независимо!
            Dispatcher.UIThread.Invoke(() => comboBox1.Items.Count);

            // The column names of the table just loaded become the filter-field choices that the
            // next call reads back through comboBox1.
            comboBox1.ItemsSource = list;

            Dispatcher.UIThread.Invoke(() => comboBox1.SelectedIndex > comboBox1.Items.Count
                  ? 0 : comboBox1.SelectedIndex);

            // Invoke blocks until the delegate has finished, so the grid and the MainView.mvm
            // collection are complete before the selection check at the end runs. Each dict test
            // compares the whole name, so at most one branch below runs, and an unknown name
            // leaves the grid with no columns.
            Dispatcher.UIThread.Invoke(() => //все операции с таблицей - в UI-треде
            {
                    // Cleared again so that the branch below starts from an empty column set and
                    // its columns are not appended to an earlier layout.
                    dgvDict.Columns.Clear();

                    if (dict == "kbk")
                    {
                        // In kbkFill mode this block is skipped. The grid is then left without
                        // columns, and this method does not replace its ItemsSource.
                        if (MainView.mvm.DictEditWindowTag?.ToString() != "kbkFill")
                        {
                            // The binding paths are KBK property names and match the fields set in
                            // the loop below, so renaming a property means changing both places.
                            dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код", Binding = new Avalonia.Data.Binding { Path = "kod" } });
                            dgvDict.Columns.Add(new DataGridTextColumn { Header = "Наименование", Binding = new Avalonia.Data.Binding { Path = "naim" } });

                            List<KBK> kbks = new List<KBK>();
                            // Each row is copied into a KBK by column name. DBNull values become
                            // empty strings through ToString, and a missing column makes the
                            // DataRow indexer throw ArgumentException.
                            foreach (DataRow row in dtDict.Rows)
                            {
                                kbks.Add(new KBK() { kod = row["kod"].ToString(), naim = row["naim"].ToString() });
                            }

                            // Stored on the shared view model and then bound, so the grid and any
                            // code reading KBK_dict_Data refer to the same collection instance.
                            MainView.mvm.KBK_dict_Data = new ObservableCollection<KBK>(kbks);

                            dgvDict.ItemsSource = MainView.mvm.KBK_dict_Data;
                        }
                    }

                    // Unlike the kbk and oktmo branches, this one does not check the tag, so the
                    // grid is rebuilt whenever dict is exactly "okved".
                    if (dict == "okved")
                    {
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Раздел", Binding = new Avalonia.Data.Binding { Path = "razdel" } });
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код", Binding = new Avalonia.Data.Binding { Path = "kod" } });
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Наименование", Binding = new Avalonia.Data.Binding { Path = "naim" } });
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Дополнительная информация", Binding = new Avalonia.Data.Binding { Path = "text" } });

                        List<OKVED> OKVEDs = new List<OKVED>();
                        // Copies each row into an OKVED. The razdel, kod, naim and text columns
                        // must all exist in dtDict, otherwise the indexer throws on the first row.
                        foreach (DataRow row in dtDict.Rows)
                        {
                            OKVEDs.Add(new OKVED()
                            {
                                razdel = row["razdel"].ToString(),
                                kod = row["kod"].ToString(),
                                naim = row["naim"].ToString(),
                                text = row["text"].ToString()
                            });
                        }
                        // A new collection replaces OKVED_dict_Data, and the grid is then bound to
                        // that same instance.
                        MainView.mvm.OKVED_dict_Data = new ObservableCollection<OKVED>(OKVEDs);

                        dgvDict.ItemsSource = MainView.mvm.OKVED_dict_Data;
                    }

                    // The exact match keeps this branch apart from "okved". Its table was queried
                    // without a year filter because the name contains "okved".
                    if (dict == "okved_list")
                    {
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Наименование", Binding = new Avalonia.Data.Binding { Path = "name_str" } });
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код ОКВЭД", Binding = new Avalonia.Data.Binding { Path = "OKVED" } });
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Начало интервала", Binding = new Avalonia.Data.Binding { Path = "nachalo" } });
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Конец интервала", Binding = new Avalonia.Data.Binding { Path = "konec" } });


                        List<OKVEDList> OKVEDLists = new List<OKVEDList>();
                        // Converts each row into an OKVEDList. nachalo and konec stay strings via
                        // ToString, so the interval bounds are not parsed here.
                        foreach (DataRow row in dtDict.Rows)
                        {
                            OKVEDLists.Add(new OKVEDList()
                            {
                                name_str = row["name_str"].ToString(),
                                OKVED = row["OKVED"].ToString(),
                                nachalo = row["nachalo"].ToString(),
                                konec = row["konec"].ToString()
                            });
                        }
                        // As in the other branches, the collection is created first and then
                        // assigned to the grid, so the view model and the grid share one instance.
                        MainView.mvm.OKVEDList_dict_Data = new ObservableCollection<OKVEDList>(OKVEDLists);

                        dgvDict.ItemsSource = MainView.mvm.OKVEDList_dict_Data;
                    }

                    if (dict == "oktmo")
                    {
                        // In oktmoFill mode this block is skipped and the grid is left without
                        // columns, the same as the kbkFill handling above.
                        if (MainView.mvm.DictEditWindowTag?.ToString() != "oktmoFill")
                        {
                            // Five columns bound to OKTMO properties. The order of these Add calls
                            // is the column order the user sees.
                            dgvDict.Columns.Add(new DataGridTextColumn
                            {
                                Header = "Код",
                                Binding = new Avalonia.Data.Binding { Path = "kod" }
                            });
                            dgvDict.Columns.Add(new DataGridTextColumn
                            {
                                Header = "Код раздела",
                                Binding = new Avalonia.Data.Binding { Path = "razdel" }
                            });
                            dgvDict.Columns.Add(new DataGridTextColumn
                            {
                                Header = "Наименование территории",
                                Binding = new Avalonia.Data.Binding { Path = "naim" }
                            });
                            dgvDict.Columns.Add(new DataGridTextColumn
                            {
                                Header = "Дополнительная информация",
                                Binding = new Avalonia.Data.Binding { Path = "centrum" }
                            });
                            dgvDict.Columns.Add(new DataGridTextColumn
                            {
                                Header = "Описание",
                                Binding = new Avalonia.Data.Binding { Path = "coment" }
                            });

                            List<OKTMO> oktmos = new List<OKTMO>();
                            // Each row becomes an OKTMO with all five fields as strings. The oktmo
                            // table was queried without the year filter because its name contains
                            // "oktmo".
                            foreach (DataRow row in dtDict.Rows)
                            {
                                oktmos.Add(new OKTMO()
                                {
                                    kod = row["kod"].ToString(),
                                    razdel = row["razdel"].ToString(),
                                    naim = row["naim"].ToString(),
                                    centrum = row["centrum"].ToString(),
                                    coment = row["coment"].ToString()
                                });
                            }

                            MainView.mvm.OKTMO_dict_Data = new ObservableCollection<OKTMO>(oktmos);

                            dgvDict.ItemsSource = MainView.mvm.OKTMO_dict_Data;
                        }
                    }

                    // fed_budget shows the code, the name and fourteen rate columns, one per
                    // budget recipient. Each binding path equals the FedBudget property filled in
                    // the loop below.
                    if (dict == "fed_budget")
                    {
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Код",
                            Binding = new Avalonia.Data.Binding { Path = "KOD" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Наименование дохода",
                            Binding = new Avalonia.Data.Binding { Path = "NAIM" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Федеральный Бюджет",
                            Binding = new Avalonia.Data.Binding { Path = "FED_BUD" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Региональный Бюджет",
                            Binding = new Avalonia.Data.Binding { Path = "REG_BUD" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет муниципальных районов",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_MR" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет сельского поселения",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_P" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет городских поселений",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_GO" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет городских округов",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_DOP" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет городских округов с внутригородским делением",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_GD" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет внутригородского района",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_VR" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в местный бюджет(дополнительная)",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_PS" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в бюджет другого субъекта РФ",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_DR_REG" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в бюджет Федерального фонда обязательного медицинского страхования",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_FFOMS" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в бюджеты территориальных фондов обязательного медицинского страхования",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_TFOMS" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в бюджет Фонда социального страхования РФ",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_FSS" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в бюджет Пенсионного фонда РФ",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_PFR" }
                        });


                        List<FedBudget> fedBudgets = new List<FedBudget>();
                        // Rates are copied as strings through ToString, so a DBNull rate shows as
                        // an empty cell rather than as zero.
                        foreach (DataRow row in dtDict.Rows)
                        {
                            fedBudgets.Add(new FedBudget()
                            {
                                KOD = row["KOD"].ToString(),
                                NAIM = row["NAIM"].ToString(),
                                FED_BUD = row["FED_BUD"].ToString(),
                                REG_BUD = row["REG_BUD"].ToString(),

                                BUD_M_MR = row["BUD_M_MR"].ToString(),
                                BUD_M_P = row["BUD_M_P"].ToString(),
                                BUD_M_GO = row["BUD_M_GO"].ToString(),
                                BUD_M_DOP = row["BUD_M_DOP"].ToString(),
                                BUD_M_GD = row["BUD_M_GD"].ToString(),

                                BUD_M_VR = row["BUD_M_VR"].ToString(),
                                BUD_M_PS = row["BUD_M_PS"].ToString(),
                                BUD_DR_REG = row["BUD_DR_REG"].ToString(),
                                BUD_FFOMS = row["BUD_FFOMS"].ToString(),
                                BUD_TFOMS = row["BUD_TFOMS"].ToString(),

                                BUD_FSS = row["BUD_FSS"].ToString(),
                                BUD_PFR = row["BUD_PFR"].ToString(),
                            });
                        }
                        // Replaces FedBudget_dict_Data with a new collection built from the
                        // converted rows.
                        MainView.mvm.FedBudget_dict_Data = new ObservableCollection<FedBudget>(fedBudgets);

                        dgvDict.ItemsSource = MainView.mvm.FedBudget_dict_Data;
                    }

                    // reg_budget has no FED_BUD column. Its layout is OKTMO, KOD, NAIM, then
                    // thirteen rate columns, then OKATO, seventeen columns in all.
                    if (dict == "reg_budget")
                    {
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Код ОКТМО",
                            Binding = new Avalonia.Data.Binding { Path = "OKTMO" }
                        });

                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Код дохода",
                            Binding = new Avalonia.Data.Binding { Path = "KOD" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Наименование дохода",
                            Binding = new Avalonia.Data.Binding { Path = "NAIM" }
                        });

                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Региональный Бюджет",
                            Binding = new Avalonia.Data.Binding { Path = "REG_BUD" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет муниципальных районов",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_MR" }
                        });


                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет сельского поселения",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_P" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет городских поселений",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_GO" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет городских округов",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_DOP" }
                        });

                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет городских округов с внутригородским делением",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_GD" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в Бюджет внутригородского района",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_VR" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в местный бюджет(дополнительная)",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_M_PS" }
                        });

                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в бюджет другого субъекта РФ",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_DR_REG" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в бюджет Федерального фонда обязательного медицинского страхования",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_FFOMS" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в бюджеты территориальных фондов обязательного медицинского страхования",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_TFOMS" }
                        });

                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в бюджет Фонда социального страхования РФ",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_FSS" }
                        });
                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Норма отчисления в бюджет Пенсионного фонда РФ",
                            Binding = new Avalonia.Data.Binding { Path = "BUD_PFR" }
                        });

                        dgvDict.Columns.Add(new DataGridTextColumn
                        {
                            Header = "Код ОКАТО",
                            Binding = new Avalonia.Data.Binding { Path = "OKATO" }
                        });

                        List<RegBudget> regBudgets = new List<RegBudget>();
                        // Each row becomes a RegBudget with seventeen string fields. In the
                        // filtered path this table received the year filter, and its year column
                        // was removed before this point.
                        foreach (DataRow row in dtDict.Rows)
                        {
                            regBudgets.Add(new RegBudget()
                            {
                                OKTMO = row["OKTMO"].ToString(),
                                KOD = row["KOD"].ToString(),
                                NAIM = row["NAIM"].ToString(),

                                REG_BUD = row["REG_BUD"].ToString(),

                                BUD_M_MR = row["BUD_M_MR"].ToString(),
                                BUD_M_P = row["BUD_M_P"].ToString(),
                                BUD_M_GO = row["BUD_M_GO"].ToString(),
                                BUD_M_DOP = row["BUD_M_DOP"].ToString(),
                                BUD_M_GD = row["BUD_M_GD"].ToString(),

                                BUD_M_VR = row["BUD_M_VR"].ToString(),
                                BUD_M_PS = row["BUD_M_PS"].ToString(),
                                BUD_DR_REG = row["BUD_DR_REG"].ToString(),
                                BUD_FFOMS = row["BUD_FFOMS"].ToString(),
                                BUD_TFOMS = row["BUD_TFOMS"].ToString(),

                                BUD_FSS = row["BUD_FSS"].ToString(),
                                BUD_PFR = row["BUD_PFR"].ToString(),
                                OKATO = row["OKATO"].ToString()
                            });
                        }
                        // The collection goes on the view model before it is bound, as in the
                        // other branches.
                        MainView.mvm.RegBudget_dict_Data = new ObservableCollection<RegBudget>(regBudgets);

                        dgvDict.ItemsSource = MainView.mvm.RegBudget_dict_Data;
                    }
            });
            // If the column-name list is not empty and nothing is selected, the first column
            // becomes the filter field. With columns kod and naim, the next call therefore filters
            // on kod once filter text is entered.
            if (comboBox1.Items.Count > 0 && comboBox1.SelectedIndex == -1)
                comboBox1.SelectedIndex = 0;

        }
    }
}
