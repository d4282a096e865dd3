/*
 * Rebuilds the dictionary grid from the database for the year picked in cmbYear. The window tag
 * chooses the source: an empty tag loads the full dictionary, and "kbkFill" or "oktmoFill" load
 * only the undefined entries. The table then loses its year column, may be narrowed by the text
 * filter, and is mapped row by row to entity objects for the dictionary named in the dict field.
 * The resulting ObservableCollection is stored on MainView.mvm and set as dgvDict's ItemsSource,
 * so the view model and the grid hold the same collection.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MO_Cross.Entity;
using MO_Cross.Services;
using MO_Cross.Workers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;

namespace MO_Cross.Views;

public partial class DictEditWindow : Window
{
    /// <summary>
    /// Needs cmbYear to have a selected ComboBoxItem whose content parses as an integer year, and
    /// needs the window tag and dict set before it is called.
    /// </summary>
    void FilterDict()
    {
        DataTable? dt = null;
        // The tag is read with ToString() here without a null check, so it must be non-null when
        // this runs.
        if (String.IsNullOrEmpty(MainView.mvm.DictEditWindowTag.ToString()))
        {

            dt = PgSQLWorker.GetFullDictData(dict, Convert.ToInt32(((ComboBoxItem)cmbYear.SelectedItem).Content.ToString()));
        }
        // These two tags switch the source to the undefined-entries query; any other non-empty tag
        // leaves dt unassigned by both branches.
        if (MainView.mvm.DictEditWindowTag.ToString() == "kbkFill" || MainView.mvm.DictEditWindowTag.ToString() == "oktmoFill")
        {
            dt = PgSQLWorker.GetUndefinedDictData(dict, Convert.ToInt32(((ComboBoxItem)cmbYear.SelectedItem).Content.ToString()));
        }
        // DataColumnCollection.Remove throws when the column is absent, so a table without "year"
        // is logged and processing goes on with the table as loaded.
        try
        {
            dt.Columns.Remove("year");
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
        }
        List<string> colNames = new List<string>();
        foreach (DataColumn item in dt.Columns)
        {
            colNames.Add(item.ColumnName);
        }
        
        // A null combo or an empty selection gives an empty column name, which matches no column,
        // so filtering is skipped.
        string filterColumn = comboBox1?.SelectedItem?.ToString() ?? "";

        // Filtering runs only when there is filter text and the chosen name exists in the table.
        if (textBoxFilterValue.Text.Length > 0 && dt.Columns[filterColumn] != null && dt.Columns[filterColumn] != null)
        {
            try
            {
                // Index 0 keeps rows whose value contains the text and index 1 keeps rows whose
                // value starts with it; both comparisons are case-sensitive. For example, with
                // text "01", the value "0102" passes both, while "1001" passes only Contains.
                switch (comboBoxFilter?.SelectedIndex)
                {
                    case 0:
                        dt = dt.AsEnumerable().Where(r => r.Field<string>(filterColumn).Contains(textBoxFilterValue.Text)).CopyToDataTable();
                        break;
                    case 1:
                        dt = dt.AsEnumerable().Where(r => r.Field<string>(filterColumn).StartsWith(textBoxFilterValue.Text)).CopyToDataTable();
                        break;
                    // Any other filter mode, including no selection, throws into the catch below,
                    // so the table stays unfiltered.
                    default:
                        throw new Exception();
                }
            }
            catch (Exception ex)
            {
                // This is also reached when Field<string> fails on a non-string or null cell, or
                // when CopyToDataTable gets no matching rows and throws. The grid columns are
                // cleared and the unfiltered dt is mapped and bound below.
                dgvDict.Columns.Clear();

                Services.Logger.Error(ex);
            }
        }
        if (dict == "kbk")
        {
            // In kbkFill mode nothing is bound here, so the grid keeps whatever source it already
            // had.
            if (MainView.mvm.DictEditWindowTag?.ToString() != "kbkFill")
            {

                List<KBK> data = new List<KBK>();
                foreach (DataRow dr in dt.Rows)
                {
                    data.Add(new KBK()
                    {
                        kod = dr["kod"].ToString(),
                        naim = dr["naim"].ToString()
                    });
                }

                // A new collection replaces the shared one, so anything holding the previous
                // KBK_dict_Data instance no longer sees the grid's rows.
                MainView.mvm.KBK_dict_Data = new ObservableCollection<KBK>(data);
                dgvDict.ItemsSource = MainView.mvm.KBK_dict_Data;
            }
        }
        // Each cell is converted with ToString(), so a DBNull value becomes an empty string on the
        // entity.
        if (dict == "okved")
        {
            List<OKVED> data = new List<OKVED>();
            foreach (DataRow dr in dt.Rows)
            {
                data.Add(new OKVED()
                {
                    razdel = dr["razdel"].ToString(),
                    kod = dr["kod"].ToString(),
                    naim = dr["naim"].ToString(),
                    text = dr["text"].ToString()
                });
            }

            MainView.mvm.OKVED_dict_Data = new ObservableCollection<OKVED>(data);

            dgvDict.ItemsSource = MainView.mvm.OKVED_dict_Data;
        }

        // The column names read here must match the query result exactly, because DataRow indexers
        // throw on an unknown name.
        if (dict == "okved_list")
        {
            List<OKVEDList> data = new List<OKVEDList>();
            foreach (DataRow dr in dt.Rows)
            {
                data.Add(new OKVEDList()
                {
                    name_str = dr["name_str"].ToString(),
                    OKVED = dr["OKVED"].ToString(),
                    nachalo = dr["nachalo"].ToString(),
                    konec = dr["konec"].ToString()
                });
            }

            MainView.mvm.OKVEDList_dict_Data = new ObservableCollection<OKVEDList>(data);

            dgvDict.ItemsSource = MainView.mvm.OKVEDList_dict_Data;
        }
        if (dict == "oktmo")
        {
            // As with KBK, oktmoFill mode loads the undefined rows but does not rebind them here.
            if (MainView.mvm.DictEditWindowTag?.ToString() != "oktmoFill")
            {
                List<OKTMO> data = new List<OKTMO>();
                foreach (DataRow dr in dt.Rows)
                {
                    data.Add(new OKTMO()
                    {
                        kod = dr["kod"].ToString(),
                        razdel = dr["razdel"].ToString(),
                        naim = dr["naim"].ToString(),
                        centrum = dr["centrum"].ToString(),
                        coment = dr["coment"].ToString()
                    });
                }
                MainView.mvm.OKTMO_dict_Data = new ObservableCollection<OKTMO>(data);
                dgvDict.ItemsSource = MainView.mvm.OKTMO_dict_Data;
            }
        }
        // All sixteen budget columns are copied as strings.
        if (dict == "fed_budget")
        {
            List<FedBudget> data = new List<FedBudget>();
            foreach (DataRow dr in dt.Rows)
            {
                data.Add(new FedBudget()
                {
                    KOD = dr["KOD"].ToString(),
                    NAIM = dr["NAIM"].ToString(),
                    FED_BUD = dr["FED_BUD"].ToString(),
                    REG_BUD = dr["REG_BUD"].ToString(),
                    BUD_M_MR = dr["BUD_M_MR"].ToString(),
                    BUD_M_P = dr["BUD_M_P"].ToString(),
                    BUD_M_GO = dr["BUD_M_GO"].ToString(),
                    BUD_M_DOP = dr["BUD_M_DOP"].ToString(),
                    BUD_M_GD = dr["BUD_M_GD"].ToString(),
                    BUD_M_VR = dr["BUD_M_VR"].ToString(),
                    BUD_M_PS = dr["BUD_M_PS"].ToString(),
                    BUD_DR_REG = dr["BUD_DR_REG"].ToString(),
                    BUD_FFOMS = dr["BUD_FFOMS"].ToString(),
                    BUD_TFOMS = dr["BUD_TFOMS"].ToString(),
                    BUD_FSS = dr["BUD_FSS"].ToString(),
                    BUD_PFR = dr["BUD_PFR"].ToString()
                });
            }
            MainView.mvm.FedBudget_dict_Data = new ObservableCollection<FedBudget>(data);
            dgvDict.ItemsSource = MainView.mvm.FedBudget_dict_Data;
        }
        // Same as the federal budget mapping, but with OKTMO and OKATO added and no FED_BUD
        // column.
        if (dict == "reg_budget")
        {
            List<RegBudget> data = new List<RegBudget>();
            foreach (DataRow dr in dt.Rows)
            {
                data.Add(new RegBudget()
                {
                    OKTMO = dr["OKTMO"].ToString(),
                    KOD = dr["KOD"].ToString(),
                    NAIM = dr["NAIM"].ToString(),
                    REG_BUD = dr["REG_BUD"].ToString(),
                    BUD_M_MR = dr["BUD_M_MR"].ToString(),
                    BUD_M_P = dr["BUD_M_P"].ToString(),
                    BUD_M_GO = dr["BUD_M_GO"].ToString(),
                    BUD_M_DOP = dr["BUD_M_DOP"].ToString(),
                    BUD_M_GD = dr["BUD_M_GD"].ToString(),
                    BUD_M_VR = dr["BUD_M_VR"].ToString(),
                    BUD_M_PS = dr["BUD_M_PS"].ToString(),
                    BUD_DR_REG = dr["BUD_DR_REG"].ToString(),
                    BUD_FFOMS = dr["BUD_FFOMS"].ToString(),
                    BUD_TFOMS = dr["BUD_TFOMS"].ToString(),
                    BUD_FSS = dr["BUD_FSS"].ToString(),
                    BUD_PFR = dr["BUD_PFR"].ToString(),
                    OKATO = dr["OKATO"].ToString()
                });
            }
            // If dict matches none of these names, the rows are loaded and filtered but never
            // bound.
            MainView.mvm.RegBudget_dict_Data = new ObservableCollection<RegBudget>(data);
            dgvDict.ItemsSource = MainView.mvm.RegBudget_dict_Data;
        }
    }
}
