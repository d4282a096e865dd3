/*
 * Loads one reference dictionary through PgSQLWorker, can narrow it by a text filter, and shows it
 * in the dgvDict grid. The `dict` field picks which dictionary and which grid layout is used.
 * MainView.mvm.DictEditWindowTag picks between the full data and the undefined data. comboBox1 is
 * refilled with the loaded column names and keeps the filter column, while textBoxFilterValue and
 * comboBoxFilter supply the filter text and mode. The remaining rows become entity objects in a
 * typed ObservableCollection on MainView.mvm, and the grid is bound to that collection with
 * Russian headers.
 */
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using MO_Cross.ViewModels;
using MO_Cross.Entity;
using System.Linq;
using MO_Cross.Workers;
using MO_Cross.Services;
using Avalonia.Data;
using System.Xml.Linq;
using DynamicData;
using System.Collections.ObjectModel;
using System.Data;
using Avalonia.Threading;

namespace MO_Cross.Views
{
    public partial class DictEditWindow : Window
    {


        /// <summary>
        /// Runs in a fixed order: load the table, drop "year", rebuild the column list, restore the
        /// filter column, filter, rebuild the grid, then make sure a filter column is selected.
        /// Each step reads dtDict as the step before left it.
        /// </summary>
        public void FillDict()
        {

            // Starts as an empty table with no columns or rows. A tag that matches neither branch
            // below leaves it that way, so the later steps see no columns and no rows.
            DataTable dtDict = new DataTable();

            // An empty tag means the whole dictionary for the chosen year is loaded.
            if (String.IsNullOrEmpty(MainView.mvm.DictEditWindowTag.ToString()))
            {
                dtDict = PgSQLWorker.GetFullDictData(dict, Convert.ToInt32(cmbYearNow));
            }
            // The two fill tags load only the undefined entries. Any other non-empty tag loads
            // nothing.
            if (MainView.mvm.DictEditWindowTag.ToString() == "kbkFill" || MainView.mvm.DictEditWindowTag.ToString() == "oktmoFill")
            {
                dtDict = PgSQLWorker.GetUndefinedDictData(dict, Convert.ToInt32(cmbYearNow));
            }
            // "year" is removed so it is not offered as a filter column. Remove throws when the
            // table has no such column, for example the empty table above, and the empty catch
            // ignores that.
            try
            {
                dtDict.Columns.Remove("year");
            }
            catch (Exception) { }

            // The names, in table order, become the new choices in comboBox1.
            List<string> columnCollection = new List<string>();

            foreach (DataColumn column in dtDict.Columns)
            {
                columnCollection.Add(column.ColumnName);
            }

            // The name of the column chosen before the refresh is kept here. It stays empty when
            // nothing was selected.
            string _filterColumn = "";

            if (Dispatcher.UIThread.Invoke(() => comboBox1.SelectedIndex) >= 0)
            {
                _filterColumn = Dispatcher.UIThread.Invoke(() => comboBox1.SelectedItem.ToString());
            }

            // The item count is taken before ItemsSource is replaced. It is used below to check
            // that the old index still fits.
            int columnsCount = Dispatcher.UIThread.Invoke(() => comboBox1.Items.Count);

            // This assignment is made without Invoke, as are the later reads of textBoxFilterValue
            // and the final selection. FillDict therefore has to be called on the UI thread, where
            // each Invoke here runs its delegate inline.
            comboBox1.ItemsSource = columnCollection;


            // Any index past the item count is treated as 0.
            int _filterColumnIndex = Dispatcher.UIThread.Invoke(() => comboBox1.SelectedIndex > comboBox1.Items.Count ? 0 : comboBox1.SelectedIndex);

            // The selection is restored by position, not by name. For example, if the old list was
            // kod, naim with naim at index 1 (count 2) and the new table still has naim, Items[1]
            // is selected again.
            if (_filterColumnIndex != -1 && dtDict.Columns[_filterColumn] != null && columnsCount >= (_filterColumnIndex + 1))
            {
                Dispatcher.UIThread.Invoke(() =>
                {
                    comboBox1.SelectedItem = comboBox1.Items[_filterColumnIndex];
                });
            }

            // Filtering runs only when text was typed and the remembered column exists in the new
            // table. An empty name matches no column, so nothing is filtered until a column is
            // chosen.
            if (textBoxFilterValue.Text.Length > 0 && dtDict.Columns[_filterColumn] != null)
            {
                try
                {
                    // The mode comes from comboBoxFilter. The null-conditional gives null when the
                    // control is null, and null falls through to default.
                    switch (comboBoxFilter?.SelectedIndex)
                    {
                        case 0:
                            // Field<string> needs a text column. A non-text column throws, and
                            // the catch below handles that. A null cell counts as empty text.
                            // When no row matches, an empty table with the same columns is
                            // shown.
                            var rowsContains = dtDict.AsEnumerable()
      .Where(r => (r.Field<string>(_filterColumn ?? "") ?? "").ToUpper().Contains(textBoxFilterValue.Text.ToUpper()))
      .ToList();
                            dtDict = rowsContains.Count > 0 ? rowsContains.CopyToDataTable() : dtDict.Clone();
                            break;
                        // This is a prefix match, with both sides upper-cased as in case 0. For
                        // example, the text "ab" keeps a cell "Abc" ("ABC" starts with "AB") and
                        // drops "Cab".
                        case 1:
                            var rowsStarts = dtDict.AsEnumerable()
                                  .Where(r => (r.Field<string>(_filterColumn ?? "") ?? "").ToUpper().StartsWith(textBoxFilterValue.Text.ToUpper()))
                                  .ToList();
                            // CopyToDataTable throws on an empty sequence, so Clone is used when
                            // no rows match. It gives an empty table with the same columns.
                            dtDict = rowsStarts.Count > 0 ? rowsStarts.CopyToDataTable() : dtDict.Clone();
                            break;
                        // Any other mode, such as no selection (-1) or null, throws on purpose so
                        // that the catch below logs it.
                        default:
                            throw new Exception();
                    }
                }
                catch (Exception ex)
                {
                    // Whatever fails here, dtDict keeps its unfiltered rows, because it is
                    // reassigned only after the match list and the copy have both succeeded.
                    Services.Logger.Error(ex);
                }
            }

            // All grid changes run in one UI-thread delegate, which reads the filtered dtDict
            // through the closure.
            Dispatcher.UIThread.Invoke(() =>
            {

                // Columns are cleared so that headers from a previously shown dictionary do not
                // remain. Each branch below adds its own set in display order. A dict value that
                // matches no branch leaves the grid with no columns.
                dgvDict.Columns.Clear();

                if (dict == "kbk")
                {
                    // For the "kbkFill" tag this branch adds nothing. The grid keeps no columns
                    // and whatever ItemsSource it had before.
                    if (MainView.mvm.DictEditWindowTag?.ToString() != "kbkFill")
                    {
                        // Binding paths must match the property names of KBK. The row reads below
                        // use the column names "kod" and "naim", so the loaded table must have
                        // them, otherwise the DataRow indexer throws inside this delegate.
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код", Binding = new Binding { Path = "kod" } });
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Наименование", Binding = new Binding { Path = "naim" } });

                        // Each cell is converted with ToString, so a DBNull cell becomes an empty
                        // string. When the table has no rows, an empty collection is bound and
                        // only the headers show.
                        var kbk_list = new List<KBK>();

                        foreach (DataRow item_row in dtDict.Rows)
                        {
                            kbk_list.Add(new KBK()
                            {
                                kod = item_row["kod"].ToString(),
                                naim = item_row["naim"].ToString()
                            });
                        }

                        // A new collection replaces the view-model property on every call.
                        // Anything still holding the previous collection does not see the new
                        // rows.
                        MainView.mvm.KBK_dict_Data = new ObservableCollection<KBK>(kbk_list);


                        dgvDict.ItemsSource = MainView.mvm.KBK_dict_Data;
                    }
                }


                // Unlike kbk and oktmo, this branch has no tag check, so it builds the grid for
                // any tag.
                if (dict == "okved")
                {
                    // Four columns, bound to the OKVED properties razdel, kod, naim and text, in
                    // that display order.
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Раздел", Binding = new Binding { Path = "razdel" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код", Binding = new Binding { Path = "kod" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Наименование", Binding = new Binding { Path = "naim" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Дополнительная информация", Binding = new Binding { Path = "text" } });

                    var okved_list = new List<OKVED>();

                    foreach (DataRow item_row in dtDict.Rows)
                    {
                        okved_list.Add(new OKVED()
                        {
                            razdel = item_row["razdel"].ToString(),
                            kod = item_row["kod"].ToString(),
                            naim = item_row["naim"].ToString(),
                            text = item_row["text"].ToString()
                        });
                    }

                    // The OKVED rows are stored on MainView.mvm before the grid is bound to them.
                    MainView.mvm.OKVED_dict_Data = new ObservableCollection<OKVED>(okved_list);


                    dgvDict.ItemsSource = MainView.mvm.OKVED_dict_Data;

                }


                // The local okved_list here shares its name with the one in the okved branch, but
                // each lives in its own block.
                if (dict == "okved_list")
                {
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Наименование", Binding = new Binding { Path = "name_str" } });
                    // The path "OKVED" is the property of OKVEDList and also the column read from
                    // each row below.
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код ОКВЭД", Binding = new Binding { Path = "OKVED" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Начало интервала", Binding = new Binding { Path = "nachalo" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Конец интервала", Binding = new Binding { Path = "konec" } });

                    var okved_list = new List<OKVEDList>();

                    foreach (DataRow item_row in dtDict.Rows)
                    {
                        okved_list.Add(new OKVEDList()
                        {
                            name_str = item_row["name_str"].ToString(),
                            OKVED = item_row["OKVED"].ToString(),
                            nachalo = item_row["nachalo"].ToString(),
                            konec = item_row["konec"].ToString()
                        });
                    }

                    MainView.mvm.OKVEDList_dict_Data = new ObservableCollection<OKVEDList>(okved_list);


                    dgvDict.ItemsSource = MainView.mvm.OKVEDList_dict_Data;

                }


                if (dict == "oktmo")
                {
                    // As with kbk, the "oktmoFill" tag skips this branch and leaves the grid
                    // without columns.
                    if (MainView.mvm.DictEditWindowTag?.ToString() != "oktmoFill")
                    {
                        // Five columns. The header for "centrum" and the header for "coment"
                        // differ from their paths, so a path change needs the OKTMO property and
                        // the query column to change with it.
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код", Binding = new Binding { Path = "kod" } });
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код раздела", Binding = new Binding { Path = "razdel" } });
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Наименование территории", Binding = new Binding { Path = "naim" } });
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Дополнительная информация", Binding = new Binding { Path = "centrum" } });
                        dgvDict.Columns.Add(new DataGridTextColumn { Header = "Описание", Binding = new Binding { Path = "coment" } });

                        var oktmo_list = new List<OKTMO>();

                        foreach (DataRow item_row in dtDict.Rows)
                        {
                            oktmo_list.Add(new OKTMO()
                            {
                                kod = item_row["kod"].ToString(),
                                razdel = item_row["razdel"].ToString(),
                                naim = item_row["naim"].ToString(),
                                centrum = item_row["centrum"].ToString(),
                                coment = item_row["coment"].ToString()
                            });
                        }
                        // The view-model collection is set first, and the grid is then bound to
                        // that same instance.
                        MainView.mvm.OKTMO_dict_Data = new ObservableCollection<OKTMO>(oktmo_list);

                        dgvDict.ItemsSource = MainView.mvm.OKTMO_dict_Data;

                    }
                }


                // Sixteen columns, from KOD through BUD_PFR. Each upper-case path must equal a
                // FedBudget property and a column name in the loaded table.
                if (dict == "fed_budget")
                {


                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код", Binding = new Binding { Path = "KOD" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Наименование дохода", Binding = new Binding { Path = "NAIM" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Федеральный Бюджет", Binding = new Binding { Path = "FED_BUD" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Региональный Бюджет", Binding = new Binding { Path = "REG_BUD" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет муниципальных районов", Binding = new Binding { Path = "BUD_M_MR" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет сельского поселения", Binding = new Binding { Path = "BUD_M_P" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет городских поселений", Binding = new Binding { Path = "BUD_M_GO" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет городских округов", Binding = new Binding { Path = "BUD_M_DOP" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет городских округов с внутригородским делением", Binding = new Binding { Path = "BUD_M_GD" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет внутригородского района", Binding = new Binding { Path = "BUD_M_VR" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в местный бюджет(дополнительная)", Binding = new Binding { Path = "BUD_M_PS" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в бюджет другого субъекта РФ", Binding = new Binding { Path = "BUD_DR_REG" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в бюджет Федерального фонда обязательного медицинского страхования", Binding = new Binding { Path = "BUD_FFOMS" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в бюджеты территориальных фондов обязательного медицинского страхования", Binding = new Binding { Path = "BUD_TFOMS" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в бюджет Фонда социального страхования РФ", Binding = new Binding { Path = "BUD_FSS" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в бюджет Пенсионного фонда РФ", Binding = new Binding { Path = "BUD_PFR" } });


                    // Each row is copied field by field into FedBudget, in the same order as the
                    // columns above.
                    var fedBudget_list = new List<FedBudget>();

                    foreach (DataRow item_row in dtDict.Rows)
                    {
                        fedBudget_list.Add(new FedBudget()
                        {
                            KOD = item_row["KOD"].ToString(),
                            NAIM = item_row["NAIM"].ToString(),
                            FED_BUD = item_row["FED_BUD"].ToString(),
                            REG_BUD = item_row["REG_BUD"].ToString(),
                            BUD_M_MR = item_row["BUD_M_MR"].ToString(),
                            BUD_M_P = item_row["BUD_M_P"].ToString(),
                            BUD_M_GO = item_row["BUD_M_GO"].ToString(),
                            BUD_M_DOP = item_row["BUD_M_DOP"].ToString(),
                            BUD_M_GD = item_row["BUD_M_GD"].ToString(),
                            BUD_M_VR = item_row["BUD_M_VR"].ToString(),
                            BUD_M_PS = item_row["BUD_M_PS"].ToString(),
                            BUD_DR_REG = item_row["BUD_DR_REG"].ToString(),
                            BUD_FFOMS = item_row["BUD_FFOMS"].ToString(),
                            BUD_TFOMS = item_row["BUD_TFOMS"].ToString(),
                            BUD_FSS = item_row["BUD_FSS"].ToString(),
                            BUD_PFR = item_row["BUD_PFR"].ToString()
                        });
                    }
                    // As in the other branches, the collection is replaced, not cleared and
                    // refilled.
                    MainView.mvm.FedBudget_dict_Data = new ObservableCollection<FedBudget>(fedBudget_list);
                    dgvDict.ItemsSource = MainView.mvm.FedBudget_dict_Data;
                }



                // Seventeen columns. The set starts with OKTMO, has no FED_BUD and ends with
                // OKATO, and the rest match the federal set.
                if (dict == "reg_budget")
                {
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код ОКТМО", Binding = new Binding { Path = "OKTMO" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код дохода", Binding = new Binding { Path = "KOD" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Наименование дохода", Binding = new Binding { Path = "NAIM" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Региональный Бюджет", Binding = new Binding { Path = "REG_BUD" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет муниципальных районов", Binding = new Binding { Path = "BUD_M_MR" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет сельского поселения", Binding = new Binding { Path = "BUD_M_P" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет городских поселений", Binding = new Binding { Path = "BUD_M_GO" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет городских округов", Binding = new Binding { Path = "BUD_M_DOP" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет городских округов с внутригородским делением", Binding = new Binding { Path = "BUD_M_GD" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в Бюджет внутригородского района", Binding = new Binding { Path = "BUD_M_VR" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в местный бюджет(дополнительная)", Binding = new Binding { Path = "BUD_M_PS" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в бюджет другого субъекта РФ", Binding = new Binding { Path = "BUD_DR_REG" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в бюджет Федерального фонда обязательного медицинского страхования", Binding = new Binding { Path = "BUD_FFOMS" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в бюджеты территориальных фондов обязательного медицинского страхования", Binding = new Binding { Path = "BUD_TFOMS" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в бюджет Фонда социального страхования РФ", Binding = new Binding { Path = "BUD_FSS" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Норма отчисления в бюджет Пенсионного фонда РФ", Binding = new Binding { Path = "BUD_PFR" } });
                    dgvDict.Columns.Add(new DataGridTextColumn { Header = "Код ОКАТО", Binding = new Binding { Path = "OKATO" } });


                    var regBudget_list = new List<RegBudget>();

                    foreach (DataRow item_row in dtDict.Rows)
                    {
                        // Every one of the seventeen columns must exist in the row, or the indexer
                        // throws for the whole branch.
                        regBudget_list.Add(new RegBudget()
                        {
                            OKTMO = item_row["OKTMO"].ToString(),
                            KOD = item_row["KOD"].ToString(),
                            NAIM = item_row["NAIM"].ToString(),
                            REG_BUD = item_row["REG_BUD"].ToString(),
                            BUD_M_MR = item_row["BUD_M_MR"].ToString(),
                            BUD_M_P = item_row["BUD_M_P"].ToString(),
                            BUD_M_GO = item_row["BUD_M_GO"].ToString(),
                            BUD_M_DOP = item_row["BUD_M_DOP"].ToString(),
                            BUD_M_GD = item_row["BUD_M_GD"].ToString(),
                            BUD_M_VR = item_row["BUD_M_VR"].ToString(),
                            BUD_M_PS = item_row["BUD_M_PS"].ToString(),
                            BUD_DR_REG = item_row["BUD_DR_REG"].ToString(),
                            BUD_FFOMS = item_row["BUD_FFOMS"].ToString(),
                            BUD_TFOMS = item_row["BUD_TFOMS"].ToString(),
                            BUD_FSS = item_row["BUD_FSS"].ToString(),
                            BUD_PFR = item_row["BUD_PFR"].ToString(),
                            OKATO = item_row["OKATO"].ToString()

                        });
                    }
                    // The RegBudget rows go to their own view-model property, so each dictionary
                    // keeps a separate collection.
                    MainView.mvm.RegBudget_dict_Data = new ObservableCollection<RegBudget>(regBudget_list);
                    dgvDict.ItemsSource = MainView.mvm.RegBudget_dict_Data;
                }



            });

            // On a first load nothing was selected, so the first column of the new list becomes
            // the default filter column. A selection restored above is left as it is.
            if (comboBox1.Items.Count > 0 && comboBox1.SelectedIndex == -1)
            {
                comboBox1.SelectedIndex = 0;
            }

        }
    }
}
