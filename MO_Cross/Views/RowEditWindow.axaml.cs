/*
 * Edits or creates one row of a reference dictionary by turning it into a list of column/value
 * pairs held in the shared view model. When the window loads, it reads the selected dictionary,
 * mode and year from MainView.mvm and, in mode 1, finds the selected grid row. FillRow then turns
 * that row, or a fresh empty entity in other modes, into RowToEdit entries that the window binds
 * to. The auto checkbox rebuilds that list without the key and name fields. Saving reads RowToEdit
 * back by position into an entity, hands it to PgSQLWorker with the mode and year, refreshes the
 * dictionary window and closes.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MO_Cross.Entity;
using MO_Cross.Workers;

namespace MO_Cross.Views;

public partial class RowEditWindow : Window
{
    /// <summary>
    /// Mode captured at load time and passed to every PgSQLWorker modify call; value 1 means the
    /// selected existing row is loaded into the fields.
    /// </summary>
    private int _modType;
    /// <summary>
    /// Year captured at load time and passed to the two budget saves; the OKVED save does not take
    /// it.
    /// </summary>
    private int _year;
    /// <summary>
    /// Dictionary key set by FillRow; btnSave_Click picks its branch by it, and while it stays null
    /// no database call is made.
    /// </summary>
    private string? _dict;
    /// <summary>
    /// Position of the selected item in the current dictionary's data list. It is read only in mode
    /// 1; otherwise it keeps its default 0 and FillRow builds an empty entity instead.
    /// </summary>
    private int _selectedRowIndex;

    public RowEditWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The data context is set before any check. An early return therefore still leaves the window
    /// bound to the view model, but RowToEdit is not rebuilt and _dict stays null.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        DataContext = MainView.mvm;
        // Dictionary numbers below 3 are not handled here, and mode 1 with no selected row has
        // nothing to load.
        if (MainView.mvm.selectedDictEdit < 3 ||
            (MainView.mvm.ModTypeEditWindow == 1 &&
             MainView.mvm.selectedRowEdit == -1)) return;
        if (MainView.mvm.ModTypeEditWindow == 1)
        {
            // A selected item not found in the data list gives -1 and stops loading.
            _selectedRowIndex = FindSelectedRowIndex();
            if (_selectedRowIndex == -1)
                return;
        }

        _year = MainView.mvm.selectedYear;
        _modType = MainView.mvm.ModTypeEditWindow;
        // The auto checkbox is shown only for dictionaries 4 and 5, whose FillRow cases react to
        // its state.
        chbAuto.IsVisible = MainView.mvm.selectedDictEdit <= 3 ? false : true;

        // Starts with the full field set; toggling chbAuto later calls FillRow again with the
        // checkbox state.
        FillRow(false);
    }

    /// <summary>
    /// Rebuilds RowToEdit as ordered column/value pairs for the current dictionary. With allkbk
    /// true, the budget cases skip the identifying fields and keep only the norm columns. The order
    /// here is the index layout btnSave_Click reads back, so adding, removing or reordering an
    /// entry needs a matching change there.
    /// </summary>
    private void FillRow(bool allkbk)
    {
        // Cleared first, so a checkbox toggle replaces the list instead of appending a second
        // copy.
        MainView.mvm.RowToEdit.Clear();
        // Placeholder that each case replaces; a dictionary number outside 3–5 leaves RowToEdit
        // empty and _dict unchanged.
        var obj = new object();
        switch (MainView.mvm.selectedDictEdit)
        {
            case 3:
                // Mode 1 with a found index uses the stored row; every other case starts from a
                // new entity. Null fields show as empty text, or as "0" for the interval bounds.
                obj = _selectedRowIndex == -1 || MainView.mvm.ModTypeEditWindow != 1
                ? new OKVEDList()
                : MainView.mvm.OKVEDList_dict_Data[_selectedRowIndex];
                _dict = "okved_list";
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Наименование", Value = ((OKVEDList)obj).name_str ?? "" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Код ОКВЭД", Value = ((OKVEDList)obj).OKVED ?? "" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Начало интервала", Value = ((OKVEDList)obj).nachalo ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Конец интервала", Value = ((OKVEDList)obj).konec ?? "0" });
                break;

            case 4:
                // Unlike the OKVED case, an empty data list here also falls back to a new entity.
                obj = _selectedRowIndex == -1
                   || MainView.mvm.ModTypeEditWindow != 1
                   || MainView.mvm.FedBudget_dict_Data.Count <= 0
                    ? new FedBudget()
                    : MainView.mvm.FedBudget_dict_Data[_selectedRowIndex];
                _dict = "fed_budget";
                // With allkbk true the code and name are left out, giving 14 entries instead of
                // 16; null rates show as "0".
                if (!allkbk)
                    MainView.mvm.RowToEdit.Add(new EditData { Column = "Код дохода", Value = ((FedBudget)obj).KOD ?? "" });
                if (!allkbk)
                    MainView.mvm.RowToEdit.Add(new EditData { Column = "Наименование дохода", Value = ((FedBudget)obj).NAIM ?? "" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Федеральный Бюджет", Value = ((FedBudget)obj).FED_BUD ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Региональный Бюджет", Value = ((FedBudget)obj).REG_BUD ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет муниципальных районов", Value = ((FedBudget)obj).BUD_M_MR ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет сельского поселения", Value = ((FedBudget)obj).BUD_M_PS ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет городских поселений", Value = ((FedBudget)obj).BUD_M_P ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет городских округов", Value = ((FedBudget)obj).BUD_M_GO ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет городских округов с внутригородским делением", Value = ((FedBudget)obj).BUD_M_GD ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет внутригородского района", Value = ((FedBudget)obj).BUD_M_VR ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в местный бюджет(дополнительная)", Value = ((FedBudget)obj).BUD_M_DOP ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в бюджет другого субъекта РФ", Value = ((FedBudget)obj).BUD_DR_REG ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в бюджет Федерального фонда обязательного медицинского страхования", Value = ((FedBudget)obj).BUD_FFOMS ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в бюджеты территориальных фондов обязательного медицинского страхования", Value = ((FedBudget)obj).BUD_TFOMS ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в бюджет Фонда социального страхования РФ", Value = ((FedBudget)obj).BUD_FSS ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в бюджет Пенсионного фонда РФ", Value = ((FedBudget)obj).BUD_PFR ?? "0" });
                break;

            case 5:
                obj = _selectedRowIndex == -1
                   || MainView.mvm.ModTypeEditWindow != 1
                   || MainView.mvm.RegBudget_dict_Data.Count <= 0
                    ? new RegBudget()
                    : MainView.mvm.RegBudget_dict_Data[_selectedRowIndex];
                _dict = "reg_budget";
                // With allkbk true, OKTMO, code, name and OKATO are left out, giving 13 entries
                // instead of 17.
                if (!allkbk)
                    MainView.mvm.RowToEdit.Add(new EditData { Column = "Код ОКТМО", Value = ((RegBudget)obj).OKTMO ?? "" });
                if (!allkbk)
                    MainView.mvm.RowToEdit.Add(new EditData { Column = "Код дохода", Value = ((RegBudget)obj).KOD ?? "" });
                if (!allkbk)
                    MainView.mvm.RowToEdit.Add(new EditData { Column = "Наименование дохода", Value = ((RegBudget)obj).NAIM ?? "" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Региональный Бюджет", Value = ((RegBudget)obj).REG_BUD ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет муниципальных районов", Value = ((RegBudget)obj).BUD_M_MR ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет сельского поселения", Value = ((RegBudget)obj).BUD_M_PS ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет городских поселений", Value = ((RegBudget)obj).BUD_M_P ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет городских округов", Value = ((RegBudget)obj).BUD_M_GO ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет городских округов с внутригородским делением", Value = ((RegBudget)obj).BUD_M_GD ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в Бюджет внутригородского района", Value = ((RegBudget)obj).BUD_M_VR ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в местный бюджет(дополнительная)", Value = ((RegBudget)obj).BUD_M_DOP ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в бюджет другого субъекта РФ", Value = ((RegBudget)obj).BUD_DR_REG ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в бюджет Федерального фонда обязательного медицинского страхования", Value = ((RegBudget)obj).BUD_FFOMS ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в бюджеты территориальных фондов обязательного медицинского страхования", Value = ((RegBudget)obj).BUD_TFOMS ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в бюджет Фонда социального страхования РФ", Value = ((RegBudget)obj).BUD_FSS ?? "0" });
                MainView.mvm.RowToEdit.Add(new EditData { Column = "Норма отчисления в бюджет Пенсионного фонда РФ", Value = ((RegBudget)obj).BUD_PFR ?? "0" });
                // OKATO is added after all the norms, so in the full list it is entry 16.
                if (!allkbk)
                    MainView.mvm.RowToEdit.Add(new EditData { Column = "Код ОКАТО", Value = ((RegBudget)obj).OKATO ?? "" });
                break;
        }
    }

    /// <summary>
    /// Builds an entity from RowToEdit by position, matching the order FillRow produced for the
    /// current checkbox state. It saves the entity through PgSQLWorker, then refills the dictionary
    /// window and closes. The refill and close also run when _dict is null.
    /// </summary>
    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_dict == "okved_list")
        {
            // Entries 0–3 follow FillRow's OKVED order: name, code, interval start, interval end.
            PgSQLWorker.ModifyOKVEDList(new OKVEDList
            {
                name_str = MainView.mvm.RowToEdit[0].Value,
                OKVED = MainView.mvm.RowToEdit[1].Value,
                nachalo = MainView.mvm.RowToEdit[2].Value,
                konec = MainView.mvm.RowToEdit[3].Value
            }, _modType);
        }
        if (_dict == "fed_budget")
        {
            var rowToEdit = new FedBudget();
            // Checked means FillRow left out code and name, so the norms start at index 0. For
            // example, the federal budget rate is entry 0 here but entry 2 in the full list.
            if (chbAuto.IsChecked.GetValueOrDefault())
            {
                // Commas become dots, so a rate typed as "0,5" is passed on as "0.5"; code and
                // name in the other branch are kept as typed.
                rowToEdit = new FedBudget
                {
                    FED_BUD = MainView.mvm.RowToEdit[0].Value.Replace(',', '.'),
                    REG_BUD = MainView.mvm.RowToEdit[1].Value.Replace(',', '.'),
                    BUD_M_MR = MainView.mvm.RowToEdit[2].Value.Replace(',', '.'),
                    BUD_M_PS = MainView.mvm.RowToEdit[3].Value.Replace(',', '.'),
                    BUD_M_P = MainView.mvm.RowToEdit[4].Value.Replace(',', '.'),
                    BUD_M_GO = MainView.mvm.RowToEdit[5].Value.Replace(',', '.'),
                    BUD_M_GD = MainView.mvm.RowToEdit[6].Value.Replace(',', '.'),
                    BUD_M_VR = MainView.mvm.RowToEdit[7].Value.Replace(',', '.'),
                    BUD_M_DOP = MainView.mvm.RowToEdit[8].Value.Replace(',', '.'),
                    BUD_DR_REG = MainView.mvm.RowToEdit[9].Value.Replace(',', '.'),
                    BUD_FFOMS = MainView.mvm.RowToEdit[10].Value.Replace(',', '.'),
                    BUD_TFOMS = MainView.mvm.RowToEdit[11].Value.Replace(',', '.'),
                    BUD_FSS = MainView.mvm.RowToEdit[12].Value.Replace(',', '.'),
                    BUD_PFR = MainView.mvm.RowToEdit[13].Value.Replace(',', '.')
                };
            }
            else
            {
                rowToEdit = new FedBudget
                {
                    KOD = MainView.mvm.RowToEdit[0].Value,
                    NAIM = MainView.mvm.RowToEdit[1].Value,
                    FED_BUD = MainView.mvm.RowToEdit[2].Value.Replace(',', '.'),
                    REG_BUD = MainView.mvm.RowToEdit[3].Value.Replace(',', '.'),
                    BUD_M_MR = MainView.mvm.RowToEdit[4].Value.Replace(',', '.'),
                    BUD_M_PS = MainView.mvm.RowToEdit[5].Value.Replace(',', '.'),
                    BUD_M_P = MainView.mvm.RowToEdit[6].Value.Replace(',', '.'),
                    BUD_M_GO = MainView.mvm.RowToEdit[7].Value.Replace(',', '.'),
                    BUD_M_GD = MainView.mvm.RowToEdit[8].Value.Replace(',', '.'),
                    BUD_M_VR = MainView.mvm.RowToEdit[9].Value.Replace(',', '.'),
                    BUD_M_DOP = MainView.mvm.RowToEdit[10].Value.Replace(',', '.'),
                    BUD_DR_REG = MainView.mvm.RowToEdit[11].Value.Replace(',', '.'),
                    BUD_FFOMS = MainView.mvm.RowToEdit[12].Value.Replace(',', '.'),
                    BUD_TFOMS = MainView.mvm.RowToEdit[13].Value.Replace(',', '.'),
                    BUD_FSS = MainView.mvm.RowToEdit[14].Value.Replace(',', '.'),
                    BUD_PFR = MainView.mvm.RowToEdit[15].Value.Replace(',', '.')
                };
            }

            // The same checkbox state that chose the index layout is passed to the worker along
            // with mode and year.
            PgSQLWorker.ModifyFedBudget(rowToEdit, _modType, _year, (bool)chbAuto.IsChecked!);
        }
        if (_dict == "reg_budget")
        {
            var rowToEdit = new RegBudget();
            // Checked gives 13 norm entries starting at index 0, with no OKTMO, code, name or
            // OKATO.
            if (chbAuto.IsChecked.GetValueOrDefault())
            {
                rowToEdit = new RegBudget
                {
                    REG_BUD = MainView.mvm.RowToEdit[0].Value.Replace(',', '.'),
                    BUD_M_MR = MainView.mvm.RowToEdit[1].Value.Replace(',', '.'),
                    BUD_M_PS = MainView.mvm.RowToEdit[2].Value.Replace(',', '.'),
                    BUD_M_P = MainView.mvm.RowToEdit[3].Value.Replace(',', '.'),
                    BUD_M_GO = MainView.mvm.RowToEdit[4].Value.Replace(',', '.'),
                    BUD_M_GD = MainView.mvm.RowToEdit[5].Value.Replace(',', '.'),
                    BUD_M_VR = MainView.mvm.RowToEdit[6].Value.Replace(',', '.'),
                    BUD_M_DOP = MainView.mvm.RowToEdit[7].Value.Replace(',', '.'),
                    BUD_DR_REG = MainView.mvm.RowToEdit[8].Value.Replace(',', '.'),
                    BUD_FFOMS = MainView.mvm.RowToEdit[9].Value.Replace(',', '.'),
                    BUD_TFOMS = MainView.mvm.RowToEdit[10].Value.Replace(',', '.'),
                    BUD_FSS = MainView.mvm.RowToEdit[11].Value.Replace(',', '.'),
                    BUD_PFR = MainView.mvm.RowToEdit[12].Value.Replace(',', '.')
                };
            }
            else
            {
                // The full layout has 17 entries: OKTMO, code and name at 0–2, norms at 3–15 and
                // OKATO at 16, which also gets the comma replacement.
                rowToEdit = new RegBudget
                {
                    OKTMO = MainView.mvm.RowToEdit[0].Value,
                    KOD = MainView.mvm.RowToEdit[1].Value,
                    NAIM = MainView.mvm.RowToEdit[2].Value,
                    REG_BUD = MainView.mvm.RowToEdit[3].Value.Replace(',', '.'),
                    BUD_M_MR = MainView.mvm.RowToEdit[4].Value.Replace(',', '.'),
                    BUD_M_PS = MainView.mvm.RowToEdit[5].Value.Replace(',', '.'),
                    BUD_M_P = MainView.mvm.RowToEdit[6].Value.Replace(',', '.'),
                    BUD_M_GO = MainView.mvm.RowToEdit[7].Value.Replace(',', '.'),
                    BUD_M_GD = MainView.mvm.RowToEdit[8].Value.Replace(',', '.'),
                    BUD_M_VR = MainView.mvm.RowToEdit[9].Value.Replace(',', '.'),
                    BUD_M_DOP = MainView.mvm.RowToEdit[10].Value.Replace(',', '.'),
                    BUD_DR_REG = MainView.mvm.RowToEdit[11].Value.Replace(',', '.'),
                    BUD_FFOMS = MainView.mvm.RowToEdit[12].Value.Replace(',', '.'),
                    BUD_TFOMS = MainView.mvm.RowToEdit[13].Value.Replace(',', '.'),
                    BUD_FSS = MainView.mvm.RowToEdit[14].Value.Replace(',', '.'),
                    BUD_PFR = MainView.mvm.RowToEdit[15].Value.Replace(',', '.'),
                    OKATO = MainView.mvm.RowToEdit[16].Value.Replace(',', '.')
                };
            }

            PgSQLWorker.ModifyRegBudget(rowToEdit, _modType, _year, (bool)chbAuto.IsChecked!);
        }
        // Asks the dictionary editing window to refill its data after the save, before this window
        // closes.
        MainView.mvm.dictEditWindow.FillDict();
        Close();
    }

    /// <summary>
    /// Rebuilds the field list for the new checkbox state. FillRow reads from the source row or an
    /// empty entity, so values typed before the toggle are replaced.
    /// </summary>
    private void chbAuto_IsCheckedChanged(object sender, RoutedEventArgs e)
    {
        FillRow((bool)chbAuto.IsChecked);
    }

    /// <summary>
    /// Looks up the selected grid item with IndexOf in the data list of the current dictionary. It
    /// returns -1 when the item is not in that list or the dictionary number is not 3, 4 or 5.
    /// </summary>
    private int FindSelectedRowIndex()
    {
        var index = -1;
        if (MainView.mvm.selectedDictEdit == 3) //Оквэд
            index = MainView.mvm.OKVEDList_dict_Data.IndexOf((OKVEDList)MainView.mvm.selectedDGItem);
        else if (MainView.mvm.selectedDictEdit == 4) //Фед бюджет
            index = MainView.mvm.FedBudget_dict_Data.IndexOf((FedBudget)MainView.mvm.selectedDGItem);
        else if (MainView.mvm.selectedDictEdit == 5) //Рег бюджет
            index = MainView.mvm.RegBudget_dict_Data.IndexOf((RegBudget)MainView.mvm.selectedDGItem);

        return index;
    }

}
